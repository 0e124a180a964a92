/*
 * Provides NEST helpers. One builds a client whose default index comes from the settings. One
 * pings the server and logs a failure instead of throwing. One runs a search for a single page and
 * returns that page's documents with the server's total.
 */
using Nest;
using Serilog;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.Framework.ElasticSearch
{
    public static class ElasticUtils
    {
        /// <summary>
        /// The client's default index is the settings' index, so a request that names no index goes there.
        /// </summary>
        public static ElasticClient BuildClient(ElasticSearchSettings settings)
        {
            // A null Url throws ArgumentNullException and a malformed one throws
            // UriFormatException, both before any request is sent.
            var connectionSettings = new ConnectionSettings(new Uri(settings.Url))
                .DefaultIndex(settings.IndexName);

            return new ElasticClient(connectionSettings);
        }

        /// <summary>
        /// Pings the server; a failure is logged, not thrown.
        /// </summary>
        public static async Task TryConnectToES(ElasticClient client)
        {
            var response = await client.PingAsync();
            if (!response.IsValid)
            {
                Log.Error("Elasticsearch is not reachable: {DebugInformation}", response.DebugInformation);
            }
        }

        public static async Task<Pagination<T>> GetPagedAsync<T>(
            this ElasticClient client,
            SearchRequest<T> searchRequest,
            PaginationModel model) where T : class
        {
            // Converts the 1-based page into an offset: PageIndex 3 with PageSize 10 gives From 20
            // and Size 10, which are hits 21 to 30.
            searchRequest.From = (model.PageIndex - 1) * model.PageSize;
            searchRequest.Size = model.PageSize;

            // From and Size are written into the caller's request object, so a request that is
            // reused keeps these values.
            var response = await client.SearchAsync<T>(searchRequest);

            return new Pagination<T>
            {
                Items = response.Documents.ToList(),
                TotalCount = response.Total
            };
        }
    }
}
