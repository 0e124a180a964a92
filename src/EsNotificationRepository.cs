/*
 * Stores and queries notifications in Elasticsearch, with separate index settings for each
 * application. Most public methods start the same way: they resolve settings from the application
 * id, return 0 or null when none exist, then build an index name and a freshly connected client
 * for that single call. BuildQueryContainer turns a NotificationQueryModel into one AND-combined
 * query. The count, list and paged reads all use it, and DeleteManyAsync reuses ListAllAsync to
 * find what to delete. Per-user "last seen" records are kept in a sibling index named with a
 * "-last-seen" suffix and keyed by user id.
 */
using LinqKit;
using Microsoft.Extensions.Logging;
using Nest;
using Serilog;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.NotificationService.Business.Configs;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.NotificationService.Business
{
    /// <summary>
    /// It is heavily recommended to only use one index per function/service/line of business your organization owns.
    /// Multi-type available only in v8 but deprecated. Don't follow Linkedin EOP since it'd be too much overwork.
    /// </summary>
    public class EsNotificationRepository : ElasticSearchServiceBase, INotificationRepository
    {
        /// <summary>
        /// Maps the application id string to that application's Elasticsearch settings. A null
        /// result is treated as an unconfigured application by every method that calls it.
        /// </summary>
        private readonly INotificationSettingResolver _notificationSettingResolver;
        protected readonly ILogger<NotificationService> _logger;

        /// <summary>
        /// Only stores the dependencies. No client or index is created here, because each operation
        /// builds its own client from the resolved settings.
        /// </summary>
        public EsNotificationRepository(
            INotificationSettingResolver notificationServiceSettingsResolver,
            ILogger<NotificationService> logger)
        {
            _notificationSettingResolver = notificationServiceSettingsResolver;
            _logger = logger;
        }

        /// <summary>
        /// Passes a model with only OwnerId set, so the count is filtered by application, owner and
        /// unread state, and nothing else.
        /// </summary>
        public async Task<long> GetUnreadNotificationCountByOwnerAsync(Guid applicationId, string ownerId)
        {
            NotificationQueryModel model = new()
            {
                OwnerId = ownerId
            };

            return await GetUnreadNotificationCountAsync(applicationId, model);
        }

        /// <summary>
        /// Returns 0 rather than null when the application has no settings, so callers always get a
        /// number.
        /// </summary>
        public async Task<long> GetUnreadNotificationCountAsync(Guid applicationId, NotificationQueryModel model)
        {
            var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());

            if (settings == null) { return 0; }

            // An empty string stands in when BuildIndexName returns null, so the request
            // constructor still receives a non-null index name.
            var indexName = BuildIndexName(settings) ?? "";
            var esClient = await BuildClient(settings);

            var queryContainer = BuildQueryContainer(applicationId, model);

            // The && operator merges the model filters and the unread match into one bool query
            // that must all hold. If model.IsRead is true, the model adds IsRead = true next to
            // this IsRead = "false" match, and the count is 0.
            var unreadQueryContainer = queryContainer &&
                new MatchQuery()
                {
                    Field = Infer.Field<NotificationEntity>(x => x.IsRead),
                    Query = "false"
                };

            var countRequest = new CountRequest<NotificationEntity>(indexName)
            {
                Query = new BoolQuery
                {
                    Must = new QueryContainer[]
                    {
                        unreadQueryContainer
                    }
                },
            };

            // A count request returns only the number of matching documents, not the documents
            // themselves.
            var countResponse = await esClient.CountAsync(countRequest);

            return countResponse.Count;
        }

        /// <summary>
        /// Returns null for an unconfigured application. Otherwise it returns up to 10000 matching
        /// notifications, newest first.
        /// </summary>
        public virtual async Task<IEnumerable<NotificationEntity>> ListAllAsync(
            Guid applicationId,
            NotificationQueryModel queryModel)
        {
            var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());

            if (settings == null) { return null; }

            var indexName = BuildIndexName(settings) ?? "";
            var esClient = await BuildClient(settings);

            var queryContainer = BuildQueryContainer(applicationId, queryModel);

            // Size 10000 is the most hits one search may return by default (index.max_result_window);
            // without it only ten are returned.
            var searchRequest = new SearchRequest<NotificationEntity>(indexName)
            {
                Size = 10000,
                Query = new BoolQuery
                {
                    Must = new QueryContainer[]
                    {
                        queryContainer
                    }
                },
                Sort = new List<ISort>
                {
                    new FieldSort
                    {
                        // Sorting on CreatedAt descending puts the most recent notifications
                        // first.
                        Field = Infer.Field<NotificationEntity>(x => x.CreatedAt),
                        Order = SortOrder.Descending
                    }
                },
            };

            var searchResponse = await esClient.SearchAsync<NotificationEntity>(
                searchRequest);

            // Documents holds the stored source of each hit, in the sorted order.
            return searchResponse.Documents;
        }

        /// <summary>
        /// Uses the same filters and sort as ListAllAsync but sets no Size. The request and the
        /// model are both handed to GetPagedAsync, and paging is applied there rather than here.
        /// </summary>
        public virtual async Task<Pagination<NotificationEntity>> GetAllAsync(
            Guid applicationId,
            NotificationQueryModel model)
        {
            var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());

            if (settings == null) { return null; }

            var indexName = BuildIndexName(settings) ?? "";
            var esClient = await BuildClient(settings);

            var queryContainer = BuildQueryContainer(applicationId, model);

            var searchRequest = new SearchRequest<NotificationEntity>(indexName)
            {
                Query = new BoolQuery
                {
                    Must = new QueryContainer[]
                    {
                        queryContainer
                    }
                },
                Sort = new List<ISort>
                {
                    new FieldSort
                    {
                        Field = Infer.Field<NotificationEntity>(x => x.CreatedAt),
                        Order = SortOrder.Descending
                    }
                },
            };

            return await esClient.GetPagedAsync<NotificationEntity>(
                searchRequest,
                model);
        }

        /// <summary>
        /// Reads one document by id with the Get API instead of a search, so none of
        /// BuildQueryContainer's filters apply to this lookup.
        /// </summary>
        public virtual async Task<NotificationEntity> FindAsync(Guid applicationId, string notificationId)
        {
            var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());

            if (settings == null) { return null; }

            var indexName = BuildIndexName(settings) ?? "";
            var esClient = await BuildClient(settings);

            var response = await esClient.GetAsync<NotificationEntity>(new GetRequest<NotificationEntity>(
                indexName,
                notificationId));

            return response.Source;
        }

        /// <summary>
        /// Indexes every given notification in one bulk request. It returns null for an
        /// unconfigured application, throws if the bulk call fails, and otherwise returns the
        /// input.
        /// </summary>
        public virtual async Task<IEnumerable<NotificationEntity>> SaveAsync(
            Guid applicationId,
            IEnumerable<NotificationEntity> notifications)
        {
            var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());

            if (settings == null) { return null; }

            var indexName = BuildIndexName(settings) ?? "";
            var esClient = await BuildClient(settings);

            // Refresh=True makes the written documents searchable as soon as the bulk call
            // returns, so a count or list made right after a save already sees them.
            var request = new BulkRequest() { Refresh = Elasticsearch.Net.Refresh.True };

            request.Operations = new BulkOperationsCollection<IBulkOperation>();

            foreach (var notification in notifications)
            {
                // If new, create id. If id already present in ES, it will automatically perform conditional update instead of insert
                if (string.IsNullOrEmpty(notification.Id))
                {
                    // This writes the new id onto the caller's own entity, so the returned items
                    // carry the ids they were stored under.
                    notification.Id = Guid.NewGuid().ToString();
                }

                // An index operation stores the whole entity under the given id. Example: an
                // entity with Id null gets a new GUID and is inserted, while an entity with Id
                // "abc" replaces document "abc".
                request.Operations.Add(new BulkIndexOperation<NotificationEntity>(notification)
                {
                    Id = notification.Id,
                    Index = indexName
                });
            }

            // A failed index operation throws, so entities are never returned as if saved.
            var notificationElasticResponse = await esClient.BulkAsync(request);
            if (!notificationElasticResponse.IsValid)
            {
                // The error message is the response's DebugInformation, which carries the details
                // of the failed request.
                throw new InvalidOperationException(notificationElasticResponse.DebugInformation);
            }

            return notifications;
        }

        /// <summary>
        /// Returns null for an unconfigured application. Otherwise it returns the notifications
        /// found by the search, as they were before deletion.
        /// </summary>
        public virtual async Task<IEnumerable<NotificationEntity>> DeleteManyAsync(
            Guid applicationId,
            NotificationQueryModel queryModel)
        {
            var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());

            if (settings == null) { return null; }

            var esClient = await BuildClient(settings);

            // Deleting is two steps: search with the same filters, then delete by id. ListAllAsync's
            // search size limits how many matches are deleted.
            var notifications = await ListAllAsync(
                applicationId,
                queryModel);

            // Only the ids of the matched documents are needed for deletion.
            var notificationIdsToDelete = notifications.Select(x => x.Id);

            // Each placeholder entity carries only an Id, which is the only value the delete
            // operations are built from here.
            var dummyIds = notificationIdsToDelete.Select(x => new NotificationEntity { Id = x });

            // No index name is passed here; the target index comes from the client's own defaults.
            // NEST refuses an empty list, so nothing is sent when nothing matches.
            if (dummyIds.Any())
            {
                var deleteResponse = await esClient.DeleteManyAsync(dummyIds);
                if (!deleteResponse.IsValid)
                {
                    throw new InvalidOperationException(deleteResponse.DebugInformation);
                }
            }

            return notifications;
        }

        /// <summary>
        /// Builds the filter shared by the count, list, paged and delete paths. Each optional field
        /// of the model that is set adds one more mandatory clause, and fields left unset add
        /// nothing.
        /// </summary>
        protected virtual QueryContainer BuildQueryContainer(
            Guid applicationId,
            NotificationQueryModel model)
        {
            // NEST treats a null operand of && as absent, so the first clause combined with this
            // null becomes the container itself.
            QueryContainer queryContainer = null;

            // Query container is appended with && since conditions are mandatory
            queryContainer = queryContainer &&
                new MatchQuery()
                {
                    // The application id clause is added unconditionally. Every query built here
                    // is therefore scoped to one application, and the method never returns null.
                    Field = Infer.Field<NotificationEntity>(x => x.ApplicationId),
                    Query = applicationId.ToString()
                };

            #region Base model

            // Null, empty or whitespace-only values add no owner filter.
            if (!string.IsNullOrWhiteSpace(model.OwnerId))
            {
                queryContainer = queryContainer &&
                    new MatchQuery()
                    {
                        // Indexname.Suffix for text type to match entirety of the string
                        Field = Infer.Field<NotificationEntity>(x => x.OwnerId.Suffix("keyword")),
                        Query = model.OwnerId
                    };
            }

            if (!string.IsNullOrWhiteSpace(model.SenderId))
            {
                queryContainer = queryContainer &&
                    new MatchQuery()
                    {
                        // Indexname.Suffix for text type to match entirety of the string
                        Field = Infer.Field<NotificationEntity>(x => x.CreatedByUserId.Suffix("keyword")),
                        Query = model.SenderId
                    };
            }

            // MinimumShouldMatch at 100% requires every term the id text is split into to match,
            // instead of any single one.
            if (model.Id != null)
            {
                queryContainer = queryContainer &&
                    new MatchQuery()
                    {
                        Field = Infer.Field<NotificationEntity>(x => x.Id),
                        Query = model.Id.Value.ToString(),
                        MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
                    };
            }

            // The ids are joined with spaces into one match query, which uses OR by default.
            // Example: ListId ["a","b"] becomes "a b" and matches a document with Id a or Id b.
            if (model.ListId != null && model.ListId.Any())
            {
                queryContainer = queryContainer &&
                    new MatchQuery()
                    {
                        Field = Infer.Field<NotificationEntity>(x => x.Id),
                        Query = string.Join(" ", model.ListId)
                    };
            }

            // State values not greater than NotificationState.All add no filter. Any higher value
            // is matched exactly with a term query.
            if (model.State != null && model.State.Value > NotificationState.All)
            {
                queryContainer = queryContainer &&
                    new TermQuery()
                    {
                        Field = Infer.Field<NotificationEntity>(x => x.State),
                        Value = model.State
                    };
            }

            if (!string.IsNullOrWhiteSpace(model.ObjectId))
            {
                queryContainer = queryContainer &&
                    new MatchQuery()
                    {
                        Field = Infer.Field<NotificationEntity>(x => x.ObjectId.Suffix("keyword")),
                        Query = model.ObjectId
                    };
            }

            // IsRead is filtered with an exact term only when the model gives true or false. Null
            // leaves both read and unread notifications in the results.
            if (model.IsRead != null)
            {
                queryContainer = queryContainer &&
                    new TermQuery()
                    {
                        Field = Infer.Field<NotificationEntity>(x => x.IsRead),
                        Value = model.IsRead
                    };
            }

            // IsSentToDevices follows the same rule: only a non-null value adds an exact term
            // filter.
            if (model.IsSentToDevices != null)
            {
                queryContainer = queryContainer &&
                    new TermQuery()
                    {
                        Field = Infer.Field<NotificationEntity>(x => x.IsSentToDevices),
                        Value = model.IsSentToDevices
                    };
            }

            // Both dates must be set and DateFrom must be strictly earlier than DateTo. Equal
            // values add no filter. Two values on the same day at different times both format to
            // that day, and the range then covers that single day, inclusive at both ends.
            if (model.DateFrom != null && model.DateTo != null && model.DateFrom < model.DateTo)
            {
                var dateFormat = "yyyy-MM-dd";
                queryContainer = queryContainer &&
                    new DateRangeQuery()
                    {
                        Name = "createat_query",
                        Field = Infer.Field<NotificationEntity>(x => x.CreatedAt),
                        GreaterThanOrEqualTo = model.DateFrom.Value.ToString(dateFormat),
                        LessThanOrEqualTo = model.DateTo.Value.ToString(dateFormat),
                        Format = dateFormat
                    };
            }

            // Modules are joined with spaces into one OR match query, so a notification in any of
            // the listed modules matches.
            if (model.Modules != null && model.Modules.Any())
            {
                queryContainer = queryContainer &&
                    new MatchQuery()
                    {
                        Field = Infer.Field<NotificationEntity>(x => x.Module),
                        Query = string.Join(" ", model.Modules),
                    };
            }

            if (model.Metadata != null && model.Metadata.Any())
            {
                // Each metadata entry adds its own mandatory clause on the field Metadata.<key>.
                // Example: {Type: "x", Source: "y"} requires Metadata.Type to match "x" and
                // Metadata.Source to match "y".
                foreach (var data in model.Metadata)
                {
                    // We could have used .Any extension here, but since we don't support splitting keyword / value search
                    // we harcoded the filter
                    queryContainer = queryContainer &&
                        new MatchQuery()
                        {
                            Field = Infer.Field<NotificationEntity>(x => x.Metadata.Suffix(data.Key)),
                            Query = data.Value,
                        };
                }
            }

            #endregion Base model

            #region Pagination model

            if (model.ListTextSearch != null && model.ListTextSearch.Any())
            {
                // Each search text is ANDed separately. Every text must match at least one of the
                // listed fields, although different texts may match different fields.
                model.ListTextSearch.ForEach(txt =>
                {
                    queryContainer = queryContainer &&
                        new MultiMatchQuery()
                        {
                            Fields = Infer.Field<NotificationEntity>(x => x.Title)
                                .And<NotificationEntity>(x => x.Message)
                                .And<NotificationEntity>(x => x.SearchKeywords)
                                .And(Infer.Field<NotificationEntity>(x => x.Metadata.Suffix("LicenseNo")))
                                .And(Infer.Field<NotificationEntity>(x => x.Metadata.Suffix("Construction")))
                                .And(Infer.Field<NotificationEntity>(x => x.Metadata.Suffix("ConstructionName"))),
                            Query = txt
                        };
                });
            }

            // The full-text value is one multi-match over the same fields as the list search,
            // added as a single mandatory clause.
            if (!string.IsNullOrWhiteSpace(model.FullTextSearch))
            {
                queryContainer = queryContainer &&
                    new MultiMatchQuery()
                    {
                        Fields = Infer.Field<NotificationEntity>(x => x.Title)
                            .And<NotificationEntity>(x => x.Message)
                            .And<NotificationEntity>(x => x.SearchKeywords)
                            .And(Infer.Field<NotificationEntity>(x => x.Metadata.Suffix("LicenseNo")))
                            .And(Infer.Field<NotificationEntity>(x => x.Metadata.Suffix("Construction")))
                            .And(Infer.Field<NotificationEntity>(x => x.Metadata.Suffix("ConstructionName"))),
                        Query = model.FullTextSearch
                    };
            }

            #endregion Pagination model

            return queryContainer;
        }

        /// <summary>
        /// Every call creates a new client from the settings and awaits a connection attempt before
        /// the client is returned for use.
        /// </summary>
        protected override async Task<ElasticClient> BuildClient(ElasticSearchSettings settings)
        {
            var esClient = ElasticUtils.BuildClient(settings);

            await ElasticUtils.TryConnectToES(esClient);

            return esClient;
        }

        /// <summary>
        /// Stores each user's last-seen record in the "-last-seen" sibling of the notification
        /// index. It returns null for an unconfigured application, throws on failure, and otherwise
        /// returns the input.
        /// </summary>
        public virtual async Task<IEnumerable<NotificationUserLastSeenEntity>> SaveNotificationUserLastSeenAsync(
            Guid applicationId,
            IEnumerable<NotificationUserLastSeenEntity> notificationUserLastSeens)
        {
            var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null) { return null; }

            // Unlike the notification methods, no empty-string fallback is applied here, and the
            // suffix is simply appended to the built name.
            var indexName = BuildIndexName(settings) + "-last-seen";
            var esClient = await BuildClient(settings);

            // Refresh=True makes the records readable by later searches as soon as the call
            // returns.
            var request = new BulkRequest() { Refresh = Elasticsearch.Net.Refresh.True };
            request.Operations = new BulkOperationsCollection<IBulkOperation>();

            foreach (var lastSeen in notificationUserLastSeens)
            {
                // Using UserId as the document id keeps at most one record per user, and saving
                // again replaces that user's earlier record.
                request.Operations.Add(new BulkIndexOperation<NotificationUserLastSeenEntity>(lastSeen)
                {
                    Id = lastSeen.UserId,
                    Index = indexName
                });
            }

            var response = await esClient.BulkAsync(request);
            // Failures are logged and thrown, so the input is never returned as if it had been saved.
            if (!response.IsValid)
            {
                // The failure is written through Serilog's static Log before the exception is
                // thrown.
                Log.Error(response.ToString());
                throw new InvalidOperationException(response.DebugInformation);
            }

            return notificationUserLastSeens;
        }

        /// <summary>
        /// Looks up the user's record by id in the "-last-seen" index, where the user id serves as
        /// the document id.
        /// </summary>
        public virtual async Task<NotificationUserLastSeenEntity> FindLastSeenByUserAsync(
            Guid applicationId,
            Guid userId)
        {
            var settings = _notificationSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null) { return null; }

            var indexName = BuildIndexName(settings) + "-last-seen";
            var esClient = await BuildClient(settings);

            var response = await esClient.GetAsync<NotificationUserLastSeenEntity>(new GetRequest<NotificationUserLastSeenEntity>(
                indexName,
                userId));

            return response.Source;
        }
    }
}
