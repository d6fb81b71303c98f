namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// CacheEngine class represents a row in the cache database.
    /// we create the table ad follows:
    ///     DrawingName - The DWG file the cache data represents
    ///     XrefName    - The Xref name contained in the dwg file
    ///     DataSize     - The size of the dwg file
    ///     CacheData    - The cache data in byte array
    ///
    /// </summary>
    public class CacheEngine
    {
        /// <summary>
        /// One cache row. Property names must equal the Name entries of the schema, because
        /// DataAccessOperator reads and writes them by reflection.
        /// </summary>
        public CacheEngine()
        {
        }

        public string DrawingName
        {
            get
            {
                return m_strDrawingName;
            }
            set
            {
                m_strDrawingName = value;
            }
        }

        public string XrefName
        {
            get
            {
                return m_strXrefName;
            }
            set
            {
                m_strXrefName = value;
            }
        }

        public int DataSize
        {
            get
            {
                return m_nSize;
            }
            set
            {
                m_nSize = value;
            }
        }
        /// <summary>
        /// FILETIME of the file's UTC last write time, as decimal text.
        /// </summary>
        public string FileTimeStamp
        {
            get
            {
                return m_strTimeStamp;
            }
            set
            {
                m_strTimeStamp = value;
            }
        }
        /// <summary>
        /// The extracted data for the host row, or a single zero byte for xref rows.
        /// </summary>
        public byte[] CacheData
        {
            get
            {
                return m_CacheData;
            }
            set
            {
                m_CacheData = value;
            }
        }

        // Internal fields
        private string m_strDrawingName;
        private string m_strXrefName;
        private int m_nSize;
        private string m_strTimeStamp;
        private byte[] m_CacheData;
    }
}
