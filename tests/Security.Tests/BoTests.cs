using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Bo;
using Helper;
using Licensing;
using Microsoft.Win32;
using Setup;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The back-office stand-in on the brand file's port 8765, started here unless one listens there.
    /// </summary>
    public sealed class BackofficeServer : IDisposable
    {
        /// <summary>
        /// The AdditionalStats test reads the posted stats back from this file.
        /// </summary>
        public static readonly string Stats = Path.Combine(Path.GetTempPath(), "backoffice-stats.log");
        Process _process;

        static bool Listening()
        {
            try { using (new TcpClient("localhost", 8765)) return true; }
            catch (SocketException) { return false; }
        }

        public void Start()
        {
            // A server that is already listening is reused and _process stays null, so Stop then
            // throws.
            if (Listening()) return;
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/backoffice/server.py");
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.GetFullPath(script)}\" 8765") { UseShellExecute = false });
            // Waits up to 100 × 100 ms = 10 s for the port to open, and returns even if it never
            // does.
            for (var i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
        }

        public void Stop()
        {
            if (_process == null) throw new InvalidOperationException("Port 8765 is held by a back-office server the tests did not start.");
            _process.Kill();
            _process.WaitForExit();
            _process = null;
        }

        /// <summary>
        /// Only a server that this fixture started is killed.
        /// </summary>
        public void Dispose() => _process?.Kill();
    }

    public class BoTests : IClassFixture<BackofficeServer>
    {
        const string Key = "ABCDE-FGHIJ-KLMNO-PQRSTUVWXYZ";
        readonly BackofficeServer _server;

        public BoTests(BackofficeServer server)
        {
            // xUnit builds this class anew for each test. Each test therefore starts with the
            // server running (restarted if an earlier test stopped it) and with no stored key,
            // hash or cached config.
            TestEnvironment.Install();
            _server = server;
            _server.Start();
            // DeleteValue with false does not throw when the value is absent.
            using (var user = Registry.CurrentUser.CreateSubKey(@"Software\" + LabelSetup.LabelNameNoSpace))
                foreach (var name in new[] { "Key", "Hash", "Offline" })
                    user.DeleteValue(name, false);
            // File.Delete does not throw when the file is absent.
            foreach (var name in new[] { "valid", "reghash.tmp", "config2.json", "iomgkxs" })
                File.Delete(Path.Combine(Helper.Helper.AppData, name));
        }

        [Fact]
        public void KeyFormatIs29CharactersWithDashesAt5_11_17()
        {
            Assert.True(Registration.CheckKeyFormat(Key));
            Assert.False(Registration.CheckKeyFormat(Key.Substring(1)));
            Assert.False(Registration.CheckKeyFormat(Key.Replace('-', 'x')));
        }

        [Fact]
        public void OnlineCheckKey_BadFormatIsNotSent_GoodFormatIsRefusedByTheBackoffice()
        {
            // A malformed key is answered locally with -1; a well-formed key that the back office
            // refuses gives 0.
            Assert.Equal(Tuple.Create("key-format-not-valid", -1d), Registration.OnlineCheckKey("ABCDE"));
            Assert.Equal(Tuple.Create("key-not-valid", 0d), Registration.OnlineCheckKey(Key));
        }

        [Fact]
        public void RegisterCopy_SavesKeyAndHash_AndTheBackofficeRefusesTheKey()
        {
            Assert.False(Registration.RegisterCopy(Key));
            Assert.Equal(Key, Registry.GetValue(@"HKEY_CURRENT_USER\Software\" + LabelSetup.LabelNameNoSpace, "Key", null));
            Assert.Equal(Key, File.ReadAllText(Path.Combine(Helper.Helper.AppData, "valid")));
            Assert.Equal(Registration.ByteArrToString(Registration.CreateHash(Key, Helper.Helper.ComputerId)),
                File.ReadAllText(Path.Combine(Helper.Helper.AppData, "reghash.tmp")));
        }

        [Fact]
        public void CheckIfRegistered_RefusesWithNoKey_AWrongHash_AndOnline()
        {
            // The three refusals come in order: no key, then a key whose stored hash does not
            // match, then a correct hash from RegisterCopy that the back office reports as
            // expired.
            Assert.False(Registration.CheckIfRegistered(out var reason));
            Assert.Equal("no key", reason);
            Registration.SaveRegisterKey(Key);
            Registration.SaveRegisterHash("0");
            Assert.False(Registration.CheckIfRegistered(out reason));
            Assert.Equal("invalid-license", reason);
            Registration.RegisterCopy(Key);
            Assert.False(Registration.CheckIfRegistered(out reason));
            Assert.Equal("keyexpired", reason);
        }

        [Fact]
        public void ExpirationDate_IsAskedForTheRegisteredKey()
        {
            Assert.Equal(DateTime.MinValue, Registration.ExpirationDate());
            Registration.SaveRegisterKey(Key);
            // The back office dates the registered key to yesterday.
            Assert.Equal(DateTime.Today.AddDays(-1), Registration.ExpirationDate());
        }

        [Fact]
        public void Xor_TwiceGivesTheTextBack_Sha256IsUpperHex()
        {
            Assert.Equal(Key, Registration.Xor(Registration.Xor(Key)));
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", Registration.Sha256encrypt("a", "bc"));
        }

        [Fact]
        public void ReportString_CarriesTheRemoteConfig_AndItsCacheWhenTheServerIsDown()
        {
            Registration.SaveRegisterKey(Key);
            var links = new System.Collections.Generic.HashSet<string>();
            foreach (ReviverType type in Enum.GetValues(typeof(ReviverType)))
                Assert.True(links.Add(Reviver.ReportString(type, "http://localhost:8765/buy?x")));
            var link = Reviver.ReportString(ReviverType.Purchase, "http://localhost:8765/buy?x");
            Assert.StartsWith("http://localhost:8765/buy?x=&bsendpoint=IoAPI12345&&HTTPX_REMOTE_ADDR=127.0.0.1&", link);
            Assert.EndsWith("&ExpireDate=" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), link);
            Assert.Equal(Key, Written.Key);
            // With the server stopped, the same link must come from the cache.
            _server.Stop();
            Assert.Equal(link, Reviver.ReportString(ReviverType.Purchase, "http://localhost:8765/buy?x"));
            Assert.Equal(string.Empty, Reviver.ReportString(ReviverType.Purchase, null));
        }

        [Fact]
        public void GetLink_EndsTheLinkWithAnEqualsSign()
        {
            Assert.Equal("http://a/?b=", Reviver.GetLink("http://a/?b"));
            Assert.Equal("http://a/?b=", Reviver.GetLink("http://a/?b="));
            Assert.Equal(string.Empty, Reviver.GetLink(""));
        }

        [Fact]
        public void Backoffice_OnlineConfigLandsInGlobalAndCache_ThenCache_ThenDefaults()
        {
            var online = new Backoffice(Key, true);
            Assert.StartsWith("http://localhost:8765/buy?la=" + LabelSetup.LabelId, Global.BuyLink);
            Assert.Equal(online.OnlineConfig.Linkafteruninstall, online.UninstallLink);
            Assert.Contains("k=" + Key, online.InstallLink);
            _server.Stop();
            // BuyLink is cleared so the next assertion shows that the cached config set it again.
            Global.BuyLink = null;
            var cached = new Backoffice(Key, true);
            Assert.Equal(online.UninstallLink, cached.UninstallLink);
            Assert.Equal(online.OnlineConfig.BuyLink, Global.BuyLink);
            // With no cache and no server, the defaults apply: an empty buy link, 30 trial days
            // and a 7-day popup delay.
            File.Delete(Path.Combine(Helper.Helper.AppData, "config2.json"));
            // TrialWillLastDays is set to 0 so that the 30 below can only come from the defaults.
            Global.TrialWillLastDays = 0;
            new Backoffice(Key, true);
            Assert.Equal(string.Empty, Global.BuyLink);
            Assert.Equal(30, Global.TrialWillLastDays);
            Assert.Equal(7, Global.DelayTrialPopupByDays);
        }

        [Fact]
        public void AdditionalStats_PostsBugReportsAndStartupStats_EmailHasNoKind()
        {
            var id = Guid.NewGuid().ToString("N");
            new AdditionalStats(AdditionalStats.WhatStats.BugReport, false, "crash", id).Send(false);
            new AdditionalStats(AdditionalStats.WhatStats.StartupStats, true, "start", id).Send(false);
            var lines = File.ReadAllLines(BackofficeServer.Stats);
            Assert.Contains(lines, l => l.Contains("w=BugReport&nkey=none&") && l.EndsWith("&in=32&logid=" + id));
            Assert.Contains(lines, l => l.Contains("w=StartupStats&") && l.EndsWith("&in=64&logid=" + id));
            Assert.Throws<ArgumentOutOfRangeException>(() => new AdditionalStats(AdditionalStats.WhatStats.Email, false, "", id));
        }
    }
}
