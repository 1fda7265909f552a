/*
 * Serves one payload over HttpListener on a loopback port and answers each request on a pool
 * thread after recording its Range header. The mode decides the answer: honored ranges with 206
 * and Content-Range, the whole body whatever the Range, half of each answer followed by a wait, or
 * zeros of the payload's length. Dispose releases any waiting answer and closes the listener,
 * which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace PelroVan.Tests
{
    /// <summary>
    /// Test helper standing in for a download server on 127.0.0.1: it serves the payload in one
    /// of four ways and records the Range header of each request (null for none).
    /// </summary>
    internal sealed class Server : IDisposable
    {
        internal enum Mode { Ranges, IgnoreRange, Stall, WrongBytes }

        /// <summary>
        /// Pool threads add entries under a lock on this list.
        /// </summary>
        internal readonly List<string> Requests = new List<string>();
        private readonly HttpListener listener = new HttpListener();
        private readonly ManualResetEvent released;
        private readonly byte[] body;
        private readonly Mode mode;

        internal Server(int port, byte[] payload, Mode mode)
        {
            this.mode = mode;
            // The event starts set except in Stall mode, so the WaitOne in Answer returns at once.
            // Dispose sets it.
            released = new ManualResetEvent(mode != Mode.Stall);
            body = mode == Mode.WrongBytes ? new byte[payload.Length] : payload;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once Dispose closes the listener, and the catch ends the
                    // loop.
                    context = listener.GetContext();
                }
                catch
                {
                    return;
                }
                // Each request gets its own pool thread, so parallel and stalled answers do not
                // block accepting the next one.
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string range = context.Request.Headers["Range"];
            lock (Requests)
            {
                Requests.Add(range);
            }
            HttpListenerResponse response = context.Response;
            int start = 0;
            int end = body.Length - 1;
            if (range != null && mode != Mode.IgnoreRange)
            {
                // "bytes=100-199" gives a start of 100 and an end of 199, so the length is 100.
                string[] ends = range.Substring("bytes=".Length).Split('-');
                start = int.Parse(ends[0]);
                end = int.Parse(ends[1]);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + start + "-" + end + "/" + body.Length);
            }
            int length = end - start + 1;
            // In Stall mode a 100-byte answer writes 50 bytes now and the other 50 after release.
            int first = mode == Mode.Stall ? length / 2 : length;
            // The length must be set before the first write sends the headers.
            response.ContentLength64 = length;
            try
            {
                response.OutputStream.Write(body, start, first);
                response.OutputStream.Flush();
                released.WaitOne();
                response.OutputStream.Write(body, start + first, length - first);
                response.Close();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            // Setting the event first lets stalled answers finish before the listener closes.
            released.Set();
            listener.Close();
        }
    }
}
