// Stand-in replacement for the syslog client library the SDK's SyslogChannel calls, written from those calls.
using System;
using System.Globalization;
using System.Text;

namespace Syslog
{
    /// <summary>Turns a message into the bytes sent on the wire (without the trailer).</summary>
    public interface ISerializer
    {
        byte[] Serialize(Message message);
    }

    /// <summary>
    /// RFC 5424: "&lt;PRI&gt;1 TIMESTAMP HOSTNAME APP-NAME PROCID MSGID STRUCTURED-DATA MSG".
    /// TIMESTAMP is yyyy-MM-ddTHH:mm:ss.fff with the offset (+hh:mm). Header fields keep only
    /// printable ASCII (any other character becomes '_') and are cut to the RFC lengths; null or
    /// empty fields become "-". MSG is UTF-8 WITHOUT a BOM; when the text is null or empty the
    /// MSG part and the space before it are left out.
    /// </summary>
    public class Rfc5424Serializer : ISerializer
    {
        public byte[] Serialize(Message m)
        {
            var sb = new StringBuilder();
            sb.Append('<').Append(m.Priority.ToString(CultureInfo.InvariantCulture)).Append(">1 ");
            sb.Append(m.DateTime.HasValue
                ? m.DateTime.Value.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture)
                : "-").Append(' ');
            sb.Append(Field(m.HostName, 255)).Append(' ');
            sb.Append(Field(m.AppName, 48)).Append(' ');
            sb.Append(Field(m.ProcId, 128)).Append(' ');
            sb.Append(Field(m.MsgId, 32)).Append(' ');
            AppendStructuredData(sb, m.StructuredData);
            if (!string.IsNullOrEmpty(m.Text))
                sb.Append(' ').Append(m.Text);
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }

        internal static string Field(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return "-";
            var sb = new StringBuilder(Math.Min(value.Length, maxLength));
            foreach (var c in value)
            {
                if (sb.Length == maxLength) break;
                sb.Append(c >= 33 && c <= 126 ? c : '_');
            }
            return sb.ToString();
        }

        // SD-NAME: printable ASCII except '=', ' ', ']', '"'; at most 32 characters.
        private static string SdName(string value)
        {
            var sb = new StringBuilder();
            foreach (var c in value ?? "")
            {
                if (sb.Length == 32) break;
                if (c >= 33 && c <= 126 && c != '=' && c != ']' && c != '"')
                    sb.Append(c);
            }
            return sb.Length == 0 ? "_" : sb.ToString();
        }

        private static void AppendStructuredData(StringBuilder sb, StructuredDataElement[] elements)
        {
            if (elements == null || elements.Length == 0)
            {
                sb.Append('-');
                return;
            }
            foreach (var e in elements)
            {
                sb.Append('[').Append(SdName(e.SdId));
                foreach (var p in e.Parameters)
                {
                    sb.Append(' ').Append(SdName(p.Key)).Append("=\"");
                    foreach (var c in p.Value ?? "")
                    {
                        if (c == '"' || c == '\\' || c == ']') sb.Append('\\');
                        sb.Append(c);
                    }
                    sb.Append('"');
                }
                sb.Append(']');
            }
        }
    }

    /// <summary>
    /// RFC 3164: "&lt;PRI&gt;Mmm dd HH:mm:ss HOSTNAME TEXT", English month abbreviation, day padded
    /// with a space ("Dec  8"), the message's own local time (now when it has none). HOSTNAME as in
    /// RFC 5424 ("-" when empty). TEXT is sent as is, UTF-8 without a BOM.
    /// </summary>
    public class Rfc3164Serializer : ISerializer
    {
        public byte[] Serialize(Message m)
        {
            var t = m.DateTime ?? DateTimeOffset.Now;
            var sb = new StringBuilder();
            sb.Append('<').Append(m.Priority.ToString(CultureInfo.InvariantCulture)).Append('>');
            sb.Append(t.ToString("MMM", CultureInfo.InvariantCulture)).Append(' ');
            sb.Append(t.Day.ToString(CultureInfo.InvariantCulture).PadLeft(2)).Append(' ');
            sb.Append(t.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append(' ');
            sb.Append(Rfc5424Serializer.Field(m.HostName, 255)).Append(' ');
            sb.Append(m.Text);
            return new UTF8Encoding(false).GetBytes(sb.ToString());
        }
    }
}
