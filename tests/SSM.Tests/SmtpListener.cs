using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SSM.Tests
{
    /// <summary>
    /// A small SMTP server on 127.0.0.1 that answers every command and keeps each message's text.
    /// </summary>
    internal sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Port 0 asks the operating system for any free port, and the Port property reports which
        /// one it chose.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        internal readonly BlockingCollection<string> Messages = new BlockingCollection<string>();

        internal SmtpListener()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        internal int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// The next message whose text holds the given part, or null when none comes in time.
        /// </summary>
        internal string WaitFor(string part, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            string message;
            // The remaining time is worked out again on each pass and never goes below zero. With
            // a 5000 ms limit and a non-matching message at 1200 ms, the next wait is about 3800
            // ms. A message that doesn't match is taken from the queue and is gone for later
            // calls.
            while (Messages.TryTake(out message, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
            {
                if (message.Contains(part)) return message;
            }
            return null;
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Connections are served one after another on this single thread, so a second
                    // client waits until the first one closes.
                    using (TcpClient client = _listener.AcceptTcpClient())
                    {
                        StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
                        StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                        writer.WriteLine("220 localhost");
                        StringBuilder message = null;
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Inside DATA each line except a lone "." is kept, ending in "\n"
                            // because ReadLine drops the CRLF.
                            if (message != null && line != ".")
                            {
                                message.Append(line).Append('\n');
                            }
                            else if (message != null)
                            {
                                Messages.Add(Decode(message.ToString()));
                                message = null;
                                writer.WriteLine("250 OK");
                            }
                            else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                            {
                                message = new StringBuilder();
                                writer.WriteLine("354 End with .");
                            }
                            else
                            {
                                // QUIT gets 221, but the loop keeps reading until the client
                                // closes the stream.
                                writer.WriteLine(line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase) ? "221 Bye" : "250 OK");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Headers as sent, followed by the body decoded from base64 where it is so encoded.
        /// </summary>
        private static string Decode(string message)
        {
            // Headers end at the first blank line. If a message has no blank line, IndexOf gives
            // -1, Substring throws, and the catch in Serve ends the whole serving loop.
            int split = message.IndexOf("\n\n", StringComparison.Ordinal);
            string headers = message.Substring(0, split);
            string body = message.Substring(split + 2);
            if (headers.Contains("Content-Transfer-Encoding: base64"))
            {
                // The base64 lines are joined before decoding, and the bytes are read as UTF-8.
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", string.Empty)));
            }
            return headers + "\n\n" + body;
        }

        public void Dispose()
        {
            // Stopping the listener makes the blocked AcceptTcpClient throw, which ends Serve.
            _listener.Stop();
        }
    }
}
