/*
 * Holds the server address and index name for one application's store.
 */
namespace GALREVAN.Framework.ElasticSearch.Configs
{
    public class ElasticSearchSettings
    {
        public string Url { get; set; }

        public string IndexName { get; set; }
    }
}
