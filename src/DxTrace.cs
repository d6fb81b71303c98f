/*
 * Internal tracing entry points: the Print overloads accept a plain message, or a category, a
 * composite format string with arguments and an integer level, and return without producing any
 * output.
 */
using System.Diagnostics;
namespace Autodesk.AutoCAD.DataExtraction
{
	//////////////////////////////////
	// Internal Trace Helpers
	//////////////////////////////////
	internal class DxTrace
	{
		static int m_nTraceLevel = -1;

		internal static void Print(string message)
		{
		}

		internal static void Print(string category, string message)
		{
		}

		internal static void Print(string format, params object[] args)
		{
		}

		internal static void Print(string category, string format, params object[] args)
		{
		}

		internal static void Print(int nLevel, string category, string format, params object[] args)
		{
		}
	}

}
