// Part of a stand-in for SQL Server, used because no SQL Server can run on this machine.
// The xml type's methods (nodes, value, exist, query) over System.Xml, and FOR XML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace SqlServerStandIn
{
    /// <summary>
    /// Imitates SQL Server's xml methods and FOR XML by loading values with System.Xml and
    /// evaluating paths as XPath 1.0, after rewriting data(), string(), sql:variable and *:name.
    /// Values made by nodes() begin with a mark character, so later calls on them evaluate from
    /// that element. Text that does not parse as one document is wrapped in a single element so
    /// that fragments still load.
    /// </summary>
    static class XmlFunctions
    {
        /// <summary>Marks a value made by nodes(): its context is the element itself, not a document holding it.</summary>
        const char NodeMark = '\uFFFE';

        public static void Check(string xml)
        {
            try { Load(xml); }
            catch (XmlException e) { throw new TsqlException(9400, 16, 1, "XML parsing: " + e.Message); }
        }

        static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument();
            string body = xml.TrimStart(NodeMark);
            if (body.Trim().Length == 0) return doc;
            try { doc.LoadXml(body); }
            catch (XmlException)
            {
                // an xml value may be a fragment with several top-level elements
                doc.LoadXml("<__fragment>" + body + "</__fragment>");
            }
            return doc;
        }

        static XPathNavigator Context(string xml)
        {
            var doc = Load(xml);
            var nav = doc.CreateNavigator();
            if (xml.Length > 0 && xml[0] == NodeMark) nav.MoveToFirstChild();
            else if (doc.DocumentElement?.Name == "__fragment") nav.MoveToFirstChild();
            return nav;
        }

        /// <summary>SQL Server's XQuery paths are mostly XPath; drop what XPath 1.0 does not know.</summary>
        static string Path(string p)
        {
            p = p.Trim();
            if (p.StartsWith("data(") && p.EndsWith(")")) p = p.Substring(5, p.Length - 6);
            if (p.StartsWith("string(") && p.EndsWith(")")) p = p.Substring(7, p.Length - 8);
            // sql:variable("@v") is the variable's value: a number, or a string literal
            p = System.Text.RegularExpressions.Regex.Replace(p, @"sql:variable\(\s*[""']([@\w]+)[""']\s*\)", m =>
            {
                var v = Session.Current.GetVar(m.Groups[1].Value).Value;
                string text = Values.ToText(v ?? "", 0);
                return v is string || v == null ? (text.Contains("'") ? "\"" + text + "\"" : "'" + text + "'") : text;
            });
            // XQuery's namespace wildcard *:name is written with local-name() in XPath 1.0
            return System.Text.RegularExpressions.Regex.Replace(p, @"\*:([A-Za-z_][\w.\-]*)", "*[local-name()='$1']");
        }

        static IEnumerable<XPathNavigator> Select(string xml, string path)
        {
            var nav = Context(xml);
            object r;
            try { r = nav.Evaluate(Path(path)); }
            catch (XPathException e) { throw new TsqlException(2389, 16, 1, "XQuery: " + e.Message); }
            if (r is XPathNodeIterator it) { var list = new List<XPathNavigator>(); while (it.MoveNext()) list.Add(it.Current.Clone()); return list; }
            return null;
        }

        public static IEnumerable<string> Nodes(string xml, string path)
        {
            if (xml == null) return new string[0];
            var nodes = Select(xml, path) ?? Enumerable.Empty<XPathNavigator>();
            return nodes.Select(n => NodeMark + (n.NodeType == XPathNodeType.Element ? n.OuterXml : "<__value>" + System.Security.SecurityElement.Escape(n.Value) + "</__value>"));
        }

        public static object Value(string xml, string path, SqlType type)
        {
            if (xml == null) return null;
            var nav = Context(xml);
            object r;
            try { r = nav.Evaluate(Path(path)); }
            catch (XPathException e) { throw new TsqlException(2389, 16, 1, "XQuery: " + e.Message); }
            string text;
            if (r is XPathNodeIterator it)
            {
                // Takes the first node of the result, where SQL Server instead rejects a value()
                // path that is not a singleton with an error.
                if (!it.MoveNext()) return null;
                text = it.Current.Value;
            }
            else if (r is double d) text = double.IsNaN(d) ? null : d.ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (r is bool b) text = b ? "1" : "0";
            else text = r?.ToString();
            if (text == null) return null;
            if ((type.IsNumeric || type.IsDateTime) && text.Trim().Length == 0) return null;
            return Values.Convert(text, type);
        }

        public static bool Exist(string xml, string path)
        {
            var nav = Context(xml);
            var r = nav.Evaluate(Path(path));
            if (r is XPathNodeIterator it) return it.MoveNext();
            if (r is bool b) return b;
            return r != null;
        }

        public static string Query(string xml, string path)
        {
            var nodes = Select(xml, path);
            if (nodes == null) return "";
            return string.Concat(nodes.Select(n => n.NodeType == XPathNodeType.Element || n.NodeType == XPathNodeType.Root ? n.OuterXml : n.Value));
        }

        /// <summary>FOR XML RAW / PATH / AUTO over the rows of a result.</summary>
        public static string ForXml(ForXml x, List<ResultColumn> cols, List<object[]> rows)
        {
            var sb = new StringBuilder();
            // FOR XML AUTO also gets "row" here, unlike SQL Server, which names each row element
            // after its table or alias.
            string rowName = x.ElementName ?? (x.Mode == "PATH" ? "row" : "row");
            foreach (var r in rows)
            {
                var attrs = new StringBuilder();
                var elems = new StringBuilder();
                for (int i = 0; i < cols.Count; i++)
                {
                    if (r[i] == null) continue;
                    string name = cols[i].Name;
                    string text = cols[i].Type.Kind == TypeKind.Xml ? Values.ToText(r[i], 0) : System.Security.SecurityElement.Escape(XmlText(r[i]));
                    bool attr = x.Mode == "PATH" ? name.StartsWith("@") : !x.Elements;
                    if (attr) attrs.Append(' ').Append(name.TrimStart('@')).Append("=\"").Append(text).Append('"');
                    else if (name == "" || name == "*" || name == "text()") elems.Append(text);
                    else elems.Append('<').Append(name).Append('>').Append(text).Append("</").Append(name).Append('>');
                }
                if (rowName == "") sb.Append(elems);
                else if (elems.Length == 0) sb.Append('<').Append(rowName).Append(attrs).Append("/>");
                else sb.Append('<').Append(rowName).Append(attrs).Append('>').Append(elems).Append("</").Append(rowName).Append('>');
            }
            if (x.Root != null) return "<" + x.Root + ">" + sb + "</" + x.Root + ">";
            return sb.ToString();
        }

        static string XmlText(object v)
        {
            switch (v)
            {
                case DateTime d: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
                case bool b: return b ? "1" : "0";
                default: return Values.ToText(v, 0);
            }
        }
    }
}
