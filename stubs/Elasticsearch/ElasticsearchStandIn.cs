// A stand-in for an Elasticsearch 7 server, not Elasticsearch itself: it keeps its indices in memory
// and serves only the requests that NEST 7.17 sends for the notification repository's calls.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GALREVAN.Stubs.Elasticsearch
{
    public static class ElasticsearchStandIn
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var indices = new Dictionary<string, Dictionary<string, JsonNode>>();

            // NEST refuses a server whose answer to GET / lacks this header; HEAD / is its ping.
            app.MapMethods("/", new[] { "GET", "HEAD" }, (HttpContext context) =>
            {
                context.Response.Headers["X-elastic-product"] = "Elasticsearch";
                // The answer here is fixed and holds only a version number and tagline.
                // Elasticsearch's root answer also names the node and cluster and gives build
                // details.
                return Json(new JsonObject
                {
                    ["version"] = new JsonObject { ["number"] = "7.17.0" },
                    ["tagline"] = "You Know, for Search"
                });
            });

            app.MapPost("/_bulk", async (HttpContext context) =>
            {
                var lines = (await new StreamReader(context.Request.Body).ReadToEndAsync())
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries);
                var items = new JsonArray();
                lock (indices)
                {
                    for (var i = 0; i < lines.Length; i++)
                    {
                        var (action, target) = JsonNode.Parse(lines[i]).AsObject().First();
                        var index = target["_index"].ToString();
                        // An action line without _id fails here, whereas Elasticsearch generates
                        // an id for an index action that has none.
                        var id = target["_id"].ToString();
                        var documents = Documents(indices, index);
                        int status;
                        string result;
                        // Any action other than index is handled as a delete here. In
                        // Elasticsearch, create and update are separate actions with their own
                        // bodies.
                        if (action == "index")
                        {
                            status = documents.ContainsKey(id) ? 200 : 201;
                            result = status == 201 ? "created" : "updated";
                            // The document can be searched at once here, whereas Elasticsearch
                            // makes new documents searchable only after a refresh.
                            documents[id] = JsonNode.Parse(lines[++i]);
                        }
                        else
                        {
                            status = documents.Remove(id) ? 200 : 404;
                            result = status == 200 ? "deleted" : "not_found";
                        }

                        items.Add(new JsonObject
                        {
                            [action] = new JsonObject
                            {
                                ["_index"] = index,
                                ["_type"] = "_doc",
                                ["_id"] = id,
                                ["status"] = status,
                                ["result"] = result
                            }
                        });
                    }
                }

                return Json(new JsonObject { ["took"] = 0, ["errors"] = false, ["items"] = items });
            });

            app.MapGet("/{index}/_doc/{id}", (string index, string id) =>
            {
                lock (indices)
                {
                    var found = Documents(indices, index).TryGetValue(id, out var source);
                    var answer = new JsonObject { ["_index"] = index, ["_id"] = id, ["found"] = found };
                    if (found)
                    {
                        answer["_source"] = source.DeepClone();
                    }

                    return Json(answer, found ? 200 : 404);
                }
            });

            app.MapPost("/{index}/_search", async (string index, HttpContext context) =>
            {
                var body = await ReadBody(context);
                lock (indices)
                {
                    var matches = Matching(indices, index, body["query"]);
                    if (body["sort"] is JsonArray sorts)
                    {
                        matches.Sort((a, b) => StandInQuery.Compare(a.Value, b.Value, sorts));
                    }

                    var hits = matches
                        .Skip((int?)body["from"] ?? 0)
                        .Take((int?)body["size"] ?? 10)
                        .Select(match => (JsonNode)new JsonObject
                        {
                            ["_index"] = index,
                            ["_id"] = match.Key,
                            ["_source"] = match.Value.DeepClone()
                        });

                    return Json(new JsonObject
                    {
                        ["took"] = 0,
                        ["timed_out"] = false,
                        ["hits"] = new JsonObject
                        {
                            ["total"] = new JsonObject { ["value"] = matches.Count, ["relation"] = "eq" },
                            ["hits"] = new JsonArray(hits.ToArray())
                        }
                    });
                }
            });

            app.MapPost("/{index}/_count", async (string index, HttpContext context) =>
            {
                var body = await ReadBody(context);
                lock (indices)
                {
                    return Json(new JsonObject { ["count"] = Matching(indices, index, body["query"]).Count });
                }
            });

            return app;
        }

        private static Dictionary<string, JsonNode> Documents(
            Dictionary<string, Dictionary<string, JsonNode>> indices,
            string index)
        {
            // Reading an index that was never written creates it empty, so searching it finds
            // nothing. Elasticsearch answers 404 index_not_found_exception instead.
            if (!indices.TryGetValue(index, out var documents))
            {
                documents = indices[index] = new Dictionary<string, JsonNode>();
            }

            return documents;
        }

        private static List<KeyValuePair<string, JsonNode>> Matching(
            Dictionary<string, Dictionary<string, JsonNode>> indices,
            string index,
            JsonNode query)
        {
            return Documents(indices, index).Where(document => StandInQuery.Matches(query, document.Value)).ToList();
        }

        private static async Task<JsonNode> ReadBody(HttpContext context)
        {
            var text = await new StreamReader(context.Request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text);
        }

        private static IResult Json(JsonNode answer, int status = 200)
        {
            return Results.Text(answer.ToJsonString(), "application/json", null, status);
        }
    }
}
