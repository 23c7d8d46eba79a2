/*
 * Starts the launcher window, reserves a profile folder for this instance and records fatal errors
 * in log files and a message box. GetInstanceDataPath takes the first of 16 slot folders whose
 * lock file it can open exclusively. It keeps that stream open until the finally block in Main
 * disposes it, so a second running launcher gets the next slot. Exceptions from Run, from the UI
 * thread and from the AppDomain all go to LogFatal. The first two also reach ShowStartupError,
 * which shows the last log path written.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GarbeZa
{
    static class Program
    {
        /// <summary>
        /// Serializes slot selection so that callers in one process share the cached path and open
        /// only one lease.
        /// </summary>
        private static readonly object ProfileGate = new object();
        /// <summary>
        /// Stays null until a log write succeeds, and the message box then falls back to the log
        /// path in the data folder.
        /// </summary>
        private static string lastLogPath;
        /// <summary>
        /// The slot counts as taken because this handle is open with FileShare.None, and the file's
        /// content plays no part.
        /// </summary>
        private static FileStream profileLease;
        private static string profilePath;

        internal static string GetInstanceDataPath()
        {
            lock (ProfileGate)
            {
                // Later calls return the cached slot, so a process never holds more than one
                // lease.
                if (profilePath != null) return profilePath;
                string profiles = Path.Combine(GetWritableDataPath(), "Profiles");
                Directory.CreateDirectory(profiles);
                for (int slot = 0; slot < 16; slot++)
                {
                    FileStream lease;
                    try
                    {
                        // While another process holds this file, the open fails with an
                        // IOException and the loop moves to the next slot. OpenOrCreate reuses
                        // lock files left by earlier runs.
                        lease = new FileStream(
                            Path.Combine(profiles, "slot-" + slot + ".lock"),
                            FileMode.OpenOrCreate,
                            FileAccess.ReadWrite,
                            FileShare.None);
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    profileLease = lease;
                    profilePath = Path.Combine(profiles, "slot-" + slot);
                    Directory.CreateDirectory(profilePath);
                    return profilePath;
                }
                throw new InvalidOperationException("Çok fazla fırlatıcı açık. Bir pencereyi kapatıp yeniden dene.");
            }
        }

        [STAThread]
        static void Main()
        {
            // The handlers are attached before the form exists, so exceptions raised while the
            // form runs reach LogFatal.
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
            }
            catch (Exception exception)
            {
                LogFatal(exception);
                ShowStartupError(exception);
            }
            finally
            {
                // Disposing the lease frees the slot for another launcher, and the null check
                // covers runs that never reserved a profile.
                profileLease?.Dispose();
            }
        }

        private static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            LogFatal(e.Exception); ShowStartupError(e.Exception);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, so any other value is wrapped using its
            // string form.
            LogFatal(e.ExceptionObject as Exception
                ?? new Exception(Convert.ToString(e.ExceptionObject)));
        }

        internal static string GetWritableDataPath()
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorveRixLauncher");
            Directory.CreateDirectory(path);
            return path;
        }

        internal static void LogFatal(Exception exception)
        {
            // Only the timestamp and the exception type name are written, without the message or
            // the stack trace.
            string message = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] " +
                             exception.GetType().Name + Environment.NewLine + Environment.NewLine;
            // Each path is tried separately, and a failed write is swallowed so the next path
            // still gets the entry. lastLogPath ends as the last path that worked, which is the
            // install-folder log when all three succeed.
            foreach (string path in GetLogPaths())
            {
                try
                {
                    string directory = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                    File.AppendAllText(path, message, Encoding.UTF8);
                    lastLogPath = path;
                }
                catch { }
            }
        }

        private static string[] GetLogPaths()
        {
            // Paths are tried in this order: the data folder, the desktop and the application base
            // directory.
            return new[] {
                Path.Combine(GetWritableDataPath(), "launcher_error.log"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DorveRixLauncher_error.log"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_error.log")
            };
        }

        private static void ShowStartupError(Exception exception)
        {
            string message = exception.GetType().Name;
            // The shown text is capped at 1200 characters followed by an ellipsis.
            if (message.Length > 1200) message = message.Substring(0, 1200) + "...";
            MessageBox.Show("Firlatici baslatilamadi.\n\nHata:\n" + message + "\n\nLog: " +
                            (string.IsNullOrEmpty(lastLogPath) ? Path.Combine(GetWritableDataPath(), "launcher_error.log") : lastLogPath),
                            "DorveRix Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
