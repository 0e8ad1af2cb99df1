// Stands in for Chilkat's mail component (CHILKATMAILLib2: ChilkatMailMan2, ChilkatEmail2), with the members
// that the mail code calls, over MailKit's POP3 client and MimeKit's messages. It holds no licence key: every
// unlock code is refused and, as the real component left locked, its mail calls fail. Only the tests unlock it.
using System;
using System.Collections.Generic;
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
        /// <summary>Whether the component is unlocked: no code unlocks it; only the tests' own call sets this.</summary>
        internal static bool UnlockedForTests;

        public string MailHost { get; set; } = "";
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; } = "";
        public string PopPassword { get; set; } = "";

        /// <summary>No unlock code is known here: every code is refused (0) and the component stays locked.</summary>
        public int UnlockComponent(string unlockCode)
        {
            return 0;
        }

        /// <summary>The UIDLs of the messages in the box.</summary>
        public string[] GetUidls()
        {
            return Pop(pop =>
            {
                IList<string> uids = pop.GetMessageUids();
                string[] result = new string[uids.Count];
                uids.CopyTo(result, 0);
                return result;
            });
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

        /// <summary>Runs the call on a new connection to the box; while locked, the call fails as the real component's do.</summary>
        private T Pop<T>(Func<Pop3Client, T> action)
        {
            if (!UnlockedForTests)
            {
                throw new InvalidOperationException("ChilkatMailMan2 is locked: UnlockComponent refused the unlock code, so no mail is read.");
            }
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
            _to = new List<MailboxAddress>(message.To.Mailboxes);
        }

        public string Subject
        {
            get => _message.Subject ?? "";
        }

        public string FromAddress
        {
            get
            {
                foreach (MailboxAddress from in _message.From.Mailboxes)
                {
                    return from.Address;
                }
                return "";
            }
        }

        public int NumTo
        {
            get => _to.Count;
        }

        public string GetToAddr(int index)
        {
            return _to[index].Address;
        }

        /// <summary>The plain-text body, else the HTML body.</summary>
        public string Body
        {
            get => _message.TextBody ?? _message.HtmlBody ?? "";
        }

        public int HasPlainTextBody()
        {
            return _message.TextBody != null ? 1 : 0;
        }

        /// <summary>The Date header in local time, and in UTC.</summary>
        public DateTime LocalDate
        {
            get => _message.Date.LocalDateTime;
        }

        public DateTime EmailDate
        {
            get => _message.Date.UtcDateTime;
        }
    }
}
