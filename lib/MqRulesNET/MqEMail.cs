using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using MqCenCore;
using ChilkatNative = CHILKATMAILLib2;

namespace MqRulesNET
{
    /// <summary>
    /// An incoming e-mail as the mail integration takes it.
    /// </summary>
    public class MqEMail
    {
        public string From { get; private set; } = "";
        /// <summary>The To addresses, separated by ';'.</summary>
        public string Recipients { get; private set; } = "";
        public string Subject { get; private set; } = "";
        public string Body { get; private set; } = "";
        public DateTime MessageDate { get; private set; }
        public DateTime EmailUTCDate { get; private set; }

        /// <summary>
        /// Takes the e-mail's sender, recipients, subject, body and date; false if there is no e-mail.
        /// With tidy, an HTML-only body is turned into plain text.
        /// </summary>
        public bool Load(ChilkatNative.ChilkatEmail2 mail, VNProject project, bool useTidy)
        {
            if (mail == null)
            {
                return false;
            }
            From = mail.FromAddress;
            var to = new List<string>();
            for (int i = 0; i < mail.NumTo; i++)
            {
                to.Add(mail.GetToAddr(i));
            }
            Recipients = string.Join(";", to);
            Subject = mail.Subject;
            Body = mail.Body;
            if (useTidy && mail.HasPlainTextBody() == 0)
            {
                Body = WebUtility.HtmlDecode(Regex.Replace(Body, "<[^>]*>", "")).Trim();
            }
            MessageDate = mail.LocalDate;
            EmailUTCDate = mail.EmailDate;
            return true;
        }

        public override string ToString()
        {
            return "From: " + From + Environment.NewLine + "To: " + Recipients + Environment.NewLine + "Subject: " + Subject;
        }
    }
}
