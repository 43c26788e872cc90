using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace GatewayTests
{
    /// <summary>The program's own command line, run as its users do: mono MotoTRBO_SOC.exe [option].</summary>
    public class CommandLineTests
    {
        static string Run(params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "MotoTRBO_SOC.exe " + string.Join(" ", args));
            psi.WorkingDirectory = TestContext.CurrentContext.TestDirectory;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardInput = true;
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.WriteLine();
                string output = p.StandardOutput.ReadToEnd();
                Assert.That(p.WaitForExit(30000), "the program did not end");
                return output;
            }
        }

        [Test]
        public void VersionAndHelpArePrinted()
        {
            Assert.That(Run("-v"), Does.Contain("Version 1.0.0.0"));
            Assert.That(Run("-h"), Does.Contain("-e [to encrypt] [key]"));
        }

        [Test]
        public void EncryptedTextDecryptsBack()
        {
            string encrypted = Run("-e", "norritor301", "ABCDEFGHIJKLMNOP").Split('\n')[0].Trim();
            Assert.That(encrypted, Is.Not.Empty.And.Not.EqualTo("norritor301"));
            Assert.That(Run("-d", encrypted, "ABCDEFGHIJKLMNOP").Split('\n')[0].Trim(), Is.EqualTo("norritor301"));
        }
    }
}
