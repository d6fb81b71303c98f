using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// CeCacheEngine is the public interface designed for our product to consumers. 
    /// (API advocates may say this should be restricted)
    /// </summary>
    public class CeCacheEngine : MarshalByRefObject, ICeCacheEngine
    {
        /// <summary>
        /// Needs an existing file and a non-null settings stream. With ignoreCache the provider
        /// extracts directly and nothing is cached.
        /// </summary>
        public Stream GetData(string filename, System.IO.Stream stream, TypeDescription td, bool ignoreCache)
        {
            Stream s = null;

            if (filename == null || filename.Length == 0)
            {
                throw new ArgumentNullException("File name is empty");
            }

            FileInfo fi = new FileInfo(filename);
            if (!fi.Exists)
            {
                throw new ArgumentException("The file doesn't exist");
            }

            if (stream == null)
            {
                throw new ArgumentNullException("Key stream is null");
            }

            if (td != null)
            {
                CreateDataProvider(td);
            }
            else
            {
                // Cleared so a provider from an earlier call is not reused when no description is
                // given.
                m_dataProvider = null;
            }

            if (ignoreCache)
            {
                // Just get data from file otherwise
                GetDataFromFile(out s, filename, stream);
            }
            else
            {
                GetDataFromCache(out s, filename, stream);
            }

            return s;
        }

        public bool IsCacheUpToDate(string filename, System.IO.Stream stream, out List<string> staleFiles)
        {
            CeCacheData ccm;

            // No provider is needed, because this only inspects the cache.
            ccm = new CeCacheData(null, filename, stream);
            return ccm.IsCacheUpToDate(out staleFiles);
        }

        public Stream GetData(string filename, System.IO.Stream stream, TypeDescription td)
        {
            return GetData(filename, stream, td, false);
        }

        public Stream GetData(string filename, System.IO.Stream stream)
        {
            return GetData(filename, stream, null);
        }

        // Internal functions
        private void GetDataFromFile(out Stream s, string filename, Stream stream)
        {
            ArrayList listXref;
            // Without a type description there is no provider, and no data, as in the cache.
            if (m_dataProvider == null)
            {
                s = null;
                return;
            }
            m_dataProvider.ExtractData(out s, filename, stream, out listXref);
        }

        private void GetDataFromCache(out Stream s, string filename, Stream stream)
        {
            //need to pass in the object to be constructed as well
            CeCacheData ccm = new CeCacheData(m_dataProvider, filename, stream);

            //ccm.GetData will initialize the table to be used in the
            // db if it does not exist
            ccm.GetData(out s);
        }

        //Constructs the data provider object based on the type passed in.
        private void CreateDataProvider(TypeDescription td)
        {
            IDxDrawingDataExtractor extractor = td.Extractor;
            if (extractor == null)
                extractor = (IDxDrawingDataExtractor)Activator.CreateInstance(td.AssemblyName, td.TypeName).Unwrap();

            m_dataProvider = new DxExtractorDataProvider(extractor);
        }

        private ICeDataProvider m_dataProvider;
    }
}
