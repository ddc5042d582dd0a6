/*
 * Entry point of the desktop app. It logs startup, registers handlers for UI-thread, app-domain
 * and unobserved task exceptions, sets up visual styles, and runs the main form while a startup
 * splash is shown. The splash ends when the form raises StartupReady, or is stopped if startup
 * throws. UI-thread exceptions lead to a dialog that lets the user continue or quit. A flag guards
 * against a second exception arriving while that dialog is open. The other two handlers only log.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lumetra_workspace
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(nint hWnd);

        [STAThread]
        private static void Main()
        {
            LumetraLog.WriteStartup();
            // Handlers are added before any form exists, so errors during construction are also
            // seen.
            Application.ThreadException += OnUiThreadException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            Application.ApplicationExit += (_, _) => LumetraLog.WriteInfo("application.exited", "normalExit=true");
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A using declaration, so the splash is disposed when Main returns, whether the form
            // closed normally or startup failed.
            using var splash = LumetraStartupSplash.Start();
            try
            {
                var main = new LumetraMainForm();
                LumetraLog.WriteInfo("startup.main.created");
                // Brings the main form to the front once it reports ready, then ends the splash.
                // The activation step is skipped if the form's handle is gone.
                main.StartupReady += (_, _) =>
                {
                    LumetraLog.WriteInfo("startup.main.ready");
                    if (!main.IsDisposed && main.IsHandleCreated)
                    {
                        main.Activate();
                        SetForegroundWindow(main.Handle);
                    }
                    splash.Complete();
                };
                Application.Run(main);
                LumetraLog.WriteInfo("startup.main.closed");
            }
            catch (Exception ex)
            {
                splash.Stop();
                LumetraLog.WriteException("startup.main.failed", ex);
                MessageBox.Show(
                    "Lumetra 시작 중 오류가 발생했습니다.\n\n" + ex,
                    "Lumetra 시작 오류",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
            }
        }

        /// <summary>
        /// Set to 1 while the error dialog is being handled; Interlocked keeps the test and the set
        /// as a single step.
        /// </summary>
        private static int handlingUiException;

        private static void OnUiThreadException(object sender, ThreadExceptionEventArgs e)
        {
            var logged = LumetraLog.WriteException("ui.unhandled", e.Exception);
            // A second UI exception that arrives while the dialog is still open exits the app
            // instead of opening another dialog.
            if (Interlocked.Exchange(ref handlingUiException, 1) != 0)
            {
                Application.Exit();
                return;
            }

            try
            {
                // Builds the file name shown to the user from today's local date in yyyyMMdd form,
                // written with the invariant culture.
                var logFile = Path.Combine(LumetraLog.LogDirectory, "lumetra-" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".log");
                var answer = MessageBox.Show(
                    (logged
                        ? "처리되지 않은 오류가 발생하여 자세한 내용을 로그에 기록했습니다.\n\n로그 위치: " + logFile + "\n\n"
                        : "처리되지 않은 오류가 발생했지만 로그 파일을 저장하지 못했습니다.\n\n")
                    + "예를 누르면 계속 실행하고, 아니요를 누르면 프로그램을 종료합니다.",
                    "Lumetra 오류",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Error,
                    MessageBoxDefaultButton.Button2
                );
                // "No" is the default button, so pressing Enter quits. Only an explicit "Yes"
                // keeps the app running.
                if (answer != DialogResult.Yes)
                    Application.Exit();
            }
            catch
            {
                Application.Exit();
            }
            finally
            {
                // Reset once handling ends, so a later, unrelated exception gets its own dialog.
                Interlocked.Exchange(ref handlingUiException, 0);
            }
        }

        /// <summary>
        /// Only logs. The runtime may still end the process, and the IsTerminating flag is logged
        /// to show whether it does.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LumetraLog.WriteException("application.unhandled", e.ExceptionObject as Exception, "terminating=" + e.IsTerminating);
        }

        private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LumetraLog.WriteException("task.unobserved", e.Exception);
        }
    }
}
