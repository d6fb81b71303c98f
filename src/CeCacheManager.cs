/*
 * Lazily creates one cache engine on the first request and returns that same instance on every
 * later call.
 */
namespace Autodesk.AutoCAD.DataExtraction
{
    public class CeCacheManager
    {
        private static ICeCacheEngine m_ce;

        public static ICeCacheEngine GetCacheEngine()
        {
            if (m_ce == null)
                m_ce = new CeCacheEngine();

            return m_ce;
        }

        protected CeCacheManager()
        {
		}
    }
}
