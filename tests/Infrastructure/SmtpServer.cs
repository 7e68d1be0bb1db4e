using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Melretro.Tests.Infrastructure
{
    /// <summary>
    /// Debian's aiosmtpd SMTP server (python3-aiosmtpd) on a free loopback port, keeping the mail it
    /// receives in a Maildir, as the README starts it.
    /// </summary>
    public sealed class SmtpServer : IDisposable
    {
        private readonly Process process;
        private readonly string mailDir;

        public SmtpServer()
        {
            Port = StandInSqlServer.FreePort();
            mailDir = Path.Combine(Path.GetTempPath(), "melretro-mail-" + Guid.NewGuid().ToString("N"));
            process = StandInSqlServer.Start("/usr/bin/python3", string.Format("-m aiosmtpd -n -l 127.0.0.1:{0} -c aiosmtpd.handlers.Mailbox \"{1}\"", Port, mailDir), null);
            StandInSqlServer.WaitFor(TimeSpan.FromSeconds(30), () =>
            {
                using (var client = new TcpClient("127.0.0.1", Port))
                {
                    return true;
                }
            });
        }

        public int Port { get; private set; }

        /// <summary>Waits for the count of mails to arrive and returns every mail received.</summary>
        public List<Mail> WaitForMail(int count)
        {
            string folder = Path.Combine(mailDir, "new");
            StandInSqlServer.WaitFor(TimeSpan.FromSeconds(30), () => Directory.GetFiles(folder).Length >= count);
            return Directory.GetFiles(folder).Select(f => new Mail(File.ReadAllText(f))).ToList();
        }

        public void Dispose()
        {
            StandInSqlServer.Stop(process);
            if (Directory.Exists(mailDir)) Directory.Delete(mailDir, true);
        }

        /// <summary>A received mail: its headers (folded lines joined) and its body.</summary>
        public sealed class Mail
        {
            public Mail(string text)
            {
                text = text.Replace("\r\n", "\n");
                int end = text.IndexOf("\n\n", StringComparison.Ordinal);
                Headers = Regex.Split(Regex.Replace(text.Substring(0, end), @"\n[ \t]+", " "), "\n")
                    .Select(h => h.Split(new[] { ':' }, 2)).GroupBy(h => h[0]).ToDictionary(g => g.Key, g => g.First()[1].Trim());
                Body = text.Substring(end + 2).TrimEnd('\n');
            }

            public Dictionary<string, string> Headers { get; private set; }

            public string Body { get; private set; }

            /// <summary>The addresses the server was given for the mail (RCPT TO).</summary>
            public string[] Recipients
            {
                get { return Headers["X-RcptTo"].Split(',').Select(a => a.Trim()).OrderBy(a => a).ToArray(); }
            }
        }
    }
}
