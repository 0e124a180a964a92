/*
 * Calls each repository method in turn against the Elasticsearch server named by the first
 * argument, using the index "notifications" and a new application id. It saves three
 * notifications, then counts, lists, pages and finds them, writes and reads one last-seen record,
 * and deletes alice's notifications before listing the rest. Each result is printed. Every call
 * passes the same applicationId because the resolver holds settings under that id alone.
 */
using Microsoft.Extensions.Logging.Abstractions;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.NotificationService.Business;
using GALREVAN.NotificationService.Business.Configs;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.NotificationService.Example
{
    /// <summary>
    /// Runs each job of the repository once against the Elasticsearch server whose URL is the argument.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var applicationId = Guid.NewGuid();
            // The dictionary is keyed by the id's string form. With no argument, args[0] throws
            // IndexOutOfRangeException before any request is sent.
            var resolver = new NotificationSettingResolver(new Dictionary<string, ElasticSearchSettings>
            {
                [applicationId.ToString()] = new ElasticSearchSettings { Url = args[0], IndexName = "notifications" }
            });
            // NullLogger drops everything the repository logs, so only the printed results and any
            // exceptions show what happened.
            var repository = new EsNotificationRepository(resolver, NullLogger<Business.NotificationService>.Instance);

            // ToList keeps the saved notifications so that saved[0].Id can be looked up further
            // down.
            var saved = (await repository.SaveAsync(applicationId, new[]
            {
                Notification(applicationId, "alice", "Welcome", 1, isRead: true),
                Notification(applicationId, "alice", "Invoice due", 2, isRead: false),
                Notification(applicationId, "bob", "New message", 3, isRead: false)
            })).ToList();
            Print("Saved", saved);

            // Of alice's two notifications only "Invoice due" is unread, so this prints 1 for a
            // fresh application.
            Console.WriteLine($"Unread for alice: {await repository.GetUnreadNotificationCountByOwnerAsync(applicationId, "alice")}");
            Print("Listed, newest first", await repository.ListAllAsync(applicationId, new NotificationQueryModel()));

            // PageIndex keeps its default of 1, so this gives the first two of the three
            // notifications, while TotalCount still reports 3.
            var page = await repository.GetAllAsync(applicationId, new NotificationQueryModel { PageSize = 2 });
            Print($"First page of {page.TotalCount}", page.Items);

            var found = await repository.FindAsync(applicationId, saved[0].Id);
            Console.WriteLine($"Found {saved[0].Id}: {found.Title}");

            var userId = Guid.NewGuid();
            await repository.SaveNotificationUserLastSeenAsync(applicationId, new[]
            {
                new NotificationUserLastSeenEntity { UserId = userId, LastSeenAt = DateTime.UtcNow }
            });
            var lastSeen = await repository.FindLastSeenByUserAsync(applicationId, userId);
            Console.WriteLine($"Last seen by {userId}: {lastSeen.LastSeenAt:u}");

            // This prints the two of alice's notifications that were removed, and the listing
            // after it shows only bob's.
            Print("Deleted alice's", await repository.DeleteManyAsync(applicationId, new NotificationQueryModel { OwnerId = "alice" }));
            Print("Listed again", await repository.ListAllAsync(applicationId, new NotificationQueryModel()));
        }

        /// <summary>
        /// Each notification is created at 9:00 UTC on the given day of one month, so a higher day
        /// is newer. Id is left unset for SaveAsync to fill.
        /// </summary>
        private static NotificationEntity Notification(Guid applicationId, string ownerId, string title, int day, bool isRead)
        {
            return new NotificationEntity
            {
                ApplicationId = applicationId,
                OwnerId = ownerId,
                Title = title,
                IsRead = isRead,
                CreatedAt = new DateTime(2024, 3, day, 9, 0, 0, DateTimeKind.Utc)
            };
        }

        private static void Print(string heading, IEnumerable<NotificationEntity> notifications)
        {
            Console.WriteLine(heading + ":");
            foreach (var notification in notifications)
            {
                Console.WriteLine($"  {notification.Id} {notification.OwnerId} {notification.Title} read={notification.IsRead} {notification.CreatedAt:u}");
            }
        }
    }
}
