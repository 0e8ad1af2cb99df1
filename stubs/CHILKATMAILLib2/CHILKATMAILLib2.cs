// Stands in for Chilkat's mail component (CHILKATMAILLib2: ChilkatMailMan2, ChilkatEmail2), with the members
// that the mail code calls, over MailKit's POP3 client and MimeKit's messages. It holds no licence key.
using System;
using System.Collections.Generic;
using System.Linq;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;

namespace CHILKATMAILLib2
{
    /// <summary>
    /// The mail manager: reads the POP3 box of MailHost:MailPort as PopUsername, one connection a call.
    /// </summary>
    public class ChilkatMailMan2
    {
        public string MailHost { get; set; } = "";
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; } = "";
        public string PopPassword { get; set; } = "";

        /// <summary>No unlock code is known here: every code is refused (0).</summary>
        public int UnlockComponent(string unlockCode)
        {
            return 0;
        }

        /// <summary>The UIDLs of the messages in the box.</summary>
        public string[] GetUidls()
        {
            return Pop(pop => pop.GetMessageUids().ToArray());
        }

        /// <summary>The message of this UIDL, left in the box; null if the box holds none.</summary>
        public ChilkatEmail2 FetchEmail(string uidl)
        {
            return Pop(pop =>
            {
                int index = pop.GetMessageUids().IndexOf(uidl);
                return index < 0 ? null : new ChilkatEmail2(pop.GetMessage(index));
            });
        }

        private T Pop<T>(Func<Pop3Client, T> action)
        {
            using (var pop = new Pop3Client())
            {
                pop.Connect(MailHost, MailPort, SecureSocketOptions.None);
                pop.Authenticate(PopUsername, PopPassword);
                T result = action(pop);
                pop.Disconnect(true);
                return result;
            }
        }
    }

    /// <summary>
    /// One e-mail.
    /// </summary>
    public class ChilkatEmail2
    {
        private readonly MimeMessage _message;
        private readonly List<MailboxAddress> _to;

        internal ChilkatEmail2(MimeMessage message)
        {
            _message = message;
            _to = message.To.Mailboxes.ToList();
        }

        public string Subject => _message.Subject ?? "";
        public string FromAddress => _message.From.Mailboxes.FirstOrDefault()?.Address ?? "";
        public int NumTo => _to.Count;
        public string GetToAddr(int index) => _to[index].Address;

        /// <summary>The plain-text body, else the HTML body.</summary>
        public string Body => _message.TextBody ?? _message.HtmlBody ?? "";
        public int HasPlainTextBody() => _message.TextBody != null ? 1 : 0;

        /// <summary>The Date header in local time, and in UTC.</summary>
        public DateTime LocalDate => _message.Date.LocalDateTime;
        public DateTime EmailDate => _message.Date.UtcDateTime;
    }
}
