using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        /// <summary>
        /// The example host loads the module, which monitors the drawing's table and flags it after an edit.
        /// </summary>
        [Fact]
        public void ExampleHostLoadsTheModule()
        {
            string folder = TestHost.Folder();
            string drawing = Path.Combine(folder, "A.dwg");
            TestHost.AddDxTable(TestHost.Drawing(drawing, "100", "250"), TestHost.Settings(drawing));

            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Example.exe") + " " + drawing + " PRICE=7");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process example = Process.Start(start))
            {
                string output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
                Assert.Contains("DocChanged: " + drawing, output);
                Assert.Contains(": monitored, dirty", output);
                Assert.Contains("DocClosing: " + drawing, output);
            }
        }
    }
}
