// Stand-in of the CAD host's internal helpers (Internal): asserts report and don't throw.
using System;
using System.IO;

namespace Autodesk.AutoCAD.Internal
{
    public static class DebugUtil
    {
        public static void Assert(bool condition) { Assert(condition, null, null); }
        public static void Assert(bool condition, string message) { Assert(condition, message, null); }

        public static void Assert(bool condition, string message, string detail)
        {
            if (!condition)
                Console.Error.WriteLine("Assert failed: " + message + " " + detail);
        }

        public static bool Verify(bool condition)
        {
            Assert(condition);
            return condition;
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Compares the two paths as full paths, ignoring case; an empty path matches nothing.
        /// </summary>
        public static bool AreFilesSame(string file1, string file2)
        {
            if (string.IsNullOrEmpty(file1) || string.IsNullOrEmpty(file2))
                return false;
            return string.Compare(Path.GetFullPath(file1), Path.GetFullPath(file2), true) == 0;
        }
    }
}
