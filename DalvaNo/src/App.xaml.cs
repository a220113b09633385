/*
 * Runs the WPF app as a single instance: it logs dispatcher, app-domain and task exceptions
 * through LogFatal, takes a named mutex, and opens the main window only if this process created
 * the mutex.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace DalvaNo {
    public partial class App : Application {
        MainWindow _win;
        Mutex _single;

        void OnStartup(object sender, StartupEventArgs e) {
            // Marking it handled keeps the UI thread running after the failure is logged.
            DispatcherUnhandledException += (s, ev) => { LogFatal("dispatcher", ev.Exception); ev.Handled = true; };
            AppDomain.CurrentDomain.UnhandledException += (s, ev) => LogFatal("domain", ev.ExceptionObject as Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ev) => { LogFatal("task", ev.Exception); ev.SetObserved(); };
            bool created;
            _single = new Mutex(true, "DalvaNoMSFS_SingleInstance", out created);
            // Another process already owns the mutex, so this one exits before any window exists.
            if (!created) { Shutdown(); return; }
            _win = new MainWindow();
        }

        static void LogFatal(string src, Exception ex) {
            // Catch-path tracing so a swallowed failure is diagnosable, never new UI.
            try { File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DalvaNo-MSFS.log"),
                DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " [FATAL] " + src + ": " + (ex != null ? ex.ToString() : "unknown") + Environment.NewLine); } catch {}
        }
    }
}
