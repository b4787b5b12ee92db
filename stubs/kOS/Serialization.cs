// Stand-in for kOS's archive and serializer (kOS.Safe.Utilities.SafeHouse,
// kOS.Safe.Serialization): the archive is a folder a host setting points at, and values are
// written as plain JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using kOS.Safe.Encapsulation;

namespace kOS.Safe.Utilities
{
    public static class SafeHouse
    {
        /// <summary>The "0:" volume's folder on disk.</summary>
        public static string ArchiveFolder = "";
    }
}

namespace kOS.Safe.Serialization
{
    public interface IFormatWriter
    {
        string Write(Structure value, bool includeType);
    }

    public class JsonFormatter : IFormatWriter
    {
        public static readonly JsonFormatter WriterInstance = new JsonFormatter();

        public string Write(Structure value, bool includeType)
        {
            var sb = new StringBuilder();
            Put(sb, value, includeType, 0);
            return sb.ToString();
        }

        static void Put(StringBuilder sb, Structure v, bool type, int d)
        {
            string ind = new string(' ', 2 * (d + 1)), end = new string(' ', 2 * d);
            if (v == null) { sb.Append("null"); return; }
            if (v is ScalarIntValue) { sb.Append(((ScalarValue)v).GetIntValue().ToString(CultureInfo.InvariantCulture)); return; }
            if (v is ScalarValue) { sb.Append(((ScalarValue)v).GetDoubleValue().ToString("R", CultureInfo.InvariantCulture)); return; }
            if (v is BooleanValue) { sb.Append(((BooleanValue)v).Value ? "true" : "false"); return; }
            // A lexicon becomes a plain object keyed by each key's text, with "$type" added as one
            // more key; kOS writes an object with an "entries" array of alternating keys and
            // values beside "$type".
            if (v is Lexicon)
            {
                var items = new List<string>();
                sb.Append("{\n");
                bool first = true;
                foreach (var kv in (Lexicon)v)
                {
                    if (!first) sb.Append(",\n");
                    first = false;
                    sb.Append(ind).Append(Str(kv.Key.ToString())).Append(": ");
                    Put(sb, kv.Value, type, d + 1);
                }
                if (type) sb.Append(first ? "" : ",\n").Append(ind).Append("\"$type\": ").Append(Str(v.GetType().FullName));
                sb.Append("\n").Append(end).Append("}");
                return;
            }
            // A list becomes a bare array, never typed; kOS wraps it in an object with "items" and
            // "$type".
            if (v is ListValue)
            {
                sb.Append("[");
                bool first = true;
                foreach (var x in (ListValue)v)
                {
                    sb.Append(first ? "\n" : ",\n").Append(ind);
                    first = false;
                    Put(sb, x, type, d + 1);
                }
                sb.Append(first ? "]" : "\n" + end + "]");
                return;
            }
            sb.Append(Str(v.ToString()));
        }

        static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }

    public class SafeSerializationMgr
    {
        readonly kOS.Safe.Utilities.SafeSharedObjects shared;
        public SafeSerializationMgr(kOS.Safe.Utilities.SafeSharedObjects shared) { this.shared = shared; }
        public string Serialize(Structure value, IFormatWriter formatter, bool includeType = true)
        {
            return formatter.Write(value, includeType);
        }
    }
}
