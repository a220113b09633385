using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace DalvaNo {
    // Keeps an "DalvaNo MSFS" entry in the exe.xml of every detected MSFS
    // config folder so the sim launches the app on start.
    internal static class ExeXml {
        const string EntryName = "DalvaNo MSFS";

        // .NET has code page 1252 (the launch list's declared encoding) only once this provider is registered.
        static ExeXml() { System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance); }

        // Microsoft Store package folder names (pre-2024 / 2024).
        static readonly string[] StorePkgs = {
            "Microsoft.FlightSimulator_8wekyb3d8bbwe",
            "Microsoft.Limitless_8wekyb3d8bbwe",
        };

        static string ExePath {
            // Null when the module path can't be read; callers then skip writing and match entries
            // by name only.
            get { try { return System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName; } catch { return null; } }
        }

        // Existing MSFS config folders (each holds UserCfg.opt + exe.xml): the
        // installer folders in roaming AppData, the Store package LocalCache
        // folders, and per-user LocalCache folders under X:\WpSystem.
        static List<string> SimConfigDirs() {
            var dirs = new List<string>();
            Action<string> tryAdd = dir => {
                // Folders without UserCfg.opt are ignored, and a path seen twice
                // (case-insensitively) is added once.
                try { if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)
                        && File.Exists(Path.Combine(dir, "UserCfg.opt"))
                        && !dirs.Exists(d => string.Equals(d, dir, StringComparison.OrdinalIgnoreCase))) dirs.Add(dir); }
                catch {} };

            string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string local   = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            tryAdd(Path.Combine(roaming, "Microsoft Flight Simulator"));          // legacy / 2020 installer
            tryAdd(Path.Combine(roaming, "Microsoft Flight Simulator 2024"));     // 2024 installer
            foreach (string pkg in StorePkgs)
                tryAdd(Path.Combine(local, "Packages", pkg, "LocalCache"));       // Microsoft Store/Game Pass

            // Also sweep every fixed drive's WpSystem for per-user LocalCache
            // folders of both packages. Drive queries and listings can fail,
            // so every IO call is guarded.
            IEnumerable<DriveInfo> drives;
            try { drives = DriveInfo.GetDrives(); } catch { drives = new DriveInfo[0]; }
            foreach (var drive in drives) {
                // Reading DriveType can throw for unready drives; such drives count as non-fixed
                // and are skipped.
                bool fixedDrive; try { fixedDrive = drive.DriveType == DriveType.Fixed; } catch { fixedDrive = false; }
                if (!fixedDrive) continue;
                string wpRoot = Path.Combine(drive.Name, "WpSystem");                 // X:\WpSystem
                if (!Directory.Exists(wpRoot)) continue;
                string[] userDirs;
                try { userDirs = Directory.GetDirectories(wpRoot); } catch { continue; }
                foreach (string userDir in userDirs)
                    foreach (string pkg in StorePkgs)
                        tryAdd(Path.Combine(userDir, "AppData", "Local", "Packages", pkg, "LocalCache"));
            }
            return dirs;
        }

        public static int DetectedCount() { return SimConfigDirs().Count; }

        public static bool Enabled() {
            // All detected configs must have it
            var dirs = SimConfigDirs();
            // False when no config folder is found, and also when any single detected exe.xml
            // lacks the entry or has it disabled.
            return dirs.Count > 0 && dirs.TrueForAll(d => HasEntry(Path.Combine(d, "exe.xml")));
        }

        // Returns number of config folders that were written (0 if nothing detected/failed)
        public static int Set(bool on) {
            int written = 0;
            foreach (var dir in SimConfigDirs())
                if (WriteEntry(Path.Combine(dir, "exe.xml"), on)) written++;
            return written;
        }

        // exe.xml io =========================================================
        static bool HasEntry(string file) {
            try {
                if (!File.Exists(file)) return false;
                var doc = LoadDoc(file);
                // An entry whose Disabled child says True is there but not launched.
                var a = doc == null ? null : FindOurAddon(doc);
                return a != null && !string.Equals(ChildText(a, "Disabled"), "True", StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        static XmlDocument LoadDoc(string file) {
            try {
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.Load(file);
                // Files whose root is not SimBase.Document come back as null, so callers leave
                // them untouched.
                return doc.DocumentElement != null && doc.DocumentElement.Name == "SimBase.Document" ? doc : null;
            } catch { return null; }
        }

        static XmlElement FindOurAddon(XmlDocument doc) {
            string exe = ExePath;
            foreach (XmlElement a in doc.GetElementsByTagName("Launch.Addon")) {
                string name = ChildText(a, "Name");
                string path = ChildText(a, "Path");
                // A name match is checked first so an entry still counts as ours after the exe has
                // moved.
                if (string.Equals(name, EntryName, StringComparison.OrdinalIgnoreCase)) return a; // recognized even after the app moves
                if (exe != null && string.Equals(path, exe, StringComparison.OrdinalIgnoreCase)) return a;
            }
            return null;
        }

        static string ChildText(XmlElement e, string tag) {
            foreach (XmlNode n in e.ChildNodes)
                if (n.NodeType == XmlNodeType.Element && n.Name == tag) return n.InnerText.Trim();
            return null;
        }

        static bool WriteEntry(string file, bool add) {
            string exe = ExePath;
            if (exe == null) return false;
            try {
                XmlDocument doc;
                if (File.Exists(file)) {
                    doc = LoadDoc(file);
                    // A file that exists but fails to parse is never overwritten; the folder
                    // simply counts as not written.
                    if (doc == null) return false; // not ours - leave a foreign/garbled file alone
                } else {
                    if (!add) return false; // nothing there and nothing to add
                    // A fresh exe.xml is built with the root attributes and header children the
                    // launch list expects.
                    doc = new XmlDocument { PreserveWhitespace = false };
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0", "Windows-1252", null));
                    XmlElement root = doc.CreateElement("SimBase.Document");
                    root.SetAttribute("Type", "Launch");
                    root.SetAttribute("version", "1,0");
                    AddChild(doc, root, "Descr", "Launch");
                    AddChild(doc, root, "Filename", "exe.xml");
                    AddChild(doc, root, "Disabled", "False");
                    AddChild(doc, root, "Launch.ManualLoad", "False");
                    doc.AppendChild(root);
                }
                XmlElement entry = FindOurAddon(doc);
                if (add) {
                    // An existing entry is re-enabled and its Path refreshed to the current exe
                    // rather than duplicated.
                    if (entry != null) { SetChild(doc, entry, "Disabled", "False"); SetChild(doc, entry, "ManualLoad", "False"); SetChild(doc, entry, "Path", exe); }
                    else {
                        var a = doc.CreateElement("Launch.Addon");
                        AddChild(doc, a, "Disabled", "False"); AddChild(doc, a, "ManualLoad", "False");
                        AddChild(doc, a, "Name", EntryName); AddChild(doc, a, "Path", exe);
                        AddChild(doc, a, "CommandLine", ""); AddChild(doc, a, "NewConsole", "False");
                        doc.DocumentElement.AppendChild(a);
                    }
                } else {
                    // Removing with no entry present returns false, so that folder is not counted
                    // in Set's result.
                    if (entry == null) return false;
                    entry.ParentNode.RemoveChild(entry);
                }
                SaveDoc(doc, file);
                return true;
            } catch { return false; }
        }

        static void AddChild(XmlDocument doc, XmlElement parent, string tag, string text) {
            XmlElement e = doc.CreateElement(tag);
            e.InnerText = text ?? "";
            parent.AppendChild(e);
        }

        static void SetChild(XmlDocument doc, XmlElement parent, string tag, string text) {
            foreach (XmlNode n in parent.ChildNodes)
                if (n.NodeType == XmlNodeType.Element && n.Name == tag) { n.InnerText = text ?? ""; return; }
            AddChild(doc, parent, tag, text);
        }

        static void SaveDoc(XmlDocument doc, string file) {
            // Code page 1252 matches the declaration written for new files; UTF-8 is used only if
            // that code page is unavailable.
            System.Text.Encoding enc; try { enc = System.Text.Encoding.GetEncoding(1252); } catch { enc = System.Text.Encoding.UTF8; }
            var settings = new XmlWriterSettings { Encoding = enc, Indent = true, IndentChars = "    " };
            // Writing to a temp file first means a failed write leaves the original exe.xml
            // intact.
            string tmp = file + ".xpgtmp";
            using (var w = XmlWriter.Create(tmp, settings)) doc.Save(w);
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }
    }
}
