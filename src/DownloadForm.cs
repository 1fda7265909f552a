/*
 * Downloads a fixed installer into the user's local application data cache, checks its length and
 * SHA-256, and launches it, all from a small dialog. When the dialog is shown, DownloadAndInstall
 * reuses a cached copy that already verifies. Otherwise it tries four parallel HTTP range requests
 * to the primary URL, then the same to the mirror, then one plain request to the primary URL.
 * DownloadRange and DownloadSingle stream through CopyResponse, which adds each chunk to the
 * shared received counter that a 500 ms UI timer turns into progress and speed. One cancellation
 * source, fired by the button or by closing early, aborts the open requests and ends the attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelroVan
{
    internal sealed class DownloadForm : Form
    {
        /// <summary>
        /// Expected byte count: it sets the four range bounds, the length checked by Verify and the
        /// 100% mark of the progress bar.
        /// </summary>
        private static readonly long PayloadSize = DownloadProduct.Size;
        private const string PayloadFileName = "cymevex-setup-0.1.22.exe";
        private static readonly string PayloadSha256 = DownloadProduct.Sha256;
        private const string PayloadVersion = DownloadProduct.Version;
        private static readonly string PrimaryUrl = DownloadProduct.Url;
        private static readonly string MirrorUrl = DownloadProduct.FallbackUrl;

        private readonly Label status;
        private readonly Label detail;
        private readonly ProgressBar progress;
        private readonly Button cancel;
        private readonly CancellationTokenSource cancellation;
        /// <summary>
        /// Bytes written so far across all active requests; it is reset to zero when a source fails
        /// so the next source counts from scratch.
        /// </summary>
        private long received;
        /// <summary>
        /// Byte count and time at the previous timer tick, used to turn the counter's growth into a
        /// speed.
        /// </summary>
        private long lastReceived;
        private DateTime lastSample;
        private readonly System.Windows.Forms.Timer timer;

        internal DownloadForm()
        {
            status = new Label();
            detail = new Label();
            progress = new ProgressBar();
            cancel = new Button();
            cancellation = new CancellationTokenSource();
            lastSample = DateTime.UtcNow;
            timer = new System.Windows.Forms.Timer();
            Text = "暗影在线安装器";
            ClientSize = new Size(520, 225);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(20, 20, 22);
            ForeColor = Color.FromArgb(236, 225, 207);
            Font = new Font("Microsoft YaHei UI", 10F);

            Label title = new Label();
            title.Text = "暗影  CYMEVEX ONLINE";
            title.Font = new Font("Microsoft YaHei UI", 17F, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(214, 154, 73);
            title.SetBounds(28, 24, 450, 34);
            Controls.Add(title);

            status.Text = "正在准备下载客户端…";
            status.SetBounds(30, 72, 450, 25);
            Controls.Add(status);

            progress.SetBounds(30, 108, 460, 18);
            progress.Minimum = 0;
            // A range of 1000 gives the bar per-mille steps, so small downloads still move it
            // smoothly.
            progress.Maximum = 1000;
            Controls.Add(progress);

            detail.ForeColor = Color.FromArgb(165, 161, 153);
            detail.SetBounds(30, 137, 345, 26);
            Controls.Add(detail);

            cancel.Text = "取消";
            cancel.SetBounds(400, 168, 90, 32);
            cancel.Click += delegate
            {
                cancellation.Cancel();
                cancel.Enabled = false;
            };
            Controls.Add(cancel);
            FormClosing += OnClosing;
            // The download starts only once the window is visible, so status changes are seen from
            // the first step.
            Shown += async delegate { await DownloadAndInstall(); };

            timer.Interval = 500;
            timer.Tick += UpdateProgress;
            timer.Start();
            FormClosed += delegate { timer.Dispose(); };
        }

        /// <summary>
        /// Closing the window while bytes are still missing cancels the transfer. After a
        /// successful verify, the button is disabled, so closing then leaves the token alone.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs args)
        {
            if (cancel.Enabled && received < PayloadSize)
            {
                cancellation.Cancel();
            }
        }

        private async Task DownloadAndInstall()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cymevex", "InstallerCache");
            // CreateDirectory does nothing when the folder already exists, so repeated runs keep
            // the cached installer.
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, PayloadFileName);
            try
            {
                // A cached file of the right size and hash skips every download step and goes
                // straight to the final check and launch.
                if (!Verify(target))
                {
                    // Clears a wrong or partial file so that no attempt starts from stale bytes.
                    DeleteQuietly(target);
                    status.Text = "正在从官方高速源下载客户端（4 路加速）…";
                    bool fallback = false;
                    try
                    {
                        await DownloadSegments(target, PrimaryUrl, cancellation.Token);
                    }
                    catch
                    {
                        // Bytes from the failed attempt are dropped from the counter, so the
                        // progress bar restarts from zero for the next source. A cancel is no
                        // failure of the source: it ends the download here, with no next source.
                        DeleteParts(target);
                        Interlocked.Exchange(ref received, 0);
                        cancellation.Token.ThrowIfCancellationRequested();
                        fallback = true;
                    }
                    if (fallback)
                    {
                        status.Text = "高速源暂不可用，正在切换备用线路…";
                        bool single = false;
                        try
                        {
                            await DownloadSegments(target, MirrorUrl, cancellation.Token);
                        }
                        catch
                        {
                            DeleteParts(target);
                            Interlocked.Exchange(ref received, 0);
                            cancellation.Token.ThrowIfCancellationRequested();
                            single = true;
                        }
                        if (single)
                        {
                            status.Text = "分段线路不可用，正在使用兼容模式下载…";
                            // The last attempt goes back to the primary URL without Range headers,
                            // for servers that refuse partial content. A failure here has no catch
                            // of its own and reaches the outer handlers.
                            await DownloadSingle(target, PrimaryUrl, cancellation.Token);
                        }
                    }
                }
                // A cancel that arrives after the last byte but before this point still stops the
                // launch.
                cancellation.Token.ThrowIfCancellationRequested();
                status.Text = "正在校验安装包完整性…";
                // Every download path writes the target, but only a matching length and hash let
                // it run.
                if (!Verify(target))
                {
                    throw new InvalidDataException("安装包完整性校验失败");
                }
                timer.Stop();
                progress.Value = progress.Maximum;
                detail.Text = "下载完成，即将打开安装向导";
                cancel.Enabled = false;
                ProcessStartInfo info = new ProcessStartInfo(target);
                info.UseShellExecute = true;
                // With UseShellExecute the executable is opened through the Windows shell, not
                // started as a child with redirected streams.
                Process.Start(info);
                // The short pause keeps the completion message visible before the dialog closes.
                await Task.Delay(800);
                Close();
            }
            catch (Exception) when (cancellation.IsCancellationRequested)
            {
                // After a cancel, an aborted request can surface as a WebException instead of a
                // cancellation, and both end here.
                timer.Stop();
                status.Text = "下载已取消";
                detail.Text = "可以稍后重新运行在线安装器";
                cancel.Text = "关闭";
                cancel.Enabled = true;
                // This handler is added next to the original one, so a click still fires the
                // cancel source and then closes the window.
                cancel.Click += delegate
                {
                    Close();
                };
            }
            catch (Exception error)
            {
                timer.Stop();
                status.Text = "下载失败";
                // The failure text is shortened or replaced so it fits the one-line detail label.
                detail.Text = SafeMessage(error);
                cancel.Text = "关闭";
                cancel.Enabled = true;
                cancel.Click += delegate
                {
                    Close();
                };
            }
        }

        /// <summary>
        /// Splits the payload into four inclusive ranges of size/4+1 bytes, with the last range
        /// clipped to the end. For a 10-byte payload, segmentSize is 3 and the ranges are 0–2, 3–5,
        /// 6–8 and 9–9. All four are fetched into .part files at once and joined only after every
        /// one succeeds.
        /// </summary>
        private async Task DownloadSegments(string target, string url, CancellationToken token)
        {
            List<Task> parts = new List<Task>();
            long segmentSize = PayloadSize / 4 + 1;
            for (int index = 0; index < 4; index++)
            {
                long start = index * segmentSize;
                long end = Math.Min(PayloadSize - 1, start + segmentSize - 1);
                string path = target + ".part" + index;
                parts.Add(DownloadRange(path, url, start, end, token));
            }
            // WhenAll waits for all four ranges to finish, even when one fails, before it
            // rethrows.
            await Task.WhenAll(parts.ToArray());
            token.ThrowIfCancellationRequested();
            using (FileStream output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Parts are appended in index order, which matches the byte order of the ranges,
                // and each is deleted once copied.
                for (int index = 0; index < 4; index++)
                {
                    string path = target + ".part" + index;
                    using (FileStream input = File.OpenRead(path))
                    {
                        input.CopyTo(output);
                    }
                    DeleteQuietly(path);
                }
            }
        }

        private async Task DownloadRange(string path, string url, long start, long end, CancellationToken token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // AddRange takes inclusive bounds, so this range holds end − start + 1 bytes, the
            // count CopyResponse checks.
            request.AddRange(start, end);
            // The default of two connections a host would queue two of the four ranges.
            request.ServicePoint.ConnectionLimit = 4;
            request.UserAgent = "PelroVan/" + PayloadVersion;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            // Cancelling aborts the request, which ends a pending GetResponseAsync or read. The
            // registration is dropped when the using block ends.
            using (token.Register(delegate { request.Abort(); }))
            {
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    // A server that ignores Range answers 200 with the whole file. Taking that
                    // would write the full payload into every part, so any status but 206 fails
                    // this source.
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        throw new WebException("服务器未返回分段内容");
                    }
                    await CopyResponse(response, path, end - start + 1, token);
                }
            }
        }

        private async Task DownloadSingle(string target, string url, CancellationToken token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "PelroVan/" + PayloadVersion;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            using (token.Register(delegate { request.Abort(); }))
            {
                using (HttpWebResponse response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    await CopyResponse(response, target, PayloadSize, token);
                }
            }
        }

        /// <summary>
        /// Streams the response body into path, overwriting any earlier file, until the stream
        /// ends. Each chunk goes to both the local count and the shared progress counter. A body
        /// that is shorter or longer than expected throws after the file is closed, and the caller
        /// falls back to the next source.
        /// </summary>
        private async Task CopyResponse(HttpWebResponse response, string path, long expected, CancellationToken token)
        {
            const int bufferSize = 131072;
            long copied = 0;
            byte[] buffer = new byte[bufferSize];
            using (Stream input = response.GetResponseStream())
            using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, true))
            {
                while (true)
                {
                    int count = await input.ReadAsync(buffer, 0, buffer.Length, token);
                    if (count == 0)
                    {
                        break;
                    }
                    await output.WriteAsync(buffer, 0, count, token);
                    copied += count;
                    // Up to four copies run at once, so the shared counter is updated atomically.
                    Interlocked.Add(ref received, count);
                }
            }
            if (copied != expected)
            {
                throw new EndOfStreamException("下载内容长度不完整");
            }
        }

        /// <summary>
        /// Runs on the UI thread every 500 ms. With 5 MB received of 20 MB, the bar is at 5 × 1000
        /// / 20 = 250. Speed is the growth since the last tick divided by the seconds that passed.
        /// It is clamped at zero because the counter drops to zero when a source fails.
        /// </summary>
        private void UpdateProgress(object sender, EventArgs args)
        {
            long current = Interlocked.Read(ref received);
            progress.Value = (int)Math.Min(progress.Maximum, current * progress.Maximum / PayloadSize);
            DateTime now = DateTime.UtcNow;
            double seconds = (now - lastSample).TotalSeconds;
            double speed = seconds > 0 ? (current - lastReceived) / seconds : 0;
            lastReceived = current;
            lastSample = now;
            detail.Text = FormatBytes(current) + " / " + FormatBytes(PayloadSize) + "    " + FormatBytes((long)Math.Max(0, speed)) + "/s";
        }

        private static bool Verify(string path)
        {
            // The cheap length check comes first, so a truncated or oversized file is rejected
            // without hashing.
            if (!File.Exists(path) || new FileInfo(path).Length != PayloadSize)
            {
                return false;
            }
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(path))
            {
                // Hex always yields lowercase, and the comparison ignores case, so an uppercase
                // expected hash also matches.
                return Hex(sha.ComputeHash(input)).Equals(PayloadSha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Each byte becomes two lowercase hex digits, high nibble first, e.g. 0xA7 becomes "a7".
        /// </summary>
        private static string Hex(byte[] value)
        {
            char[] output = new char[value.Length * 2];
            for (int index = 0; index < value.Length; index++)
            {
                output[index * 2] = "0123456789abcdef"[value[index] >> 4];
                output[index * 2 + 1] = "0123456789abcdef"[value[index] & 15];
            }
            return new string(output);
        }

        /// <summary>
        /// From 1 MiB up, the value shows in MB with one decimal, e.g. 1572864 gives "1.5 MB".
        /// Below that, it shows whole KB, e.g. 2048 gives "2 KB".
        /// </summary>
        private static string FormatBytes(long value)
        {
            if (value >= 1024 * 1024)
            {
                return (value / 1048576.0).ToString("0.0") + " MB";
            }
            return (value / 1024.0).ToString("0") + " KB";
        }

        private static string SafeMessage(Exception error)
        {
            // Network errors get one fixed hint instead of the framework message. Any other
            // message is cut to 55 characters.
            if (error is WebException)
            {
                return "网络连接不稳定，请稍后重试或下载离线安装包";
            }
            if (error.Message.Length <= 55)
            {
                return error.Message;
            }
            return error.Message.Substring(0, 55);
        }

        /// <summary>
        /// Removes all four possible part files, including ones a failed attempt never created.
        /// </summary>
        private static void DeleteParts(string target)
        {
            for (int index = 0; index < 4; index++)
            {
                DeleteQuietly(target + ".part" + index);
            }
        }

        /// <summary>
        /// Errors from a failed delete are swallowed, so cleanup never replaces the exception that
        /// is already being handled.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }
    }
}
