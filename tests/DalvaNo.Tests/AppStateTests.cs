using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalvaNo.Tests
{
    // The app's own state around the sim: scenery detection, settings, the log, the exe.xml entry
    // and the vPilot file.
    public class AppStateTests
    {
        static readonly string SettingsFile = Path.Combine(TestEnv.AppData, "DalvaNo", "settings.json");

        // Puts settings.json back as it was, so the settings these tests save reach no other test.
        sealed class SettingsBackup : IDisposable
        {
            readonly string _was = File.Exists(SettingsFile) ? File.ReadAllText(SettingsFile) : null;
            public void Dispose()
            {
                if (_was != null) File.WriteAllText(SettingsFile, _was);
                else File.Delete(SettingsFile);
            }
        }

        static SimClient Load()
        {
            SimClient c = new SimClient(IntPtr.Zero);
            c.Stop();
            return c;
        }

        static void Package(string root, string rel, string type, string title, string creator)
        {
            string dir = Path.Combine(root, rel);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "manifest.json"), new JObject
            {
                ["content_type"] = type, ["title"] = title, ["creator"] = creator, ["package_version"] = "1.2.0"
            }.ToString());
        }

        // The server names the airport, the client finds the active custom packages that
        // cover it (a manifest titled with the ICAO ranks above a folder named for it, a .bgl named
        // for it counts only when it declares the airport, an aircraft package and one switched off
        // in Content.xml do not count) and takes the publisher the server knows for its creator.
        [Fact]
        public void DetectsSceneryPackageAndPublisher()
        {
            string root = Directory.CreateTempSubdirectory("dalvano-roots-").FullName;
            Package(root, Path.Combine("Community", "EGLL"), "SCENERY", "Heathrow Folder", "FolderCo");
            Package(root, Path.Combine("Community2024", "acme-heathrow"), "AIRPORT", "EGLL", "Acme Sim");
            Package(root, Path.Combine("Community", "plane"), "AIRCRAFT", "EGLL", "PlaneCo");
            Package(root, Path.Combine("Community", "regional"), "SCENERY", "UK Airfields", "PackCo");
            PartsTests.WriteBgl(Path.Combine(root, "Community", "regional"), "EGLL", new[] { PartsTests.Named("EGLL", 64) });
            Package(root, Path.Combine("Community", "heathrow-x"), "SCENERY", "Heathrow X", "BglCo");
            PartsTests.WriteBgl(Path.Combine(root, "Community", "heathrow-x"), "EGLL", new[] { PartsTests.Named("EGLL") });
            Package(root, Path.Combine("Community", "egll-old"), "AIRPORT", "EGLL", "OldCo");
            string content = Path.Combine(TestEnv.AppData, "Microsoft Flight Simulator 2024", "Content.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(content));
            File.WriteAllText(content, "<Content>\n  <Package name=\"egll-old\" active=\"false\"/>\n</Content>");
            SimClient.RootsHook = () => new List<(string, bool, bool)> { (root, false, true) };
            SimHarness.Serve("{\"icao\":\"EGLL\",\"holds\":[],\"status\":{}}");
            TestEnv.Server.Set("GET", "/api/scenery/publishers", "{\"publishers\":[\"Other\",\"ACME SIM\"]}");
            try
            {
                using (SimHarness h = new SimHarness())
                {
                    h.Aircraft();
                    h.Until(() => h.Client.SceneryCreator != "", "scenery publisher");
                    Assert.Equal("EGLL", h.Client.Airport);
                    Assert.Equal("ACME SIM", h.Client.SceneryCreator);
                    Assert.Equal("EGLL", h.Client.SceneryTitle);
                    Assert.Equal("custom: \"EGLL\" by Acme Sim v1.2.0", h.Client.SceneryInfo);
                    Assert.Equal(new[] { "Acme Sim", "FolderCo", "BglCo" }, h.Client.SceneryCandidates.Select(c => c[1]));
                }
            }
            finally
            {
                SimClient.RootsHook = null;
                TestEnv.Server.Set("GET", "/api/scenery/publishers", "{\"publishers\":[]}");
                Directory.Delete(root, true);
                File.Delete(content);
            }
        }

        // Package roots: guessed roots do not claim an edition the configured ones prove, one
        // path twice merges its editions; the 2020 slice of a shared root leaves Community2024 out.
        [Fact]
        public void SceneryRootsAndEditionSlices()
        {
            List<(string path, bool v2020, bool v2024)> roots = SimClient.RootsFrom(
                new[] { ("C:\\A", true, false), ("c:\\a", false, true), ((string)null, true, true) },
                new[] { ("C:\\G1", true, true), ("C:\\G2", true, false) });
            Assert.Equal(new[] { ("C:\\A", true, true) }, roots);
            roots = SimClient.RootsFrom(new[] { ("C:\\A", true, false) }, new[] { ("C:\\G1", true, true), ("C:\\G2", true, false) });
            Assert.Equal(new[] { ("C:\\A", true, false), ("C:\\G1", false, true) }, roots);

            string root = Directory.CreateTempSubdirectory("dalvano-roots-").FullName;
            Package(root, Path.Combine("Community", "EGKK"), "SCENERY", "Gatwick", "A");
            Package(root, Path.Combine("Community2024", "EGLL"), "SCENERY", "Heathrow", "B");
            SimClient.RootsHook = () => new List<(string, bool, bool)> { (root, true, true) };
            try
            {
                Assert.Equal(new[] { "EGKK" }, SimClient.BuildSceneryIndex(only2020: true).Keys);
                Assert.Equal(new[] { "EGKK", "EGLL" }, SimClient.BuildSceneryIndex(only2024: true).Keys.OrderBy(k => k));
            }
            finally
            {
                SimClient.RootsHook = null;
                Directory.Delete(root, true);
            }
        }

        // What the settings window sets is saved and a new client starts with it.
        [Fact]
        public void SettingsPersistAcrossClients()
        {
            using (new SettingsBackup())
            {
                SimClient c = new SimClient(IntPtr.Zero);
                try
                {
                    c.SetPutbackRadius(800);
                    c.SetSpawnRate("FAST");
                    c.SetFtgAutoAccept(true);
                    c.SetHideOthersFtg(false);
                    c.SetLightSpillMask(3);
                }
                finally { c.Stop(); }

                SimClient d = Load();
                Assert.Equal((800, "fast", true, false, 3), (d.PutbackRadiusM, d.SpawnRate, d.FtgAutoAccept, d.HideOthersFtg, d.LightSpillMask));
            }
        }

        // Loading an old file: values are clamped, old toggles are carried over, and the one-time
        // changes (hide others' greens on, FTG brightness back to its defaults) run once and are
        // written back.
        [Fact]
        public void SettingsLoadClampsAndRunsOneTimeChanges()
        {
            using (new SettingsBackup())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                File.WriteAllText(SettingsFile, "{\"dayBright\":500,\"putbackRadius\":10,\"logLevel\":7,\"spawnRate\":\"warp\","
                    + "\"lightOnly\":true,\"lightSpill\":false,\"hideOthersFtg\":false,\"ftgDayBright\":77,\"ftgMinBright\":40}");
                SimClient c = Load();
                Assert.Equal((100, 150, 1, "normal"), (c.DayBright, c.PutbackRadiusM, c.LogLevelSetting, c.SpawnRate));
                Assert.Equal((7, 0), (c.HideFixtures, c.LightSpillMask));
                Assert.True(c.HideOthersFtg);
                Assert.Equal((SimClient.FTG_DAY_DEF, 10), (c.FtgDayBright, c.FtgMinBright));

                JObject saved = JObject.Parse(File.ReadAllText(SettingsFile));
                Assert.True((bool)saved["hideOthersFtgOnce"]);
                Assert.True((bool)saved["ftgFlareOnce"]);

                c = Load();
                c.SetHideOthersFtg(false);
                Assert.False(Load().HideOthersFtg);
            }
        }

        // The entry is added to the exe.xml of every MSFS config folder (a new file, or an
        // existing Windows-1252 one keeping its other add-ons) and removed again; a file that is not a launch
        // list is left alone.
        [Fact]
        public void StartWithSimEntryAddedAndRemoved()
        {
            string d2020 = Path.Combine(TestEnv.AppData, "Microsoft Flight Simulator");
            string d2024 = Path.Combine(TestEnv.AppData, "Microsoft Flight Simulator 2024");
            string x2020 = Path.Combine(d2020, "exe.xml"), x2024 = Path.Combine(d2024, "exe.xml");
            string other = "<?xml version=\"1.0\" encoding=\"Windows-1252\"?><SimBase.Document Type=\"Launch\" version=\"1,0\"><Launch.Addon>"
                + "<Name>Other</Name><Path>C:\\other.exe</Path></Launch.Addon></SimBase.Document>";
            IEnumerable<string> Names(string f)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(f);
                return doc.GetElementsByTagName("Launch.Addon").Cast<XmlElement>().Select(a => a["Name"].InnerText);
            }
            try
            {
                Assert.False(ExeXml.Enabled());
                Directory.CreateDirectory(d2020);
                Directory.CreateDirectory(d2024);
                File.WriteAllText(Path.Combine(d2020, "UserCfg.opt"), "");
                File.WriteAllText(Path.Combine(d2024, "UserCfg.opt"), "");
                File.WriteAllText(x2024, other);

                Assert.Equal(2, ExeXml.Set(true));
                Assert.True(ExeXml.Enabled());
                Assert.Equal(new[] { "DalvaNo MSFS" }, Names(x2020));
                Assert.Equal(new[] { "Other", "DalvaNo MSFS" }, Names(x2024));
                Assert.Equal(2, ExeXml.Set(true));
                Assert.Single(Names(x2020));

                Assert.Equal(2, ExeXml.Set(false));
                Assert.False(ExeXml.Enabled());
                Assert.Empty(Names(x2020));
                Assert.Equal(new[] { "Other" }, Names(x2024));
                Assert.Equal(0, ExeXml.Set(false));

                File.WriteAllText(x2020, "not xml");
                Assert.Equal(1, ExeXml.Set(true));
                Assert.Equal("not xml", File.ReadAllText(x2020));
                Assert.False(ExeXml.Enabled());
            }
            finally
            {
                if (Directory.Exists(d2020)) Directory.Delete(d2020, true);
                if (Directory.Exists(d2024)) Directory.Delete(d2024, true);
            }
        }

        // The log view gets the lines since its version, the whole ring when it is
        // behind (or new), and detailed lines only at level 0.
        [Fact]
        public void LogLinesSinceVersionAndLevel()
        {
            using (new SettingsBackup())
            {
                SimClient c = new SimClient(IntPtr.Zero);
                try
                {
                    MethodInfo log = typeof(SimClient).GetMethod("Log", BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(int), typeof(string) });
                    c.SetLogLevel(0);
                    int ver = -1;
                    c.GetLogSince(ref ver, out bool whole, out int n);
                    Assert.True(whole);

                    log.Invoke(c, new object[] { 1, "info one" });
                    log.Invoke(c, new object[] { 0, "detail one" });
                    int since = ver;
                    string text = c.GetLogSince(ref ver, out whole, out n);
                    // (the client's own poll loop may log in between: only order is checked)
                    Assert.False(whole);
                    Assert.True(n >= 2);
                    int i1 = text.IndexOf("[INF] info one"), i2 = text.IndexOf("[DBG] detail one");
                    Assert.True(i1 >= 0 && i2 > i1, text);

                    c.SetLogLevel(1);
                    log.Invoke(c, new object[] { 0, "detail two" });
                    log.Invoke(c, new object[] { 1, "info two" });
                    text = c.GetLogSince(ref ver, out whole, out n);
                    Assert.DoesNotContain("detail two", text);
                    Assert.Contains("[INF] info two", text);

                    for (int i = 0; i < 600; i++) log.Invoke(c, new object[] { 1, "fill " + i });
                    text = c.GetLogSince(ref since, out whole, out n);
                    Assert.True(whole);
                    Assert.Equal(600, n);
                    Assert.DoesNotContain("info one", text);
                    Assert.Contains("fill 599", text);
                }
                finally { c.Stop(); }
            }
        }

        // On the app's side, vpilot.json counts only when it says connected with a fresh
        // heartbeat; stale, disconnected or missing is not connected; a half-written file is "unknown".
        [Fact]
        public void VatsimStatusFromVPilotFile()
        {
            string dir = Directory.CreateTempSubdirectory("dalvano-vpilot-").FullName;
            string f = Path.Combine(dir, "vpilot.json");
            long now = 1700000000000;
            try
            {
                File.WriteAllText(f, "{\"connected\":true,\"callsign\":\"BAW12\",\"ts\":" + (now - 44000) + "}");
                Assert.True(SimClient.ReadVatsimStatus(f, now, out string cs));
                Assert.Equal("BAW12", cs);

                Assert.False(SimClient.ReadVatsimStatus(f, now + 2000, out cs));
                Assert.Equal("", cs);
                File.WriteAllText(f, "{\"connected\":false,\"callsign\":\"BAW12\",\"ts\":" + now + "}");
                Assert.False(SimClient.ReadVatsimStatus(f, now, out _));
                File.WriteAllText(f, "");
                Assert.Null(SimClient.ReadVatsimStatus(f, now, out _));
                File.Delete(f);
                Assert.False(SimClient.ReadVatsimStatus(f, now, out _));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
