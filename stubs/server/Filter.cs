// Part of the stand-in backend (see Program.cs): the $filter of a download, as clauses
// "<field> <op> <literal>" joined by "and"; op is eq, ne, gt, ge, lt or le, a literal is a
// 'quoted string' ('' for a quote), a number, true, false or null. Anything else is refused.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace StubServer
{
    class Filter
    {
        readonly List<Tuple<string, string, JsonNode>> clauses = new List<Tuple<string, string, JsonNode>>();

        // An empty or absent filter matches every record.
        public static Filter Parse(string text)
        {
            var filter = new Filter();
            List<Tuple<string, bool>> tokens = Tokens(text ?? "");
            for (int i = 0; i < tokens.Count; i += 4)
            {
                if (i + 2 >= tokens.Count || tokens[i].Item2 || !IsOperator(tokens[i + 1].Item1))
                {
                    throw new FormatException("Unsupported $filter: " + text);
                }
                if (i + 3 < tokens.Count && !string.Equals(tokens[i + 3].Item1, "and", StringComparison.OrdinalIgnoreCase))
                {
                    throw new FormatException("Unsupported $filter: " + text);
                }
                filter.clauses.Add(Tuple.Create(tokens[i].Item1, tokens[i + 1].Item1.ToLowerInvariant(), Literal(tokens[i + 2], text)));
            }
            if (tokens.Count > 0 && tokens.Count % 4 != 3)
            {
                throw new FormatException("Unsupported $filter: " + text);
            }
            return filter;
        }

        public bool Matches(JsonObject data)
        {
            foreach (Tuple<string, string, JsonNode> clause in clauses)
            {
                int? order = Compare(data[clause.Item1], clause.Item3);
                bool match;
                switch (clause.Item2)
                {
                    case "eq": match = order == 0; break;
                    case "ne": match = order != 0; break;
                    case "gt": match = order > 0; break;
                    case "ge": match = order >= 0; break;
                    case "lt": match = order < 0; break;
                    default: match = order <= 0; break;
                }
                if (!match)
                {
                    return false;
                }
            }
            return true;
        }

        // null when the two cannot be ordered (one of them null, the other not).
        static int? Compare(JsonNode value, JsonNode literal)
        {
            if (value == null || literal == null)
            {
                return value == null && literal == null ? 0 : (int?)null;
            }
            if (Number(value, out double a) && Number(literal, out double b))
            {
                return a.CompareTo(b);
            }
            return string.CompareOrdinal(ServiceStore.ValueText(value), ServiceStore.ValueText(literal));
        }

        static bool Number(JsonNode node, out double number)
        {
            number = 0;
            if (node is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            {
                return double.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            }
            if (node is JsonValue boolean && (boolean.GetValueKind() == System.Text.Json.JsonValueKind.True || boolean.GetValueKind() == System.Text.Json.JsonValueKind.False))
            {
                number = boolean.GetValueKind() == System.Text.Json.JsonValueKind.True ? 1 : 0;
                return true;
            }
            return false;
        }

        static bool IsOperator(string token)
        {
            switch (token.ToLowerInvariant())
            {
                case "eq": case "ne": case "gt": case "ge": case "lt": case "le": return true;
                default: return false;
            }
        }

        static JsonNode Literal(Tuple<string, bool> token, string text)
        {
            if (token.Item2)
            {
                return JsonValue.Create(token.Item1);
            }
            switch (token.Item1.ToLowerInvariant())
            {
                case "null": return null;
                case "true": return JsonValue.Create(true);
                case "false": return JsonValue.Create(false);
            }
            if (double.TryParse(token.Item1, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
            {
                return JsonValue.Create(number);
            }
            throw new FormatException("Unsupported $filter: " + text);
        }

        // Words and 'quoted strings'; the flag marks a quoted string.
        static List<Tuple<string, bool>> Tokens(string text)
        {
            var tokens = new List<Tuple<string, bool>>();
            int i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    i++;
                    continue;
                }
                var builder = new StringBuilder();
                if (text[i] == '\'')
                {
                    i++;
                    while (true)
                    {
                        if (i >= text.Length)
                        {
                            throw new FormatException("Unterminated string in $filter: " + text);
                        }
                        if (text[i] == '\'' && i + 1 < text.Length && text[i + 1] == '\'')
                        {
                            builder.Append('\'');
                            i += 2;
                        }
                        else if (text[i] == '\'')
                        {
                            i++;
                            break;
                        }
                        else
                        {
                            builder.Append(text[i++]);
                        }
                    }
                    tokens.Add(Tuple.Create(builder.ToString(), true));
                }
                else
                {
                    while (i < text.Length && !char.IsWhiteSpace(text[i]))
                    {
                        builder.Append(text[i++]);
                    }
                    tokens.Add(Tuple.Create(builder.ToString(), false));
                }
            }
            return tokens;
        }
    }
}
