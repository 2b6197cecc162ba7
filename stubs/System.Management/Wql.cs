// Stand-in for Windows Management Instrumentation: object paths and the WQL queries that WMI runs
// (SELECT, ASSOCIATORS OF, REFERENCES OF), evaluated on the repository's instances.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>An object path <c>\\SERVER\namespace:Class.Key="v",Key2=5</c>, or a relative part of it.</summary>
    internal sealed class ObjectPath
    {
        internal string Server, Namespace, ClassName = "";
        internal readonly List<KeyValuePair<string, string>> Keys = new List<KeyValuePair<string, string>>();

        internal bool IsClass
        {
            get { return Keys.Count == 0 && !singleton; }
        }

        bool singleton;

        internal static string Quote(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        internal static ObjectPath Parse(string s)
        {
            ObjectPath p = new ObjectPath();
            s = s ?? "";
            if (s.StartsWith(@"\\"))
            {
                int e = s.IndexOf('\\', 2);
                p.Server = e < 0 ? s.Substring(2) : s.Substring(2, e - 2);
                s = e < 0 ? "" : s.Substring(e + 1);
            }
            int c = s.IndexOf(':');
            if (c >= 0 && s.IndexOfAny(new[] { '"', '\'', '=', '.' }, 0, c) < 0)
            {
                p.Namespace = s.Substring(0, c);
                s = s.Substring(c + 1);
            }
            int i = s.IndexOfAny(new[] { '.', '=' });
            p.ClassName = (i < 0 ? s : s.Substring(0, i)).Trim();
            if (i < 0)
                return p;
            if (s[i] == '=')
            {
                if (s.Substring(i).Trim() != "=@")
                    throw new ManagementException(ManagementStatus.InvalidObjectPath);
                p.singleton = true;
                return p;
            }
            for (i++; ; i++)
            {
                int eq = s.IndexOf('=', i);
                if (eq < 0 || eq + 1 >= s.Length)
                    throw new ManagementException(ManagementStatus.InvalidObjectPath);
                string key = s.Substring(i, eq - i).Trim();
                i = eq + 1;
                string value;
                if (s[i] == '"' || s[i] == '\'')
                {
                    char q = s[i++];
                    StringBuilder sb = new StringBuilder();
                    for (; i < s.Length && s[i] != q; i++)
                        sb.Append(s[i] == '\\' && i + 1 < s.Length ? s[++i] : s[i]);
                    value = sb.ToString();
                    i++;
                }
                else
                {
                    int e = s.IndexOf(',', i);
                    e = e < 0 ? s.Length : e;
                    value = s.Substring(i, e - i).Trim();
                    i = e;
                }
                p.Keys.Add(new KeyValuePair<string, string>(key, value));
                if (i >= s.Length)
                    return p;
                if (s[i] != ',')
                    throw new ManagementException(ManagementStatus.InvalidObjectPath);
            }
        }

        /// <summary>The relative path in one spelling (keys in name order, every value quoted), for comparisons.</summary>
        internal string Rel()
        {
            return ClassName + (singleton ? "=@" : Keys.Count == 0 ? "" : "." + string.Join(",",
                Keys.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).Select(k => k.Key + "=" + Quote(k.Value))));
        }
    }

    /// <summary>A WMI object path.</summary>
    public class ManagementPath
    {
        /// <summary>
        /// The constructor only stores the string. It neither parses nor checks the path, whereas
        /// the System.Management constructor parses it and throws on a malformed path. This stub
        /// also exposes none of the parsed parts, such as ClassName, Server or RelativePath.
        /// </summary>
        public ManagementPath(string path)
        {
            Path = path;
        }

        public string Path { get; set; }

        public override string ToString()
        {
            return Path ?? "";
        }
    }

    /// <summary>Parses and runs one WQL query on a namespace.</summary>
    internal sealed class Wql
    {
        sealed class Tok
        {
            internal char Kind; // i identifier, s string, n number, o operator, p {object path}
            internal string Text;
        }

        readonly List<Tok> toks = new List<Tok>();
        int pos;

        Wql(string s)
        {
            for (int i = 0; i < s.Length;)
            {
                char c = s[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '\'' || c == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    for (i++; i < s.Length && s[i] != c; i++)
                        sb.Append(s[i] == '\\' && i + 1 < s.Length ? s[++i] : s[i]);
                    if (i++ >= s.Length)
                        throw Bad();
                    Add('s', sb.ToString());
                }
                else if (c == '{')
                {
                    bool quoted = false;
                    for (i++; i < s.Length && (quoted || s[i] != '}'); i++)
                    {
                        if (s[i] == '\\')
                            i++;
                        else if (s[i] == '"')
                            quoted = !quoted;
                    }
                    if (i >= s.Length)
                        throw Bad();
                    Add('p', s.Substring(start + 1, i++ - start - 1).Trim());
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_'))
                        i++;
                    Add('i', s.Substring(start, i - start));
                }
                else if (char.IsDigit(c) || c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1]))
                {
                    for (i++; i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'); i++) { }
                    Add('n', s.Substring(start, i - start));
                }
                else
                {
                    i += i + 1 < s.Length && s.Substring(i, 2) == "!=" ? 2 : 1;
                    Add('o', s.Substring(start, i - start));
                }
            }
        }

        void Add(char kind, string text)
        {
            toks.Add(new Tok { Kind = kind, Text = text });
        }

        static ManagementException Bad()
        {
            return new ManagementException(ManagementStatus.InvalidQuery);
        }

        bool End
        {
            get { return pos >= toks.Count; }
        }

        Tok Next()
        {
            if (End)
                throw Bad();
            return toks[pos++];
        }

        bool Is(char kind, string text)
        {
            if (End || toks[pos].Kind != kind || !Cim.Same(toks[pos].Text, text))
                return false;
            pos++;
            return true;
        }

        string Ident()
        {
            Tok t = Next();
            if (t.Kind != 'i')
                throw Bad();
            return t.Text;
        }

        /// <summary>Runs the query on the namespace; the results are objects of the namespace's host.</summary>
        internal static List<ManagementBaseObject> Run(Ns ns, string query)
        {
            Wql q = new Wql(query ?? "");
            if (q.Is('i', "SELECT"))
                return q.Select(ns);
            bool refs = q.Is('i', "REFERENCES");
            if (!refs && !q.Is('i', "ASSOCIATORS") || !q.Is('i', "OF"))
                throw Bad();
            Tok path = q.Next();
            if (path.Kind != 'p')
                throw Bad();
            Dictionary<string, string> w = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (q.Is('i', "WHERE"))
                while (!q.End)
                {
                    string k = q.Ident();
                    // Keywords given without a value, such as ClassDefsOnly or KeysOnly, are
                    // stored as "true" and then ignored, as are RequiredQualifier and
                    // RequiredAssocQualifier. WMI honours them; for instance, ClassDefsOnly makes
                    // it return class definitions instead of instances.
                    w[k] = q.Is('o', "=") ? q.Next().Text : "true";
                }
            Func<string, string> get = k => w.ContainsKey(k) ? w[k] : null;
            return Related(ns, path.Text, get(refs ? "ResultClass" : "AssocClass"), refs ? null : get("ResultClass"), get("Role"), get("ResultRole"), refs);
        }

        /// <summary>
        /// ASSOCIATORS OF (or, with <paramref name="references"/>, REFERENCES OF) the instance at <paramref name="source"/>:
        /// associations of class <paramref name="assocClass"/> with a reference property (named <paramref name="role"/>)
        /// that names the source; their other ends (named <paramref name="resultRole"/>, of class <paramref name="resultClass"/>).
        /// </summary>
        internal static List<ManagementBaseObject> Related(Ns ns, string source, string assocClass, string resultClass, string role, string resultRole, bool references)
        {
            XElement src = ns.Find(ObjectPath.Parse(source));
            if (src == null)
                throw new ManagementException(ManagementStatus.NotFound);
            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            HashSet<XElement> seen = new HashSet<XElement>();
            foreach (XElement a in ns.All.ToList())
            {
                if (assocClass != null && !Cim.Same(Ns.ClassOf(a), assocClass))
                    continue;
                List<XElement> ends = a.Elements("property").Where(Ns.IsReference).ToList();
                List<XElement> mine = ends.Where(p => (role == null || Cim.Same(Ns.NameOf(p), role))
                    && Ns.Matches(src, ObjectPath.Parse((string)p.Attribute("value")))).ToList();
                if (mine.Count == 0)
                    continue;
                if (references)
                {
                    if (seen.Add(a))
                        result.Add(ns.Read(a));
                    continue;
                }
                foreach (XElement p in ends.Except(mine).Where(p => resultRole == null || Cim.Same(Ns.NameOf(p), resultRole)))
                {
                    XElement end = ns.Find(ObjectPath.Parse((string)p.Attribute("value")));
                    if (end != null && (resultClass == null || Cim.Same(Ns.ClassOf(end), resultClass)) && seen.Add(end))
                        result.Add(ns.Read(end));
                }
            }
            return result;
        }

        List<ManagementBaseObject> Select(Ns ns)
        {
            List<string> names = null;
            if (!Is('o', "*"))
            {
                names = new List<string>();
                do
                    names.Add(Ident());
                while (Is('o', ","));
            }
            if (!Is('i', "FROM"))
                throw Bad();
            string cls = Ident();
            Func<ManagementBaseObject, bool> where = Is('i', "WHERE") ? Or() : o => true;
            if (!End)
                throw Bad();
            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            foreach (XElement e in ns.All.Where(e => Cim.Same(Ns.ClassOf(e), cls)))
            {
                ManagementObject o = ns.Read(e);
                if (!where(o))
                    continue;
                if (names != null)
                {
                    o.FixedRelPath = o.RelPath;
                    List<PropertyData> all = o.Props.ToList();
                    o.Props.Clear();
                    foreach (string n in names.Where(n => !n.StartsWith("__")))
                        o.Props.Add(all.FirstOrDefault(p => Cim.Same(p.Name, n)) ?? new PropertyData(n, CimType.String, false, null, false));
                }
                result.Add(o);
            }
            return result;
        }

        Func<ManagementBaseObject, bool> Or()
        {
            Func<ManagementBaseObject, bool> l = And();
            while (Is('i', "OR"))
            {
                Func<ManagementBaseObject, bool> a = l, b = And();
                l = o => a(o) || b(o);
            }
            return l;
        }

        Func<ManagementBaseObject, bool> And()
        {
            Func<ManagementBaseObject, bool> l = Term();
            while (Is('i', "AND"))
            {
                Func<ManagementBaseObject, bool> a = l, b = Term();
                l = o => a(o) && b(o);
            }
            return l;
        }

        Func<ManagementBaseObject, bool> Term()
        {
            if (Is('o', "("))
            {
                Func<ManagementBaseObject, bool> e = Or();
                if (!Is('o', ")"))
                    throw Bad();
                return e;
            }
            return Comparison();
        }

        Func<ManagementBaseObject, bool> Comparison()
        {
            string name = Ident();
            if (Is('i', "LIKE"))
            {
                Regex like = Like(Next().Text);
                return o => Methods.Value(o, name) is string && like.IsMatch((string)Methods.Value(o, name));
            }
            Tok op = Next(), lit = Next();
            if (op.Kind != 'o')
                throw Bad();
            if (lit.Kind == 'i' && Cim.Same(lit.Text, "NULL"))
                return o => (Methods.Value(o, name) == null) == (op.Text == "=");
            if (lit.Kind == 'i')
                throw Bad();
            return o => Compare(Methods.Value(o, name), lit, op.Text);
        }

        static bool Compare(object v, Tok lit, string op)
        {
            if (v == null || v is Array || v is ManagementBaseObject)
                return false;
            double a, b;
            int c = lit.Kind == 'n' && double.TryParse(Cim.Format(v), NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && double.TryParse(lit.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out b)
                ? a.CompareTo(b) : string.Compare(Cim.Format(v), lit.Text, StringComparison.OrdinalIgnoreCase);
            // Only = and != are handled here. Any other operator, such as <, >, <=, >= or <>,
            // gives InvalidQuery, while WQL supports these comparisons.
            switch (op)
            {
                case "=": return c == 0;
                case "!=": return c != 0;
            }
            throw Bad();
        }

        /// <summary>A LIKE pattern (% any text, _ one character) as a case-insensitive regular expression.</summary>
        static Regex Like(string pattern)
        {
            // Square brackets are copied as literal characters, unlike WQL, where [ ] in a LIKE
            // pattern matches one character from a set or range.
            StringBuilder rx = new StringBuilder("^");
            foreach (char ch in pattern)
            {
                if (ch == '%')
                    rx.Append(".*");
                else if (ch == '_')
                    rx.Append('.');
                else
                    rx.Append(Regex.Escape(ch.ToString()));
            }
            return new Regex(rx.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
