/*
 * Gives each test a notification repository, built through a settings resolver, that talks to an
 * Elasticsearch server started in-process, along with helpers to build notifications and flatten
 * query results. The server starts once, when the static field is first initialized. Each
 * constructor call then creates a repository with its own index name, so tests never share
 * documents. Both application ids map to one settings object and so share one index.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.NotificationService.Business;
using GALREVAN.NotificationService.Business.Configs;
using GALREVAN.NotificationService.Entities;
using GALREVAN.Stubs.Elasticsearch;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.NotificationService.Tests
{
    /// <summary>
    /// Builds the repository as a host would, against the Elasticsearch stand-in, with a fresh index for each test.
    /// </summary>
    public abstract class RepositoryTestBase
    {
        /// <summary>
        /// Because this is a static initializer, every test instance shares one server, and if
        /// startup throws, the type fails to initialize for the rest of the run.
        /// </summary>
        private static readonly string ServerUrl = StartStandIn();

        protected readonly Guid ApplicationId = Guid.NewGuid();
        protected readonly Guid OtherApplicationId = Guid.NewGuid();
        protected readonly EsNotificationRepository Repository;

        protected RepositoryTestBase()
        {
            Repository = RepositoryAt(ServerUrl);
        }

        /// <summary>
        /// A repository whose server refuses every connection.
        /// </summary>
        protected EsNotificationRepository UnreachableRepository()
        {
            return RepositoryAt("http://127.0.0.1:1");
        }

        private EsNotificationRepository RepositoryAt(string url)
        {
            // The "N" format yields 32 hex digits with no hyphens, which keeps the index name
            // unique per repository.
            var settings = new ElasticSearchSettings { Url = url, IndexName = "notifications-" + Guid.NewGuid().ToString("N") };
            var resolver = new NotificationSettingResolver(new Dictionary<string, ElasticSearchSettings>
            {
                [ApplicationId.ToString()] = settings,
                [OtherApplicationId.ToString()] = settings
            });
            return new EsNotificationRepository(resolver, NullLogger<Business.NotificationService>.Instance);
        }

        /// <summary>
        /// Entities always carry ApplicationId, never OtherApplicationId, and day sets the day of a
        /// fixed month at 09:00 UTC, so it must be valid for that month or DateTime throws.
        /// </summary>
        protected NotificationEntity Notification(string ownerId, string message, int day, bool isRead = false)
        {
            return new NotificationEntity
            {
                ApplicationId = ApplicationId,
                OwnerId = ownerId,
                Message = message,
                IsRead = isRead,
                CreatedAt = new DateTime(2024, 3, day, 9, 0, 0, DateTimeKind.Utc)
            };
        }

        protected static string Messages(IEnumerable<NotificationEntity> notifications)
        {
            // For messages "a" and "b" this returns "a b", and for no notifications it returns an
            // empty string.
            return string.Join(" ", notifications.Select(x => x.Message));
        }

        private static string StartStandIn()
        {
            // Port 0 lets the OS pick a free port, so the real address is only known from Urls
            // after Start.
            var app = ElasticsearchStandIn.Build(new[] { "--urls", "http://127.0.0.1:0" });
            app.Start();
            return app.Urls.First();
        }
    }
}
