using System.Diagnostics;
using Xunit;

namespace AtsPlugin.Tests
{
    public class BveHostTests
    {
        [Fact]
        public void TheHostDrivesThePluginFromTypedCommands()
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "BveHost.exe");
            info.WorkingDirectory = Bve.Dir;
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process host = Process.Start(info))
            {
                // The last two commands are malformed; the host must report each and keep reading
                // rather than stop.
                host.StandardInput.Write("spec 8 4 1 6 4\ninit 0\ndoorclose\nreverser 1\npower 4\nelapse 100 20 200 0 800\nelapse 200 20 200 0 800\npower x\nconsole \n");
                // Closing input ends the script so the host exits and ReadToEnd returns.
                host.StandardInput.Close();
                // Read before WaitForExit, or a full output pipe can block both processes.
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Contains("handles power=4 brake=0 reverser=1", output);
                Assert.Contains("panel[26]=565", output);
                Assert.Contains("panel[34]=99", output);
                Assert.Contains("cannot read: power x", output);
                Assert.Contains("cannot read: console ", output);
            }
        }
    }
}
