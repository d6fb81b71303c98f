using System.Collections;
using System.IO;

namespace Autodesk.AutoCAD.DataExtraction
{
    // This class provides a data provider wrapper on the DxExtractor interface.

    public class DxExtractorDataProvider : ICeDataProvider
    {
        private DxExtractorDataProvider() { }

	    public DxExtractorDataProvider(IDxDrawingDataExtractor extractor)
	    {
            m_dxExtractor = extractor;
	    }

        // This method extracts the data from a dwg file, looking for
        // xref files in the file's own directory.

        public void ExtractData(
            out Stream s,
            string filename,
            Stream stream,
            out ArrayList xreffiles)
        {
            // Any missing input yields null outputs instead of an exception.
            if (null == m_dxExtractor || null == filename || 0 == filename.Length || null == stream)
            {
                s = null;
                xreffiles = null;
            }
            else
            {
                FileInfo fi = new FileInfo(filename);
                // Needs the concrete extractor for the directory-aware overload.
                DxDrawingDataExtractor de = m_dxExtractor as DxDrawingDataExtractor;
                // The drawing's own folder is passed as the place to search for xref files.
                de.ExtractDataFromFile(out s, filename, stream, out xreffiles, fi.DirectoryName);
            }
        }

        private IDxDrawingDataExtractor m_dxExtractor;
    }
}
