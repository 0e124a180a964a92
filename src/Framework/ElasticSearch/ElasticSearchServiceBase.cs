/*
 * Base for services that talk to Elasticsearch. A subclass supplies the client, and the index name
 * is the settings' IndexName unless overridden.
 */
using Nest;
using GALREVAN.Framework.ElasticSearch.Configs;
using System.Threading.Tasks;

namespace GALREVAN.Framework.ElasticSearch
{
    public abstract class ElasticSearchServiceBase
    {
        protected virtual string BuildIndexName(ElasticSearchSettings settings)
        {
            return settings.IndexName;
        }

        protected abstract Task<ElasticClient> BuildClient(ElasticSearchSettings settings);
    }
}
