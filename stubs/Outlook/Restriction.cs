// Stand-in for Outlook's Jet restriction language as Items.Find/FindNext read it (part of the
// stand-in Outlook, stubs/Outlook): conditions "[Property] op 'value'" (op one of < <= >=) and
// "[Property] Is Null", joined with AND (any case), as the add-in writes them.
// Dates are read in the current culture (as DateTime.ToString("g") writes them); strings compare
// without regard to case, in the current culture's order, as Outlook does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace OutlookStandIn
{
    internal static class Restriction
    {
        enum Kind { Property, Text, Operator, Word, End }

        struct Token
        {
            public Kind Kind;
            public string Text;
        }

        /// <summary>Parses a filter into a test on item objects; throws COMException when unreadable.</summary>
        public static Func<object, bool> Parse(string filter)
        {
            var tokens = Tokenize(filter);
            int pos = 0;
            var result = ParseCondition(tokens, ref pos, filter);
            // Only AND joins conditions here, with no parentheses. Outlook's Jet restrictions also
            // accept OR, NOT and grouping in parentheses.
            while (IsWord(tokens[pos], "AND"))
            {
                pos++;
                var l = result;
                var r = ParseCondition(tokens, ref pos, filter);
                result = item => l(item) && r(item);
            }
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
                else if (c == '\'')
                {
                    int end = s.IndexOf('\'', i + 1);
                    if (end < 0) throw Bad(s);
                    list.Add(new Token { Kind = Kind.Text, Text = s.Substring(i + 1, end - i - 1) });
                    i = end + 1;
                }
                else if (c == '<' || c == '>')
                {
                    string op = c.ToString();
                    if (i + 1 < s.Length && s[i + 1] == '=') op += s[i + 1];
                    list.Add(new Token { Kind = Kind.Operator, Text = op });
                    i += op.Length;
                }
                else
                {
                    int start = i;
                    while (i < s.Length && !char.IsWhiteSpace(s[i]) && "[]'<>".IndexOf(s[i]) < 0) i++;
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

        static Func<object, bool> ParseCondition(List<Token> t, ref int pos, string filter)
        {
            if (t[pos].Kind != Kind.Property) throw Bad(filter);
            string property = t[pos++].Text;

            if (IsWord(t[pos], "IS"))
            {
                pos++;
                if (!IsWord(t[pos], "NULL")) throw Bad(filter);
                pos++;
                return item => string.IsNullOrEmpty(Read(item, property) as string);
            }

            // Equality and inequality filters fail here. "=" is read as a word and fails this
            // check, while "<>" and a lone ">" fail the checks below. Outlook accepts =, <> and >.
            if (t[pos].Kind != Kind.Operator) throw Bad(filter);
            string op = t[pos++].Text;
            if (op != "<" && op != "<=" && op != ">=") throw Bad(filter);
            if (t[pos].Kind != Kind.Text) throw Bad(filter);
            string literal = t[pos++].Text;
            return item =>
            {
                // An empty text is no value to Outlook ("Is Null" above), and no comparison matches it.
                object value = Read(item, property);
                if (value as string == "") return false;
                int cmp = Compare(value, literal, property);
                switch (op)
                {
                    case "<": return cmp < 0;
                    case "<=": return cmp <= 0;
                    default: return cmp >= 0;
                }
            };
        }

        static object Read(object item, string property)
        {
            var p = item.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p == null || p.GetIndexParameters().Length > 0)
                throw OutlookErrors.BadFilter("The property \"" + property + "\" in the condition is not valid.");
            return p.GetValue(item, null);
        }

        /// <summary>value (a string or a date) compared with literal.</summary>
        static int Compare(object value, string literal, string property)
        {
            if (value is string)
            {
                return string.Compare((string)value, literal, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
            }
            DateTime when;
            if (!DateTime.TryParse(literal, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out when))
                throw OutlookErrors.BadFilter("The value \"" + literal + "\" for [" + property + "] is not a date.");
            return ((DateTime)value).CompareTo(when);
        }

        /// <summary>The order Items.Sort gives: by the property's value; strings without regard to case.</summary>
        public static Comparison<object> SortOrder(string sortProperty)
        {
            string property = sortProperty.Trim();
            if (property.StartsWith("[") && property.EndsWith("]")) property = property.Substring(1, property.Length - 2).Trim();
            return (a, b) =>
            {
                var va = Read(a, property);
                var vb = Read(b, property);
                if (va is string) return string.Compare((string)va, (string)vb, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
                return ((IComparable)va).CompareTo(vb);
            };
        }
    }
}
