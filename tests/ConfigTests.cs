/*
 * Checks Config.LoadConfig against config.ini, in a new temporary folder that becomes the current
 * directory for each test. A missing file must be written with defaults, edited values must be
 * read on the next load, and a file that does not parse must be backed up and rebuilt. Each folder
 * is deleted after its test.
 */
using System;
using System.IO;
using MotoTRBO_SOC;
using Nini.Config;
using NorviLin;
using NUnit.Framework;

namespace GatewayTests
{
    public class ConfigTests
    {
        string dir;

        [SetUp]
        public void InEmptyFolder()
        {
            dir = Path.Combine(Path.GetTempPath(), "cfgtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // LoadConfig uses config.ini in the current directory, so each test starts without
            // one.
            Environment.CurrentDirectory = dir;
        }

        [TearDown]
        public void Leave()
        {
            // The current directory is moved away before the folder is deleted.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(dir, true);
        }

        [Test]
        public void MissingFileIsCreatedWithDefaultsAndReadBack()
        {
            Config cfg = new Config();
            cfg.LoadConfig();

            IniConfigSource ini = new IniConfigSource("config.ini");
            Assert.That(ini.Configs["MotoTRBO_ports"].GetKeys(), Is.EquivalentTo(new[] { "LocationPort", "ARSPort", "SMSPort" }));
            // Only the key counts are checked here, so adding a default key to GATEWAY or
            // EmailService changes these numbers.
            Assert.That(ini.Configs["GATEWAY"].GetKeys(), Has.Length.EqualTo(9));
            Assert.That(ini.Configs["MySQL"].GetKeys(), Is.EquivalentTo(new[] { "SERVER", "DATABASE", "UID", "PASSWORD" }));
            Assert.That(ini.Configs["EmailService"].GetKeys(), Has.Length.EqualTo(8));
            Assert.That(cfg.gw_id, Is.EqualTo("666666"));
            Assert.That(cfg.capPlus, Is.True);
            Assert.That(cfg.pop3Port, Is.EqualTo("995"));

            // The [MySQL] values are read encrypted; the ports and the debug port come after them.
            foreach (string key in new[] { "SERVER", "DATABASE", "UID", "PASSWORD" })
                ini.Configs["MySQL"].Set(key, Encryption.Encrypt(key.ToLower()));
            ini.Configs["GATEWAY"].Set("id", "10001");
            ini.Save();
            // The second load reads the saved file, so DATABASE comes back decrypted as
            // "database".
            cfg.LoadConfig();
            Assert.That(cfg.DATABASE, Is.EqualTo("database"));
            // The ports were not edited, so the values written on the first load come back: 4001,
            // 4005, 4007 and 30001.
            Assert.That(new[] { cfg.locPort, cfg.arsPort, cfg.smsPort, cfg.debug_port }, Is.EqualTo(new[] { 4001, 4005, 4007, 30001 }));
        }

        [Test]
        public void BrokenFileIsBackedUpAndRebuilt()
        {
            // The missing "]" and "=" make this file fail to parse.
            File.WriteAllText("config.ini", "[GATEWAY\nid 5\n");
            bool told = false;
            Config cfg = new Config();
            cfg.OnConfigFileWasBroken += delegate { told = true; };
            cfg.LoadConfig();

            Assert.That(told, Is.True);
            // Exactly one backup matching config.ini_*.bak is left next to the rebuilt file.
            Assert.That(Directory.GetFiles(dir, "config.ini_*.bak"), Has.Length.EqualTo(1));
            Assert.That(new IniConfigSource("config.ini").Configs["GATEWAY"].Get("id"), Is.EqualTo("666666"));
        }
    }
}
