/*
 * Runs DownloadForm end to end against local HTTP servers and checks what it leaves on disk and on
 * screen. The static constructor picks two free loopback ports, starts one STA thread that runs
 * queued forms one at a time, and sets environment variables for both URLs, a temporary data
 * folder, and the payload's size and SHA-256 before any form exists. Each test starts the Server
 * it needs, calls Start to queue and show a form, then waits for the form to close or to settle in
 * an end state. Dispose closes any form still open and deletes the data folder. Helpers touch
 * controls only through Invoke on the form's thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PelroVan.Tests
{
    public sealed class DownloadFormTests : IDisposable
    {
        /// <summary>
        /// The payload is read from the test output folder, and the expected bytes, size and hash
        /// all come from it.
        /// </summary>
        private static readonly byte[] Payload = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cymevex-setup-0.1.22.exe"));
        /// <summary>
        /// A random folder name per run keeps runs from sharing files.
        /// </summary>
        private static readonly string Data = Path.Combine(Path.GetTempPath(), "pelrovan-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The assertions expect the finished file here, and the cached-copy test seeds it
        /// directly.
        /// </summary>
        private static readonly string Target = Path.Combine(Data, "Cymevex", "InstallerCache", "cymevex-setup-0.1.22.exe");
        private static readonly int PrimaryPort;
        private static readonly int FallbackPort;
        /// <summary>
        /// Under Mono, a form run on a second UI thread never gets its awaits' continuations
        /// back, so all forms run one after another on one STA thread.
        /// </summary>
        private static readonly BlockingCollection<Action> Runs = new BlockingCollection<Action>();

        /// <summary>
        /// Each Start replaces both fields, and closed is set once Application.Run returns.
        /// </summary>
        private Form form;
        private ManualResetEvent closed;

        static DownloadFormTests()
        {
            // Binding to port 0 lets the system choose a free port. The listeners stop at once so
            // a Server can bind that port later.
            TcpListener primary = new TcpListener(IPAddress.Loopback, 0);
            TcpListener fallback = new TcpListener(IPAddress.Loopback, 0);
            primary.Start();
            fallback.Start();
            PrimaryPort = ((IPEndPoint)primary.LocalEndpoint).Port;
            FallbackPort = ((IPEndPoint)fallback.LocalEndpoint).Port;
            primary.Stop();
            fallback.Stop();
            // GetConsumingEnumerable blocks while the queue is empty, so this thread waits for
            // work. As a background thread, it does not keep the test process alive.
            Thread thread = new Thread(delegate ()
            {
                foreach (Action run in Runs.GetConsumingEnumerable())
                {
                    run();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            // Both URLs use the same path on different ports. A test that starts only one Server
            // leaves nothing listening on the other port.
            Environment.SetEnvironmentVariable("PELROVAN_URL", "http://127.0.0.1:" + PrimaryPort + "/installers/cymevex-setup-0.1.22.exe");
            Environment.SetEnvironmentVariable("PELROVAN_FALLBACK_URL", "http://127.0.0.1:" + FallbackPort + "/installers/cymevex-setup-0.1.22.exe");
            Environment.SetEnvironmentVariable("PELROVAN_SIZE", Payload.Length.ToString());
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter yields dash-separated uppercase hex, so removing the dashes leaves
                // 64 hex digits.
                Environment.SetEnvironmentVariable("PELROVAN_SHA256", BitConverter.ToString(sha.ComputeHash(Payload)).Replace("-", ""));
            }
        }

        [Fact]
        public void DownloadsFourRangesFromThePrimary()
        {
            using (Server primary = new Server(PrimaryPort, Payload, Server.Mode.Ranges))
            {
                Start();
                AssertInstalled();
                AssertCoverPayload(primary);
            }
        }

        [Fact]
        public void TakesTheMirrorWhenThePrimaryIsDown()
        {
            using (Server fallback = new Server(FallbackPort, Payload, Server.Mode.Ranges))
            {
                Start();
                AssertInstalled();
                AssertCoverPayload(fallback);
            }
        }

        [Fact]
        public void FallsBackToOnePlainStreamWhenRangesAreIgnored()
        {
            // The assertions expect five requests, exactly one of them without a Range header.
            using (Server primary = new Server(PrimaryPort, Payload, Server.Mode.IgnoreRange))
            {
                Start();
                AssertInstalled();
                Assert.Equal(5, primary.Requests.Count);
                Assert.Equal(1, primary.Requests.Count(range => range == null));
            }
        }

        [Fact]
        public void StartsAVerifiedCachedCopyWithNoServer()
        {
            // With no server running, the only way to reach the installed state is the file placed
            // at Target.
            Directory.CreateDirectory(Path.GetDirectoryName(Target));
            File.WriteAllBytes(Target, Payload);
            Start();
            AssertInstalled();
        }

        [Fact]
        public void ShowsProgressAndCancels()
        {
            using (new Server(PrimaryPort, Payload, Server.Mode.Stall))
            {
                Start();
                // This matches a detail line such as "512 KB / 1024 KB    128 KB/s", with four
                // spaces before the rate.
                Regex line = new Regex(@"^\d+ KB / \d+ KB    \d+ KB/s$");
                // Stall mode sends half of each answer and then blocks, so the form stays
                // mid-download while this waits up to about 20 s.
                Assert.True(WaitUntil(delegate { return line.IsMatch(Read()[1]) && OnForm(delegate { return Find<ProgressBar>().Value; }) > 0; }));
                List<string> shown = new List<string>();
                // The handler is attached on the UI thread and records every status text shown
                // after the click. Only the cancel text is allowed.
                form.Invoke((MethodInvoker)delegate
                {
                    Label status = form.Controls.OfType<Label>().ElementAt(1);
                    status.TextChanged += delegate { shown.Add(status.Text); };
                });
                Click();
                AssertStays("下载已取消", "可以稍后重新运行在线安装器");
                Assert.Equal(new[] { "下载已取消" }, shown);
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Target), "*.part*"));
                // In the end state the button carries the close text, so a second click should
                // close the form.
                Click();
                Assert.True(closed.WaitOne(10000));
            }
        }

        [Fact]
        public void FailsWhenNothingListens()
        {
            // Nothing listens on either port.
            Start();
            AssertStays("下载失败", "网络连接不稳定，请稍后重试或下载离线安装包");
        }

        [Fact]
        public void RejectsBytesThatFailTheCheck()
        {
            using (new Server(PrimaryPort, Payload, Server.Mode.WrongBytes))
            {
                Start();
                // WrongBytes serves zeros of the right length, so only the hash comparison can
                // tell them apart.
                AssertStays("下载失败", "安装包完整性校验失败");
            }
        }

        public void Dispose()
        {
            // WaitOne(0) polls without blocking, so a form that is already closed is skipped.
            if (!closed.WaitOne(0))
            {
                // Close must run on the form's own thread.
                form.Invoke((MethodInvoker)form.Close);
                closed.WaitOne(10000);
            }
            if (Directory.Exists(Data))
            {
                Directory.Delete(Data, true);
            }
        }

        /// <summary>
        /// Runs the form as Program.Main does, on an STA thread.
        /// </summary>
        private void Start()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            closed = new ManualResetEvent(false);
            Runs.Add(delegate
            {
                form = new DownloadForm();
                form.Shown += delegate { shown.Set(); };
                // Application.Run blocks the runner thread until the form closes, so the next
                // queued form waits its turn.
                Application.Run(form);
                closed.Set();
            });
            Assert.True(shown.WaitOne(20000));
        }

        /// <summary>
        /// The status line, the detail line and the button's text.
        /// </summary>
        private string[] Read()
        {
            return OnForm(delegate
            {
                Label[] labels = form.Controls.OfType<Label>().ToArray();
                return new[] { labels[1].Text, labels[2].Text, Find<Button>().Text };
            });
        }

        private T OnForm<T>(Func<T> read)
        {
            // Invoke runs the delegate on the UI thread and returns its result as object, which is
            // why the cast is needed.
            return (T)form.Invoke(read);
        }

        private T Find<T>() where T : Control
        {
            // Single throws unless the form holds exactly one control of type T.
            return form.Controls.OfType<T>().Single();
        }

        private void Click()
        {
            form.Invoke((MethodInvoker)Find<Button>().PerformClick);
        }

        private static bool WaitUntil(Func<bool> condition)
        {
            // 400 tries at 50 ms each give a limit of about 20 s.
            for (int tries = 0; tries < 400; tries++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>
        /// The form closes itself once it has started the installer.
        /// </summary>
        private void AssertInstalled()
        {
            Assert.True(closed.WaitOne(20000));
            Assert.Equal(Payload, File.ReadAllBytes(Target));
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(Target), "*.part*"));
        }

        /// <summary>
        /// The end state is reached and still stands after the 500 ms timer has ticked twice.
        /// </summary>
        private void AssertStays(string status, string detail)
        {
            string[] end = { status, detail, "关闭" };
            Assert.True(WaitUntil(delegate { return Read().SequenceEqual(end); }));
            // 1200 ms leaves 200 ms beyond two 500 ms ticks.
            Thread.Sleep(1200);
            Assert.Equal(end, Read());
            // The form must still be open and waiting for the user.
            Assert.False(closed.WaitOne(0));
        }

        /// <summary>
        /// Four Range requests that together cover the payload once.
        /// </summary>
        private static void AssertCoverPayload(Server server)
        {
            Assert.Equal(4, server.Requests.Count);
            long next = 0;
            // Each "bytes=a-b" header is parsed into [a, b] and sorted by start, because the
            // requests arrive from parallel threads. For example, 0-99, 100-199 and so on must
            // chain until the last end plus one equals the payload length.
            foreach (long[] range in server.Requests.Select(range => range.Substring("bytes=".Length).Split('-').Select(long.Parse).ToArray()).OrderBy(range => range[0]))
            {
                Assert.Equal(next, range[0]);
                next = range[1] + 1;
            }
            Assert.Equal(Payload.Length, next);
        }
    }
}
