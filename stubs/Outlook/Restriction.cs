// Stand-in for Outlook's Jet restriction language as Items.Find/FindNext/Restrict read it (part of
// the stand-in Outlook, stubs/Outlook): conditions "[Property] op 'value'" (op one of < <= > >= = <>)
// and "[Property] Is [Not] Null", joined with AND / OR (any case) and grouped with parentheses.
// Dates are read in the current culture (as DateTime.ToString("g") writes them); strings compare
// without regard to case, in the current culture's order, as Outlook does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace OutlookStandIn
{
    internal static class Restriction
    {
        enum Kind { Property, Text, Operator, Word, Open, Close, End }

        struct Token
        {
            public Kind Kind;
            public string Text;
            public override string ToString() { return Kind + ":" + Text; }
        }

        /// <summary>Parses a filter into a test on item objects; throws COMException when unreadable.</summary>
        public static Func<object, bool> Parse(string filter)
        {
            if (filter == null) throw OutlookErrors.BadFilter("The condition is empty.");
            if (filter.TrimStart().StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase))
                throw OutlookErrors.BadFilter("DASL (@SQL=) filters are not supported by the stand-in Outlook: " + filter);
            var tokens = Tokenize(filter);
            int pos = 0;
            var result = ParseOr(tokens, ref pos, filter);
            if (tokens[pos].Kind != Kind.End) throw Bad(filter);
            return result;
        }

        static Exception Bad(string filter)
        {
            return OutlookErrors.BadFilter("Cannot parse condition. Error at \"" + filter + "\".");
        }

        static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '[')
                {
                    int end = s.IndexOf(']', i);
                    if (end < 0) throw Bad(s);
                    list.Add(new Token { Kind = Kind.Property, Text = s.Substring(i + 1, end - i - 1).Trim() });
                    i = end + 1;
                }
                else if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= s.Length) throw Bad(s);
                        if (s[i] == c)
                        {
                            if (i + 1 < s.Length && s[i + 1] == c) { sb.Append(c); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    list.Add(new Token { Kind = Kind.Text, Text = sb.ToString() });
                }
                else if (c == '<' || c == '>' || c == '=')
                {
                    string op = c.ToString();
                    if (i + 1 < s.Length && (s[i + 1] == '=' || (c == '<' && s[i + 1] == '>'))) op += s[i + 1];
                    list.Add(new Token { Kind = Kind.Operator, Text = op });
                    i += op.Length;
                }
                else if (c == '(') { list.Add(new Token { Kind = Kind.Open, Text = "(" }); i++; }
                else if (c == ')') { list.Add(new Token { Kind = Kind.Close, Text = ")" }); i++; }
                else
                {
                    int start = i;
                    while (i < s.Length && !char.IsWhiteSpace(s[i]) && "[]'\"<>=()".IndexOf(s[i]) < 0) i++;
                    if (i == start) throw Bad(s);
                    list.Add(new Token { Kind = Kind.Word, Text = s.Substring(start, i - start) });
                }
            }
            list.Add(new Token { Kind = Kind.End, Text = "" });
            return list;
        }

        static bool IsWord(Token t, string word)
        {
            return t.Kind == Kind.Word && string.Equals(t.Text, word, StringComparison.OrdinalIgnoreCase);
        }

        static Func<object, bool> ParseOr(List<Token> t, ref int pos, string filter)
        {
            var left = ParseAnd(t, ref pos, filter);
            while (IsWord(t[pos], "OR"))
            {
                pos++;
                var l = left;
                var r = ParseAnd(t, ref pos, filter);
                left = item => l(item) || r(item);
            }
            return left;
        }

        static Func<object, bool> ParseAnd(List<Token> t, ref int pos, string filter)
        {
            var left = ParseUnary(t, ref pos, filter);
            while (IsWord(t[pos], "AND"))
            {
                pos++;
                var l = left;
                var r = ParseUnary(t, ref pos, filter);
                left = item => l(item) && r(item);
            }
            return left;
        }

        static Func<object, bool> ParseUnary(List<Token> t, ref int pos, string filter)
        {
            if (IsWord(t[pos], "NOT"))
            {
                pos++;
                var inner = ParseUnary(t, ref pos, filter);
                return item => !inner(item);
            }
            if (t[pos].Kind == Kind.Open)
            {
                pos++;
                var inner = ParseOr(t, ref pos, filter);
                if (t[pos].Kind != Kind.Close) throw Bad(filter);
                pos++;
                return inner;
            }
            if (t[pos].Kind != Kind.Property) throw Bad(filter);
            string property = t[pos++].Text;

            if (IsWord(t[pos], "IS"))
            {
                pos++;
                bool negate = false;
                if (IsWord(t[pos], "NOT")) { negate = true; pos++; }
                if (!IsWord(t[pos], "NULL")) throw Bad(filter);
                pos++;
                return item => IsNull(Read(item, property)) != negate;
            }

            if (t[pos].Kind != Kind.Operator) throw Bad(filter);
            string op = t[pos++].Text;
            if (t[pos].Kind != Kind.Text && t[pos].Kind != Kind.Word) throw Bad(filter);
            string literal = t[pos++].Text;
            return item =>
            {
                var value = Read(item, property);
                int? cmp = Compare(value.Value, value.Type, literal, property);
                if (cmp == null) return op == "<>";
                switch (op)
                {
                    case "<": return cmp < 0;
                    case "<=": return cmp <= 0;
                    case ">": return cmp > 0;
                    case ">=": return cmp >= 0;
                    case "=": return cmp == 0;
                    case "<>": return cmp != 0;
                }
                return false;
            };
        }

        struct PropertyValue { public object Value; public Type Type; }

        static PropertyValue Read(object item, string property)
        {
            var p = item.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p == null || p.GetIndexParameters().Length > 0)
                throw OutlookErrors.BadFilter("The property \"" + property + "\" in the condition is not valid.");
            return new PropertyValue { Value = p.GetValue(item, null), Type = p.PropertyType };
        }

        static bool IsNull(PropertyValue v)
        {
            if (v.Value == null) return true;
            var s = v.Value as string;
            return s != null && s.Length == 0;
        }

        /// <summary>value compared with literal; null when the value is null (nothing matches but &lt;&gt;).</summary>
        static int? Compare(object value, Type type, string literal, string property)
        {
            if (type == typeof(string))
            {
                return string.Compare((string)value ?? "", literal, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
            }
            if (value == null) return null;
            if (type == typeof(DateTime))
            {
                DateTime when;
                if (!DateTime.TryParse(literal, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out when))
                    throw OutlookErrors.BadFilter("The value \"" + literal + "\" for [" + property + "] is not a date.");
                return ((DateTime)value).CompareTo(when);
            }
            if (type == typeof(bool))
            {
                bool b;
                var l = literal.Trim().ToLowerInvariant();
                if (l == "1" || l == "-1" || l == "yes" || l == "true") b = true;
                else if (l == "0" || l == "no" || l == "false") b = false;
                else throw OutlookErrors.BadFilter("The value \"" + literal + "\" for [" + property + "] is not a truth value.");
                return ((bool)value).CompareTo(b);
            }
            if (type.IsEnum)
            {
                long n;
                if (!long.TryParse(literal, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                {
                    try { n = Convert.ToInt64(Enum.Parse(type, literal, true)); }
                    catch (ArgumentException) { throw OutlookErrors.BadFilter("The value \"" + literal + "\" for [" + property + "] is not valid."); }
                }
                return Convert.ToInt64(value).CompareTo(n);
            }
            double d;
            if (!double.TryParse(literal, NumberStyles.Float, CultureInfo.CurrentCulture, out d))
                throw OutlookErrors.BadFilter("The value \"" + literal + "\" for [" + property + "] is not a number.");
            return Convert.ToDouble(value, CultureInfo.InvariantCulture).CompareTo(d);
        }

        /// <summary>The order Items.Sort gives: by the property's value; nulls first; strings without regard to case.</summary>
        public static Comparison<object> SortOrder(string sortProperty)
        {
            string property = sortProperty.Trim();
            if (property.StartsWith("[") && property.EndsWith("]")) property = property.Substring(1, property.Length - 2).Trim();
            return (a, b) =>
            {
                var va = Read(a, property).Value;
                var vb = Read(b, property).Value;
                if (va == null || vb == null) return va == null ? (vb == null ? 0 : -1) : 1;
                if (va is string) return string.Compare((string)va, (string)vb, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
                return ((IComparable)va).CompareTo(vb);
            };
        }
    }
}
