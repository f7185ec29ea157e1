// Stand-in replacement for the syslog client library the SDK's SyslogChannel calls, written from those calls.
using System;
using System.Collections.Generic;

namespace Syslog
{
    /// <summary>Facility codes of RFC 5424, section 6.2.1.</summary>
    public enum Facility
    {
        Kernel = 0, UserLevel = 1, MailSystem = 2, SystemDaemons = 3, Security = 4, Syslogd = 5,
        LinePrinter = 6, NetworkNews = 7, Uucp = 8, Clock = 9, Authorization = 10, Ftp = 11,
        Ntp = 12, LogAudit = 13, LogAlert = 14, Clock2 = 15,
        LocalUse0 = 16, LocalUse1 = 17, LocalUse2 = 18, LocalUse3 = 19,
        LocalUse4 = 20, LocalUse5 = 21, LocalUse6 = 22, LocalUse7 = 23
    }

    /// <summary>Severity codes of RFC 5424, section 6.2.1.</summary>
    public enum Severity
    {
        Emergency = 0, Alert = 1, Critical = 2, Error = 3, Warning = 4, Notice = 5, Informational = 6, Debug = 7
    }

    /// <summary>One RFC 5424 SD-ELEMENT: an SD-ID and its parameters, in insertion order.</summary>
    public class StructuredDataElement
    {
        public StructuredDataElement(string sdId, IDictionary<string, string> parameters = null)
        {
            SdId = sdId;
            Parameters = new List<KeyValuePair<string, string>>();
            if (parameters != null)
                Parameters.AddRange(parameters);
        }

        public string SdId { get; }
        public List<KeyValuePair<string, string>> Parameters { get; }

        public StructuredDataElement Add(string name, string value)
        {
            Parameters.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }
    }

    /// <summary>A syslog message; null or empty header fields serialize as "-" (RFC 5424).</summary>
    public class Message
    {
        /// <summary>
        /// Text-only message (the RFC 3164 path). Defaults chosen here: facility LocalUse0 (the
        /// facility the caller uses for RFC 5424 too), severity Informational, the current local
        /// time and Environment.MachineName as host; no app name, proc id, msg id or structured data.
        /// </summary>
        public Message(string text)
            : this(DateTimeOffset.Now, Facility.LocalUse0, Severity.Informational, Environment.MachineName, null, null, null, text)
        {
        }

        public Message(DateTimeOffset? dateTime, Facility facility, Severity severity, string hostName,
            string appName, string procId, string msgId, string text, params StructuredDataElement[] structuredData)
        {
            DateTime = dateTime;
            Facility = facility;
            Severity = severity;
            HostName = hostName;
            AppName = appName;
            ProcId = procId;
            MsgId = msgId;
            Text = text;
            StructuredData = structuredData ?? new StructuredDataElement[0];
        }

        public DateTimeOffset? DateTime { get; }
        public Facility Facility { get; }
        public Severity Severity { get; }
        public string HostName { get; }
        public string AppName { get; }
        public string ProcId { get; }
        public string MsgId { get; }
        public string Text { get; }
        public StructuredDataElement[] StructuredData { get; }

        /// <summary>PRI value: facility * 8 + severity.</summary>
        public int Priority => (int)Facility * 8 + (int)Severity;
    }
}
