/*
 * Tests PluginConfig, LocalizationManager, VersionInfo and UpdateChecker directly, without loading
 * the plug-in through a Scene. The settings paths are relative, so each test that reads a file
 * first switches the process's current directory to a new empty temp folder and may write an ini
 * there before LoadOrCreate reads it. PluginConfig's values are static, so tests set or check them
 * after their own load instead of relying on another test's state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Rage;
using Xunit;

namespace WestCoastCallouts.Tests
{
    public class SettingsTests
    {
        private const string IniPath = "plugins/LSPDFR/WestCoastCallouts.ini";

        /// <summary>
        /// A GUID folder name gives each call its own directory; the current directory is changed
        /// before writing so the relative IniPath lands inside it, and a null ini leaves no file so
        /// LoadOrCreate writes the defaults.
        /// </summary>
        private static void InFreshFolder(string ini = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "wcc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "plugins", "LSPDFR"));
            Environment.CurrentDirectory = folder;
            if (ini != null) File.WriteAllText(IniPath, ini);
        }

        [Fact]
        public void FirstLoadWritesTheDefaultFileAndReadsItBack()
        {
            InFreshFolder();
            // Setting A first shows that F12 below was read from the written file and not left
            // over.
            PluginConfig.MenuKey = System.Windows.Forms.Keys.A;
            PluginConfig.LoadOrCreate();
            Assert.True(File.Exists(IniPath));
            string text = File.ReadAllText(IniPath);
            Assert.Contains("HotPursuitEnabled=true", text);
            Assert.Contains("MenuKey=F12", text);
            Assert.Equal(System.Windows.Forms.Keys.F12, PluginConfig.MenuKey);
            Assert.Equal(GameControl.ReplayStartStopRecordingSecondary, PluginConfig.MenuController);
            Assert.Equal(120f, PluginConfig.PursuitVehicleTopSpeed);
        }

        [Fact]
        public void OutOfRangeValuesAreClamped()
        {
            InFreshFolder("[CustomPursuit]\nVehicleTopSpeed=900\nMinPassengers=3\nMaxPassengers=1\n[Callouts]\nMurderChance=150\nHostageChance=-5\n");
            // Worked through the asserts: a top speed of 900 becomes 250, MaxPassengers 1 is
            // raised to the MinPassengers of 3, a chance of 150 becomes 100 and -5 becomes 0.
            PluginConfig.LoadOrCreate();
            Assert.Equal(250f, PluginConfig.PursuitVehicleTopSpeed);
            Assert.Equal(3, PluginConfig.MaxPassengers);
            Assert.Equal(100, PluginConfig.MurderChance);
            Assert.Equal(0, PluginConfig.HostageChance);
        }

        [Fact]
        public void EveryCalloutPairIsReadUnderTheKeysItIsWrittenUnder()
        {
            InFreshFolder();
            PluginConfig.LoadOrCreate();
            // The default file is rewritten with every enabled flag false and every chance of 100
            // set to 7, then read again; asserting that every Chance field is 7 also requires each
            // to default to 100.
            File.WriteAllText(IniPath, File.ReadAllText(IniPath).Replace("Enabled=true", "Enabled=false").Replace("Chance=100", "Chance=7"));
            PluginConfig.LoadOrCreate();
            FieldInfo[] fields = typeof(PluginConfig).GetFields(BindingFlags.Public | BindingFlags.Static);
            FieldInfo[] enabled = fields.Where(f => f.Name.EndsWith("Enabled") && f.Name != "EnableDebugEndKey").ToArray();
            // 42 flags agree with StartTests, where disabling Hot Pursuit leaves 41 registered
            // callouts.
            Assert.Equal(42, enabled.Length);
            Assert.All(enabled, f => Assert.False((bool)f.GetValue(null), f.Name));
            Assert.All(fields.Where(f => f.Name.EndsWith("Chance")), f => Assert.Equal(7, (int)f.GetValue(null)));
        }

        [Fact]
        public void RollChanceIsNeverAtZeroAndAlwaysAtHundred()
        {
            // Fifty rolls each: a chance of 0 must never succeed and 100 must always succeed.
            Assert.All(Enumerable.Range(0, 50), i => Assert.False(PluginConfig.RollChance(0)));
            Assert.All(Enumerable.Range(0, 50), i => Assert.True(PluginConfig.RollChance(100)));
        }

        [Theory]
        [InlineData("de", "Hallo")]
        [InlineData(" DE ", "Hallo")]
        [InlineData("fr", "Hello")]
        [InlineData("eng", "Hello")]
        public void GermanOnlyForDe(string language, string expected)
        {
            InFreshFolder();
            Directory.CreateDirectory("plugins/LSPDFR/WestCoastCallouts/Localization");
            File.WriteAllText("plugins/LSPDFR/WestCoastCallouts/Localization/Localization.ini", "[Language]\nSelectedLanguage=" + language + "\n");
            LocalizationManager.LoadOrCreate();
            // T returns its second text only for German; the cases show the language is trimmed
            // and case-insensitive, and that "eng" or "fr" fall back to English.
            Assert.Equal(expected, LocalizationManager.T("Hello", "Hallo"));
        }

        [Fact]
        public void SupportedLspdfrRangeIncludesItsUpperBound()
        {
            // The supported range includes 0.4.9573.0 itself; a revision of 1 above it is
            // rejected.
            Assert.True(VersionInfo.IsLspdfrSupported(new Version(0, 4, 5000, 0)));
            Assert.True(VersionInfo.IsLspdfrSupported(new Version(0, 4, 9573, 0)));
            Assert.False(VersionInfo.IsLspdfrSupported(new Version(0, 4, 9573, 1)));
        }

        [Theory]
        [InlineData("99.0.0\n", "Update Available")]
        [InlineData("0.0.1", "Plugin is up to date")]
        [InlineData(null, "Update check failed")]
        public void UpdateCheckAgainstTheConfiguredServer(string served, string expected)
        {
            // Binding to port 0 lets the system pick a free port, which is released at once; in
            // the null case nothing listens on it, so the request fails.
            int port;
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            InFreshFolder($"[Update]\nVersionUrl=http://127.0.0.1:{port}/version.txt\n");
            PluginConfig.LoadOrCreate();
            HttpListener server = null;
            if (served != null)
            {
                server = new HttpListener();
                server.Prefixes.Add($"http://127.0.0.1:{port}/");
                server.Start();
                // Serves a single request with the served text as its body; the trailing newline
                // in the first case checks that the version is still read with the line break.
                server.BeginGetContext(result =>
                {
                    HttpListenerContext context = server.EndGetContext(result);
                    byte[] body = Encoding.UTF8.GetBytes(served);
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }, null);
            }
            int mark = Sim.OutputCount;
            UpdateChecker.CheckForUpdates();
            server?.Close();
            // Checking right after the call relies on CheckForUpdates having printed its result
            // before it returns.
            Assert.Contains(Sim.Output.Skip(mark), line => line.Contains(expected));
        }
    }
}
