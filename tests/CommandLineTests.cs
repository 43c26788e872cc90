/*
 * Runs the built program under mono as a separate process and checks its console output. It covers
 * the version and help text, a round trip through -e and -d, and a started gateway that must keep
 * running after an unexpected radio reply. Run suits options that print and exit. The gateway test
 * starts its own process in a temporary folder with a config.ini it writes there.
 */
using System.Diagnostics;
using System.IO;
using NorviLin;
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
                // The empty line on stdin answers any wait for input, so the process can finish.
                p.StandardInput.WriteLine();
                // All output is read before WaitForExit, so a full output pipe cannot block the
                // child process.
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
        public void StartedGatewayOutlivesARejectionFromAnotherGatewaysRadio()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gwrun_" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.ini"), string.Join("\n",
                "[MotoTRBO_ports]", "LocationPort = 24001", "ARSPort = 24005", "SMSPort = 24007",
                "[GATEWAY]", "id = " + Local.GatewayCode, "capPlus = true",
                "[MySQL]", "SERVER = " + Encryption.Encrypt("localhost"), "DATABASE = " + Encryption.Encrypt("norritor301"),
                "UID = " + Encryption.Encrypt("gateway"), "PASSWORD = " + Encryption.Encrypt("gateway"),
                "[EmailService]", "Enable = false", ""));
            ProcessStartInfo psi = new ProcessStartInfo("mono", Path.Combine(TestContext.CurrentContext.TestDirectory, "MotoTRBO_SOC.exe"));
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            System.Threading.ManualResetEvent started = new System.Threading.ManualResetEvent(false);
            using (Process gateway = Process.Start(psi))
            using (TestRadio stranger = new TestRadio(999))
            {
                try
                {
                    // The handler is attached before BeginOutputReadLine. The gateway counts as
                    // started once it prints the location thread's initialized line.
                    gateway.OutputDataReceived += delegate (object o, DataReceivedEventArgs e) { if (e.Data != null && e.Data.Contains("Location Thread - Initialized")) started.Set(); };
                    gateway.BeginOutputReadLine();
                    Assert.That(started.WaitOne(30000), "the gateway started");
                    System.Threading.Thread.Sleep(1000);
                    // The stop goes out at once, the plain request would follow 3 s later.
                    TestRadio.Send(stranger.Ars, 24001, TestRadio.Answer(new byte[] { 0, 0, 0, 0xEE }, 11));
                    // Passing means the process was still alive 6 s later. That span covers both
                    // the immediate stop and the request due 3 s after it.
                    Assert.That(gateway.WaitForExit(6000), Is.False, "the gateway ended");
                }
                finally
                {
                    // The gateway does not end by itself, so it is killed whatever the outcome.
                    if (!gateway.HasExited) gateway.Kill();
                }
            }
        }

        [Test]
        public void EncryptedTextDecryptsBack()
        {
            // Only the first output line is compared, and decryption needs the same key that was
            // used to encrypt.
            string encrypted = Run("-e", "norritor301", "ABCDEFGHIJKLMNOP").Split('\n')[0].Trim();
            Assert.That(encrypted, Is.Not.Empty.And.Not.EqualTo("norritor301"));
            Assert.That(Run("-d", encrypted, "ABCDEFGHIJKLMNOP").Split('\n')[0].Trim(), Is.EqualTo("norritor301"));
        }
    }
}
