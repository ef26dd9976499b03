using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using StandIn;
using Xunit;

// The launcher's settings are environment variables and its record sits beside the assembly, so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldeVik.Tests
{
    /// <summary>
    /// A real MainForm reached by reflection, a stand-in shard host that the launcher's settings
    /// point at, and a scratch folder for the installation.
    /// </summary>
    sealed class Harness : IDisposable
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        public MainForm Form = new MainForm();
        public readonly string Scratch = Path.Combine(Path.GetTempPath(), "teldevik-tests", Guid.NewGuid().ToString("N"));
        public ShardHost Host;

        public Harness(string componentVersion = "1.0.0", string launcherVersion = "1.0.0", bool launcherRequired = false)
        {
            Directory.CreateDirectory(Scratch);
            StartHost(componentVersion, launcherVersion, launcherRequired);
            File.Delete(Get<string>("ConfigPath"));
            this["targetRoot"] = Path.Combine(Scratch, "NorleLorShard");
            this["installMode"] = InstallMode.Clean;
            this["startupCheckPending"] = false;
        }

        public void StartHost(string componentVersion, string launcherVersion = "1.0.0", bool launcherRequired = false)
        {
            if (Host != null) Host.Dispose();
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            Host = new ShardHost(Path.Combine(Scratch, "host-" + port), port, componentVersion, launcherVersion, launcherRequired);
            Environment.SetEnvironmentVariable("NORLELOR_MANIFEST_URL", Host.BaseUrl + "launcher/manifest.json");
            Environment.SetEnvironmentVariable("NORLELOR_PATCH_NOTES_URL", Host.BaseUrl + "notes/");
            Environment.SetEnvironmentVariable("NORLELOR_UO_MANIFEST_URL", Host.BaseUrl + "uo/uo-manifest.json");
        }

        public object this[string name]
        {
            get { return typeof(MainForm).GetField(name, Any).GetValue(Form); }
            set { typeof(MainForm).GetField(name, Any).SetValue(Form, value); }
        }

        public T Get<T>(string property) { return (T)typeof(MainForm).GetProperty(property, Any).GetValue(Form); }

        public string Text(string control) { return ((Control)this[control]).Text; }

        public object Call(string method, params object[] args)
        {
            try { return typeof(MainForm).GetMethod(method, Any).Invoke(Form, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Runs an async member to its end on this thread, pumping the messages that its dialogs
        /// and continuations need.
        /// </summary>
        public void Run(string method)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                var task = (Task)Call(method);
                for (DateTime end = DateTime.Now.AddSeconds(60); !task.IsCompleted && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
                Assert.True(task.IsCompleted, method + " did not finish");
                task.GetAwaiter().GetResult();
            }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }

        /// <summary>
        /// Clicks, in order, the button with each text in the dialogs that show them.
        /// </summary>
        public static void Answer(params string[] buttons)
        {
            new Thread(delegate()
            {
                foreach (string text in buttons)
                    for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(50))
                    {
                        Button button = Application.OpenForms.Cast<Form>().Where(f => f.Visible && !(f is MainForm)).SelectMany(f => All(f)).OfType<Button>().FirstOrDefault(b => b.Text == text);
                        if (button == null) continue;
                        Form dialog = button.FindForm();
                        button.BeginInvoke(new Action(button.PerformClick));
                        while (dialog.Visible && DateTime.Now < end) Thread.Sleep(50);
                        break;
                    }
            }) { IsBackground = true }.Start();
        }

        static System.Collections.Generic.IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        /// <summary>
        /// A new launcher start on the same machine: a new form that reads the saved record.
        /// </summary>
        public void Restart()
        {
            Form.Dispose();
            Form = new MainForm();
            this["startupCheckPending"] = false;
            Call("LoadConfig");
            Call("TryApplyPendingClassicProfiles");
        }

        /// <summary>
        /// What the launcher does for a clean installation with the packaged download: the
        /// Ultima Online data first (DownloadPackagedUo), then Install's Prepare.
        /// </summary>
        public MigrationReport InstallWithPackagedUo()
        {
            Call("PreparePackagedUo", new object[] { null });
            this["sourceUo"] = Call("Normalize", Get<string>("CompatUo"));
            return (MigrationReport)Call("Prepare", new object[] { null });
        }

        public string Installed(params string[] parts) { return Path.Combine(new[] { (string)this["targetRoot"] }.Concat(parts).ToArray()); }

        public void Dispose()
        {
            Host.Dispose();
            Form.Dispose();
            File.Delete(Get<string>("ConfigPath"));
            try { Directory.Delete(Scratch, true); } catch (IOException) { }
        }
    }
}
