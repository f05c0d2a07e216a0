/*
 * Gives the client tests servers on loopback and a frame loop. Serve listens on a port the system
 * chooses and hands each accepted connection's stream to a handler on its own background thread.
 * StartEcho, StartClosing and StartHttp are handlers built on it, and each returns the port to
 * connect to. Pump stands in for Unity's frame loop by calling Update until a condition holds or
 * time runs out.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zentanex.Tests
{
    /// <summary>
    /// Peers on loopback for the client's tests, and a frame loop that calls Update as Unity would.
    /// </summary>
    public static class Loopback
    {
        /// <summary>
        /// Checks done before each frame, so a condition that is already true returns without
        /// calling Update. Otherwise it updates every 10 ms and fails the test once the deadline
        /// passes.
        /// </summary>
        public static void Pump(Func<bool> done, int seconds = 20)
        {
            var manager = CommunicationManager.CreateInstance();
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for the client");
                manager.Update();
                Thread.Sleep(10);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Sends back every byte it reads, on each connection.</summary>
        public static int StartEcho()
        {
            return Serve(stream =>
            {
                var buffer = new byte[4096];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    stream.Write(buffer, 0, read);
            });
        }

        /// <summary>Accepts each connection and closes it at once.</summary>
        public static int StartClosing()
        {
            return Serve(stream => { });
        }

        /// <summary>Answers each request with the status and body that the route gives for its path and body.</summary>
        public static int StartHttp(Func<string, byte[], Tuple<int, byte[]>> route)
        {
            return Serve(stream =>
            {
                var head = new StringBuilder();
                // Reads the head one byte at a time so that no body bytes are consumed. If the
                // stream ends before the blank line, nothing is answered.
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0) return;
                    head.Append((char)b);
                }
                int length = 0;
                foreach (var line in head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None))
                    if (line.ToLower().StartsWith("content-length:"))
                        length = int.Parse(line.Substring(15));
                var body = new byte[length];
                for (int read = 0; read < length;)
                    read += stream.Read(body, read, length - read);
                // The path is the second space-separated word of the request line, as
                // /Default.aspx in "GET /Default.aspx HTTP/1.1".
                var answer = route(head.ToString().Split(' ')[1], body);
                // The answer carries only the status line, with a fixed reason phrase X, and
                // Content-Length before the body.
                var bytes = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} X\r\nContent-Length: {1}\r\n\r\n", answer.Item1, answer.Item2.Length));
                stream.Write(bytes, 0, bytes.Length);
                stream.Write(answer.Item2, 0, answer.Item2.Length);
                stream.Flush();
            });
        }

        private static int Serve(Action<Stream> handle)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client)
                        {
                            // The using closes each connection when the handler returns. An
                            // IOException from a peer that went away ends only that connection's
                            // thread.
                            try { handle(client.GetStream()); } catch (IOException) { }
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
    }
}
