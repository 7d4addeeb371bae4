/*
 * Starts the WinForms client. It records log paths next to the executable, routes unhandled
 * exceptions from the UI thread and from other threads to one crash writer, and then runs
 * MainForm. Setting APP_SELFTEST to exactly "1" enables self-test mode, which deletes the previous
 * self-test file and passes the flag to the form.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BRIVIREX {
    internal static class Program {
        internal static string AppDir;
        internal static string ErrorLogPath;
        internal static string SelfTestPath;

        [STAThread]
        private static void Main() {
            AppDir = AppDomain.CurrentDomain.BaseDirectory;
            ErrorLogPath = Path.Combine(AppDir, "app-error.log");
            SelfTestPath = Path.Combine(AppDir, "app-selftest.txt");
            // This must be set before any form is created; it makes UI-thread exceptions raise
            // ThreadException instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += OnThreadException;
            // Covers exceptions on non-UI threads; the process may still terminate after this
            // handler returns.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            bool selfTest = string.Equals(Environment.GetEnvironmentVariable("APP_SELFTEST"), "1", StringComparison.Ordinal);
            if (selfTest) {
                try { if (File.Exists(SelfTestPath)) File.Delete(SelfTestPath); } catch (Exception) { }
            }
            Application.Run(new MainForm { SelfTest = selfTest });
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e) {
            WriteCrash("UI-Thread", e.Exception);
        }

        private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e) {
            // If ExceptionObject is not an Exception, the crash is logged with "(null)" fields.
            WriteCrash("AppDomain", e.ExceptionObject as Exception);
        }

        /// <summary>
        /// Appends a UTF-8 entry to app-error.log and then shows a message box; each step swallows
        /// its own failure, so reporting a crash cannot throw again.
        /// </summary>
        private static void WriteCrash(string scope, Exception ex) {
            try {
                var sb = new StringBuilder();
                sb.AppendLine("==== BRIVIREX Windows Client - Crash ====");
                sb.AppendLine("time   : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("scope  : " + scope);
                sb.AppendLine("type   : " + (ex != null ? ex.GetType().FullName : "(null)"));
                sb.AppendLine("message: " + (ex != null ? ex.Message : "(null)"));
                sb.AppendLine("stack  :");
                sb.AppendLine(ex != null ? ex.StackTrace : "(no stack)");
                File.AppendAllText(ErrorLogPath, sb.ToString(), Encoding.UTF8);
            } catch (Exception) { }
            try {
                MessageBox.Show("程序遇到未处理的异常，详情已写入 app-error.log\n\n" + (ex != null ? ex.Message : ""),
                    "BRIVIREX 客户端", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } catch (Exception) { }
        }
    }
}
