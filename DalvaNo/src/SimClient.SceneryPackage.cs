using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace DalvaNo
{
    // The app's own light-object package and the Community folders it goes into.
    public partial class SimClient
    {
        const string PKG_NAME = "dalvano-stopbar";
        int _pkgBusy;

        /// <summary>
        /// Every Community folder under the package roots, with the editions that read it. In a
        /// root shared by both editions, Community2024 belongs to 2024 only, as in AllPackageFolders.
        /// </summary>
        internal static List<(string dir, bool v2020, bool v2024)> CommunityFolders()
        {
            var res = new List<(string dir, bool v2020, bool v2024)>();
            foreach (var (root, v2020, v2024) in PackageRoots())
            {
                string[] tops = null; try { tops = Directory.GetDirectories(root); } catch { }
                if (tops == null) continue;
                foreach (string dir in tops)
                {
                    string leaf = Path.GetFileName(dir);
                    if (!leaf.StartsWith("Community", StringComparison.OrdinalIgnoreCase)) continue;
                    res.Add((dir, v2020 && !leaf.Equals("Community2024", StringComparison.OrdinalIgnoreCase), v2024));
                }
            }
            return res;
        }

        /// <summary>
        /// Copies the dalvano-stopbar package shipped next to the app into every Community folder
        /// that lacks it. The sim reads Community only at its start, so while it runs the install
        /// is left pending (_pkgPending) and Disconnect starts it again.
        /// </summary>
        void EnsureSceneryPackage()
        {
            // One run at a time: a Disconnect may start another while this one waits.
            if (Interlocked.CompareExchange(ref _pkgBusy, 1, 0) != 0) return;
            try
            {
                string src = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "package", PKG_NAME);
                if (!Directory.Exists(src)) return;
                var missing = new List<string>();
                foreach (var (dir, _, _) in CommunityFolders())
                    if (!Directory.Exists(Path.Combine(dir, PKG_NAME))) missing.Add(dir);
                if (missing.Count == 0) { _pkgPending = false; return; }
                Func<bool> running = _simProcHook ?? Removals.SimProcRunning;
                // A retry starts at Disconnect, mostly on the sim's QUIT while its process is still
                // closing, so it gives the sim up to a minute to exit.
                for (int i = 0; i < 60 && _pkgPending && running(); i++) Thread.Sleep(1000);
                if (running())
                {
                    if (!_pkgPending) Log("the " + PKG_NAME + " package is missing - it is installed once MSFS is closed");
                    _pkgPending = true;
                    return;
                }
                foreach (string dir in missing)
                {
                    try
                    {
                        CopyTree(src, Path.Combine(dir, PKG_NAME));
                        Log("installed the " + PKG_NAME + " package into " + dir);
                    }
                    catch (Exception ex) { LogErr("installing the " + PKG_NAME + " package into " + dir + " failed: " + ex.Message); }
                }
                _pkgPending = false;
            }
            finally { Volatile.Write(ref _pkgBusy, 0); }
        }

        static void CopyTree(string src, string dst)
        {
            Directory.CreateDirectory(dst);
            foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(src)) CopyTree(d, Path.Combine(dst, Path.GetFileName(d)));
        }
    }
}
