/*
 * Holds three helpers for the tests. Service starts WritingService instances and sets the
 * environment variable that gives the add-in its base URL. CannedServer answers each path with a
 * fixed status and body on its own thread. Ui runs test bodies on one Windows Forms thread, whose
 * timer closes every message box and records its text. Run blocks the test until the posted body
 * finishes, so Until, Open, Find and Click belong inside Run or WithHost.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxnoVia.Stubs;
using Xunit;

// The tests share the environment variable that points the add-in at a service, and one UI thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxnoVia.Tests
{
    /// <summary>
    /// The writing-service stand-in, started once for all tests, and the setting that points the
    /// add-in at a service.
    /// </summary>
    internal static class Service
    {
        /// <summary>
        /// Created lazily by Use and never stopped, so every test calling Use shares one service
        /// and its state.
        /// </summary>
        private static WritingService _shared;

        public static string Use()
        {
            if (_shared == null)
            {
                _shared = Start();
            }
            return PointAt(_shared.Port);
        }

        public static WritingService Start(string latestVersion = null)
        {
            var service = new WritingService(FreePort(), latestVersion);
            service.Start();
            return service;
        }

        /// <summary>
        /// The variable is process-wide and stays set for later tests until another PointAt call
        /// changes it.
        /// </summary>
        public static string PointAt(int port)
        {
            string url = "http://127.0.0.1:" + port + "/api";
            Environment.SetEnvironmentVariable("ZENNEVEL_API_BASE_URL", url);
            return url;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port, and the probe is stopped so the
            // caller can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary>
    /// A listener that answers each path with a fixed status and body, for the error paths that
    /// the stand-in never takes. Paths records what was asked.
    /// </summary>
    internal sealed class CannedServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Tuple<int, string>> _answers;

        public CannedServer(Dictionary<string, Tuple<int, string>> answers)
        {
            _answers = answers;
            Port = Service.FreePort();
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        public List<string> Paths { get; } = new List<string>();

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // GetContext blocks until a request arrives, and after Dispose closes the
                    // listener it throws, which ends the loop through the catch.
                    HttpListenerContext context = _listener.GetContext();
                    string path = context.Request.Url.AbsolutePath;
                    lock (Paths)
                    {
                        Paths.Add(path);
                    }
                    // A path missing from the answers also throws and ends serving, so each test
                    // lists every path the client will request.
                    Tuple<int, string> answer = _answers[path];
                    byte[] body = Encoding.UTF8.GetBytes(answer.Item2);
                    context.Response.StatusCode = answer.Item1;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // Closed.
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    /// <summary>
    /// One Windows Forms thread for all UI tests. A timer on it answers every message box with No
    /// (or OK), as a user would, and keeps the box's text in Shown.
    /// </summary>
    internal static class Ui
    {
        public static readonly List<string> Shown = new List<string>();

        /// <summary>
        /// Reads a message box's text through a non-public nested type and field by reflection, so
        /// it depends on those names existing in the loaded Windows Forms assembly.
        /// </summary>
        private static readonly FieldInfo MessageText = typeof(MessageBox)
            .GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
            .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// The UI thread starts the first time Ui is used and serves the rest of the run.
        /// </summary>
        private static readonly SynchronizationContext Context = StartThread();

        public static void Run(Func<Task> body)
        {
            var done = new TaskCompletionSource<bool>();
            // Shown is cleared on the UI thread, the same thread whose timer fills it.
            Context.Post(async delegate
            {
                try
                {
                    Shown.Clear();
                    await body();
                    done.SetResult(true);
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            }, null);
            // Wait gives up after two minutes, so a stuck body fails the test instead of hanging
            // the run.
            Assert.True(done.Task.Wait(TimeSpan.FromMinutes(2)), "UI test timed out");
            done.Task.GetAwaiter().GetResult();
        }

        public static async Task Until(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "condition not reached");
                // Awaiting on the UI thread keeps its message loop running, so forms and the
                // dialog timer still work while the condition is polled every 50 ms for up to 60
                // s.
                await Task.Delay(50);
            }
        }

        public static T Open<T>() where T : Form
        {
            return System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
        }

        public static T Find<T>(Control parent, string text = null) where T : Control
        {
            // A control is checked before its children, and the first match in Controls order
            // wins. A null text matches any text.
            foreach (Control child in parent.Controls)
            {
                if (child is T match && (text == null || child.Text == text))
                {
                    return match;
                }
                T inner = Find<T>(child, text);
                if (inner != null)
                {
                    return inner;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the Word stand-in with the add-in loaded, and closes it afterwards, which unloads
        /// the add-in and its panes.
        /// </summary>
        public static void WithHost(string text, bool taskPanes, Func<HostForm, Task> body)
        {
            Run(async delegate
            {
                var host = new HostForm(text, taskPanes);
                try
                {
                    host.Show();
                    await Task.Delay(100);
                    await body(host);
                }
                finally
                {
                    // The host closes even when the body throws, so the next test starts with no
                    // host open.
                    host.Close();
                }
            });
        }

        /// <summary>
        /// Searches every descendant by name. Single throws unless exactly one control has that
        /// name, and the cast throws if that control is not a Button.
        /// </summary>
        public static void Click(HostForm host, string buttonId)
        {
            ((Button)host.Controls.Find(buttonId, true).Single()).PerformClick();
        }

        private static SynchronizationContext StartThread()
        {
            SynchronizationContext context = null;
            var ready = new ManualResetEvent(false);
            var thread = new Thread(delegate()
            {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                timer.Tick += delegate
                {
                    // The list is copied first, because setting DialogResult closes a modal box
                    // and changes OpenForms during the loop.
                    foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (form.GetType().Name == "MessageBoxForm")
                        {
                            Shown.Add((string)MessageText.GetValue(form));
                            form.DialogResult = DialogResult.No;
                        }
                    }
                };
                timer.Start();
                // Setting ready only after the context is assigned keeps StartThread from
                // returning null.
                ready.Set();
                // The message loop has no main form, so it runs until the process ends.
                // IsBackground keeps it from holding the process open.
                System.Windows.Forms.Application.Run();
            });
            thread.IsBackground = true;
            // Windows Forms controls need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return context;
        }
    }
}
