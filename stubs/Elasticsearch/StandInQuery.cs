// Part of the Elasticsearch stand-in: evaluates the query parts that the notification repository builds,
// with Elasticsearch's meaning for documents indexed with dynamic mapping.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace GALREVAN.Stubs.Elasticsearch
{
    public static class StandInQuery
    {
        private const string KeywordSuffix = ".keyword";

        public static bool Matches(JsonNode query, JsonNode document)
        {
            if (query == null)
            {
                return true;
            }

            var (kind, body) = query.AsObject().First();
            switch (kind)
            {
                case "bool":
                    // Only must is read here: filter, should and must_not are ignored, and a bool
                    // without must throws. Elasticsearch handles all four.
                    return body["must"].AsArray().All(clause => Matches(clause, document));
                case "match":
                {
                    var (field, match) = body.AsObject().First();
                    return MatchText(
                        field,
                        document,
                        match["query"].ToString(),
                        (string)match["minimum_should_match"]);
                }
                case "multi_match":
                    return body["fields"].AsArray()
                        .Any(field => MatchText(field.ToString(), document, body["query"].ToString(), null));
                case "term":
                {
                    var (field, term) = body.AsObject().First();
                    // The whole value is compared here. Elasticsearch does the same on keyword,
                    // boolean and number fields, but on a text field it compares the term with the
                    // analysed, lowercased tokens.
                    return Value(document, field)?.ToString() == term["value"].ToString();
                }
                case "range":
                {
                    var (field, range) = body.AsObject().First();
                    if (!TryDate(Value(document, field), out var date))
                    {
                        return false;
                    }

                    // The bounds are whole days: lte is rounded up to the end of its day.
                    var format = (string)range["format"];
                    return (range["gte"] == null || date >= Day(range["gte"], format))
                        && (range["lte"] == null || date < Day(range["lte"], format).AddDays(1));
                }
                default:
                    throw new NotSupportedException("The stand-in does not serve the query " + kind);
            }
        }

        public static int Compare(JsonNode a, JsonNode b, JsonArray sorts)
        {
            foreach (var sort in sorts)
            {
                var (field, order) = sort.AsObject().First();
                // A missing value sorts first in ascending order and last in descending order
                // here. Elasticsearch puts missing values last in both orders by default.
                var result = Comparer<object>.Default.Compare(SortKey(Value(a, field)), SortKey(Value(b, field)));
                if (result != 0)
                {
                    return (string)order["order"] == "desc" ? -result : result;
                }
            }

            return 0;
        }

        private static bool MatchText(string field, JsonNode document, string text, string minimumShouldMatch)
        {
            var value = Value(document, field);
            if (value == null)
            {
                return false;
            }

            // A boolean, a number or a keyword subfield matches the whole text.
            if (value.GetValueKind() != JsonValueKind.String || field.EndsWith(KeywordSuffix))
            {
                return value.ToString() == text;
            }

            var queryTokens = Tokens(text);
            var required = 1;
            if (minimumShouldMatch != null)
            {
                // Only a percentage is understood here, so a plain count such as 2 is read as 2
                // percent. Elasticsearch reads it as two terms.
                var percent = int.Parse(minimumShouldMatch.TrimEnd('%'));
                required = Math.Max(1, queryTokens.Count * percent / 100);
            }

            return queryTokens.Intersect(Tokens(value.ToString())).Count() >= required;
        }

        private static List<string> Tokens(string text)
        {
            return Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}_]+").Where(token => token != "").Distinct().ToList();
        }

        /// <summary>
        /// A dotted field walks into objects; a ".keyword" subfield reads the string itself.
        /// </summary>
        private static JsonNode Value(JsonNode document, string field)
        {
            if (field.EndsWith(KeywordSuffix))
            {
                field = field.Substring(0, field.Length - KeywordSuffix.Length);
            }

            return field.Split('.').Aggregate(document, (node, name) => (node as JsonObject)?[name]);
        }

        private static bool TryDate(JsonNode value, out DateTime date)
        {
            date = default;
            return value?.GetValueKind() == JsonValueKind.String
                && DateTime.TryParse(
                    value.ToString(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out date);
        }

        private static DateTime Day(JsonNode bound, string format)
        {
            return DateTime.ParseExact(
                bound.ToString(),
                format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        private static object SortKey(JsonNode value)
        {
            return TryDate(value, out var date) ? date : value?.ToString();
        }
    }
}
