/*
 * Runs a minimal SMTP server on the loopback address so tests can count the mails the library
 * sends. The constructor starts the listener and a background thread that serves one client at a
 * time. Each client's DATA section is stored as text in a list that CountContaining reads under
 * the same lock. Dispose stops the listener, which makes the blocked accept throw and ends the
 * thread. Deriving from MarshalByRefObject lets code in another application domain hold a proxy to
 * this receiver and report into the same list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NoahWebIntegration.Tests
{
    /// <summary>
    /// A plain SMTP receiver on localhost that keeps the text of each mail it is sent.
    /// </summary>
    public sealed class MailReceiver : MarshalByRefObject, IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<string> _mails = new List<string>();

        public MailReceiver(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int CountContaining(string text)
        {
            lock (_mails)
                return _mails.Count(m => m.Contains(text));
        }

        /// <summary>
        /// Clients are served in turn, so a second connection waits until the first one quits or
        /// closes; the two exceptions caught here are how Dispose ends the loop.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                    using (TcpClient client = _listener.AcceptTcpClient())
                        Talk(client.GetStream());
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Talk(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            // AutoFlush sends each reply before the next read, and SMTP needs CRLF line ends.
            var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 localhost");
            var mail = new StringBuilder();
            bool inData = false;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (inData)
                {
                    // For the lines "Subject: x", "body" and "." the stored mail is the first two
                    // lines, each followed by a line break.
                    if (line != ".")
                    {
                        mail.AppendLine(line);
                        continue;
                    }
                    inData = false;
                    lock (_mails)
                        _mails.Add(mail.ToString());
                    writer.WriteLine("250 OK");
                }
                else if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
                {
                    inData = true;
                    mail.Clear();
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                }
                else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
                {
                    writer.WriteLine("221 Bye");
                    return;
                }
                else
                {
                    // Any other command, such as HELO, MAIL or RCPT, is answered 250 without a
                    // check.
                    writer.WriteLine("250 OK");
                }
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
