using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

// Windows Forms under Mono draws through one libgdiplus and fontconfig, which crash when two test
// threads paint at once, so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Lumetra_workspace.Tests
{
    /// <summary>
    /// Drives LumetraMainForm as the program does: on its own UI thread, through its private
    /// handlers, with file dialogs answered by path. The licence is set only through reflection.
    /// </summary>
    internal sealed class MainFormHarness : IDisposable
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        internal readonly LumetraMainForm Form;
        private readonly TestCube cube = new TestCube();
        internal string Folder => cube.Directory;
        internal bool StartupReady;
        /// <summary>Captions of the modal windows other than file dialogs that were answered.</summary>
        internal readonly List<string> Dialogs = new List<string>();
        private readonly System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer { Interval = 50 };
        private string answerPath;

        internal MainFormHarness(bool licensed)
        {
            dialogTimer.Tick += (s, e) => AnswerDialogs();
            dialogTimer.Start();
            Form = new LumetraMainForm();
            Form.StartupReady += (s, e) => StartupReady = true;
            if (licensed) SetLicence(LumetraLicenseStatus.Valid);
            Form.Show();
            Pump(() => StartupReady);
        }

        /// <summary>
        /// Runs the body on its own STA thread. Awaits resume through a context that Pump drains on
        /// that thread: under Mono every WindowsFormsSynchronizationContext posts to the one
        /// thread that first used the type, which may be another test's.
        /// </summary>
        internal static void Run(Action body)
        {
            Exception failure = null;
            // Mono's file dialogs open on the Desktop folder and refuse every answer when it is missing.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop, Environment.SpecialFolderOption.DoNotVerify));
            var thread = new Thread(() =>
            {
                WindowsFormsSynchronizationContext.AutoInstall = false;
                context = new PumpContext();
                SynchronizationContext.SetSynchronizationContext(context);
                try { body(); }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) throw new Exception(failure.Message, failure);
        }

        internal static void SetLicence(LumetraLicenseStatus status)
        {
            typeof(LumetraLicenseService).GetProperty("Current", Any).SetValue(null, new LumetraLicenseSnapshot { Status = status });
        }

        internal object Call(string name, params object[] args)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            MethodInfo method = typeof(LumetraMainForm).GetMethods(Any).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            object result = method.Invoke(Form, args);
            if (result is Task task) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
            return result;
        }

        internal T Get<T>(string name) => (T)typeof(LumetraMainForm).GetField(name, Any).GetValue(Form);

        internal DocumentViewState State(DocumentKind kind) => (DocumentViewState)Call("GetLumetraState", kind);

        internal bool IsCommandEnabled(string key)
        {
            var shell = Get<LumetraShell>("lumetraShell");
            var commands = (System.Collections.IDictionary)typeof(LumetraShell).GetField("commands", Any).GetValue(shell);
            return ((Control)commands[key]).Enabled;
        }

        /// <summary>Opens a cube through the form's load path (the Open command's body).</summary>
        internal void Open(string headerPath) => Call("LoadSelectedHdrAsync", headerPath);

        /// <summary>
        /// Runs the action with every file dialog answered by the given path, then pumps until no
        /// operation runs and the file (or the one named by written) exists.
        /// </summary>
        internal void Answering(string path, Action action, string written = null)
        {
            answerPath = path;
            try
            {
                action();
                var controller = Get<LumetraOperationController>("operationController");
                Pump(() => controller.Active == null && File.Exists(written ?? path));
            }
            finally { answerPath = null; }
        }

        /// <summary>
        /// Answers modal windows so that no test waits on one: a file dialog gets the pending
        /// path (or is cancelled), any other modal window is accepted and its caption recorded.
        /// </summary>
        private void AnswerDialogs()
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                if (open == Form || !open.Visible || !open.Modal) continue;
                var owner = open.GetType().GetField("owner", Any)?.GetValue(open) as FileDialog;
                if (owner != null && answerPath != null)
                {
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(owner)).Text = answerPath;
                    typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Any).Invoke(owner, new object[] { null, EventArgs.Empty });
                    continue;
                }
                if (owner == null) Dialogs.Add(open.Text);
                if (owner == null && open.AcceptButton != null) open.AcceptButton.PerformClick();
                else open.DialogResult = owner == null ? DialogResult.OK : DialogResult.Cancel;
            }
        }

        internal static void Pump(Func<bool> done, int timeoutMs = 20000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!done())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("UI condition not reached");
                Application.DoEvents();
                context.Drain();
                Thread.Sleep(10);
            }
            Application.DoEvents();
            context.Drain();
        }

        [ThreadStatic] private static PumpContext context;

        private sealed class PumpContext : SynchronizationContext
        {
            private readonly System.Collections.Concurrent.ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>> queue = new System.Collections.Concurrent.ConcurrentQueue<KeyValuePair<SendOrPostCallback, object>>();
            public override void Post(SendOrPostCallback callback, object state) => queue.Enqueue(new KeyValuePair<SendOrPostCallback, object>(callback, state));
            public override SynchronizationContext CreateCopy() => this;

            internal void Drain()
            {
                SetSynchronizationContext(this);
                while (queue.TryDequeue(out KeyValuePair<SendOrPostCallback, object> item)) item.Key(item.Value);
            }
        }

        /// <summary>
        /// Writes a float32 cube of two materials, the left half (x &lt; 4) and the right half,
        /// over eight bands from 400 to 860 nm.
        /// </summary>
        internal string WriteCube() => cube.Write("cube", 8, 6, 8, (x, y, band) => Value(x, band),
            extraHeader: "wavelength units = Nanometers\nwavelength = {400, 450, 500, 550, 600, 650, 700, 860}\n");

        internal static double Value(int x, int band) => x < 4 ? 0.1 + 0.1 * band : 0.8 - 0.05 * band;

        /// <summary>Draws a rectangle ROI on the Original document as a mouse gesture would.</summary>
        internal void DrawRoi(Rectangle bounds, DocumentKind kind = DocumentKind.Original)
        {
            Call("HandleLumetraRoiGestureAsync", new RoiGestureEventArgs(kind, State(kind).Version, RoiToolKind.Rectangle, bounds, null));
        }

        public void Dispose()
        {
            dialogTimer.Dispose();
            typeof(LumetraMainForm).GetField("closeConfirmedAfterWorkWarning", Any).SetValue(Form, true);
            Form.Close();
            Form.Dispose();
            SetLicence(LumetraLicenseStatus.Missing);
            cube.Dispose();
        }
    }
}
