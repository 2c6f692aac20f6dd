/*
 * A minimal SMTP receiver for the tests, listening on loopback port 25. A background task accepts
 * one client at a time and answers each command with a fixed reply. It keeps the raw lines between
 * DATA and the lone "." as one message string, headers included. Clear and Wait lock the shared
 * message list with the accepting task, and Dispose stops the listener, which ends that task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace tests
{
    /// <summary>
    /// Receives the daemon's mail on localhost:25 (where MailHelper sends on Unix) and keeps the
    /// data of each message.
    /// </summary>
    public sealed class SmtpSink : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 25);
        private readonly List<string> _messages = new List<string>();

        public SmtpSink()
        {
            _listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    TcpClient client;
                    // Once Dispose stops the listener, AcceptTcpClient throws, and returning here
                    // ends the background task.
                    try { client = _listener.AcceptTcpClient(); } catch (Exception) { return; }
                    // Each client is served to completion before the next accept, so connections
                    // are handled one after another and never in parallel.
                    using (client) Serve(client.GetStream());
                }
            });
        }

        private void Serve(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 localhost");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var command = line.ToUpperInvariant();
                if (command.StartsWith("DATA"))
                {
                    writer.WriteLine("354 go ahead");
                    var data = new StringBuilder();
                    // The message ends at a line holding only "." or when the stream closes. The
                    // lines are kept exactly as received.
                    while ((line = reader.ReadLine()) != null && line != ".")
                        data.AppendLine(line);
                    lock (_messages) _messages.Add(data.ToString());
                }
                else if (command.StartsWith("QUIT"))
                {
                    writer.WriteLine("221 bye");
                    return;
                }
                // This 250 also acknowledges the stored message after DATA; every other command,
                // such as HELO or RCPT, gets the same reply.
                writer.WriteLine("250 ok");
            }
        }

        public void Clear()
        {
            lock (_messages) _messages.Clear();
        }

        /// <summary>The messages received so far, after waiting up to the given time for the first.</summary>
        public List<string> Wait(int milliseconds = 10000)
        {
            // Waits only until the first message is present and then returns everything received
            // so far. After the timeout it returns an empty list. The result is a copy, so later
            // mail does not change it.
            SpinWait.SpinUntil(() => { lock (_messages) return _messages.Count > 0; }, milliseconds);
            lock (_messages) return _messages.ToList();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
