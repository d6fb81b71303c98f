using System;
using System.IO;

namespace Autodesk.AutoCAD.DataExtraction
{
    /// <summary>
    /// Database output of extracted data: the seed database that settings and cache files start from.
    /// </summary>
    public class AdoOutput
    {
        /// <summary>
        /// The kinds of database file.
        /// </summary>
        public enum OutputType
        {
            mdb
        }

        /// <summary>
        /// Writes the empty seed database embedded in the library to path, replacing any file there.
        /// Returns false when it could not be written.
        /// </summary>
        public static bool extractSeedFileFromResource(OutputType type, string path)
        {
            using (Stream seed = typeof(AdoOutput).Assembly.GetManifestResourceStream("AcDxSeed.mdb"))
            {
                if (null == seed)
                    return false;

                try
                {
                    using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
                    {
                        seed.CopyTo(file);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
