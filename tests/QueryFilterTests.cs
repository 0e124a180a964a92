/*
 * Runs one theory case per query model yielded by Filters. Each case saves three notifications
 * under ApplicationId with fixed ids and field values chosen so that every filter splits them
 * differently, and saves one more under OtherApplicationId. It then lists with the model and
 * compares the messages in message order with the expected names. The fourth notification is owned
 * by u1, so its absence from the owner case and from the others checks the scoping by application.
 */
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace GALREVAN.NotificationService.Tests
{
    /// <summary>
    /// Each filter of BuildQueryContainer, run through ListAllAsync on the same four notifications, the
    /// fourth of another application in the same index.
    /// </summary>
    public class QueryFilterTests : RepositoryTestBase
    {
        /// <summary>
        /// The ids are static because the static Filters data and the stored notifications must
        /// share them.
        /// </summary>
        private static readonly Guid Id1 = Guid.NewGuid();
        private static readonly Guid Id2 = Guid.NewGuid();
        private static readonly Guid Id3 = Guid.NewGuid();

        public static IEnumerable<object[]> Filters()
        {
            // n2's owner u10 begins with u1 yet is left out, so the owner must match as a whole.
            yield return new object[] { new NotificationQueryModel { OwnerId = "u1" }, "n1 n3" };
            // SenderId is matched against CreatedByUserId, which is s2 on n2 and n3.
            yield return new object[] { new NotificationQueryModel { SenderId = "s2" }, "n2 n3" };
            yield return new object[] { new NotificationQueryModel { Id = Id2 }, "n2" };
            // A notification matches when its id is any of the listed ids.
            yield return new object[] { new NotificationQueryModel { ListId = new List<Guid> { Id1, Id3 } }, "n1 n3" };
            yield return new object[] { new NotificationQueryModel { State = NotificationState.All }, "n1 n2 n3" };
            yield return new object[] { new NotificationQueryModel { State = NotificationState.Archived }, "n2" };
            // n3's "obj-1-b" must not match "obj-1", so ObjectId is matched exactly, not by prefix
            // or by its parts.
            yield return new object[] { new NotificationQueryModel { ObjectId = "obj-1" }, "n1" };
            yield return new object[] { new NotificationQueryModel { IsRead = false }, "n1 n3" };
            yield return new object[] { new NotificationQueryModel { IsSentToDevices = true }, "n1" };
            // The bounds act on whole days. From 23:00 on day 5 to 01:00 on day 7 still takes n1
            // at 14:00 on day 5 and n2 at 09:00 on day 7, and leaves out n3 on day 8.
            yield return new object[]
            {
                new NotificationQueryModel { DateFrom = new DateTime(2024, 3, 5, 23, 0, 0), DateTo = new DateTime(2024, 3, 7, 1, 0, 0) },
                "n1 n2"
            };
            // Both bounds are midnight of day 8, yet n1 and n2 from earlier days are expected as
            // well, so these bounds are expected to exclude nothing.
            yield return new object[]
            {
                new NotificationQueryModel { DateFrom = new DateTime(2024, 3, 8), DateTo = new DateTime(2024, 3, 8) },
                "n1 n2 n3"
            };
            // A notification matches when its module is any listed one: chat on n2, calendar on
            // n3.
            yield return new object[] { new NotificationQueryModel { Modules = new List<string> { "chat", "calendar" } }, "n2 n3" };
            // Every pair must match. n2 has Kind alert but no LicenseNo, so only n1 qualifies, and
            // its pairs are stored in a different key order.
            yield return new object[]
            {
                new NotificationQueryModel { Metadata = new Dictionary<string, string> { ["Kind"] = "alert", ["LicenseNo"] = "LIC-42" } },
                "n1"
            };
            // n3's title has "invoice" but not "overdue" and is left out, so every word must be
            // found. n1's capitalised "Invoice" still matches.
            yield return new object[] { new NotificationQueryModel { ListTextSearch = new List<string> { "invoice", "overdue" } }, "n1" };
            // LIC-42 appears only in n1's metadata, so the full-text search must reach metadata
            // values.
            yield return new object[] { new NotificationQueryModel { FullTextSearch = "LIC-42" }, "n1" };
        }

        [Theory]
        [MemberData(nameof(Filters))]
        public async Task ListsOnlyNotificationsMatchingEveryFilter(NotificationQueryModel filter, string expected)
        {
            await Repository.SaveAsync(ApplicationId, new[]
            {
                Stored(Id1, "n1", "u1", "s1", NotificationState.Active, "obj-1", false, true, new DateTime(2024, 3, 5, 14, 0, 0), "billing",
                    "Invoice overdue", new Dictionary<string, string> { ["LicenseNo"] = "LIC-42", ["Kind"] = "alert" }),
                Stored(Id2, "n2", "u10", "s2", NotificationState.Archived, "obj-2", true, false, new DateTime(2024, 3, 7, 9, 0, 0), "chat",
                    "New message", new Dictionary<string, string> { ["Kind"] = "alert" }),
                Stored(Id3, "n3", "u1", "s2", NotificationState.Active, "obj-1-b", false, false, new DateTime(2024, 3, 8, 0, 30, 0), "calendar",
                    "Meeting invoice", new Dictionary<string, string> { ["Kind"] = "info" })
            });
            // n4 has owner u1 and would match at least the OwnerId case if the application were
            // not part of the query.
            var other = Notification("u1", "n4", 6);
            other.ApplicationId = OtherApplicationId;
            await Repository.SaveAsync(OtherApplicationId, new[] { other });

            var listed = await Repository.ListAllAsync(ApplicationId, filter);

            // Ordering by message makes the comparison independent of the order ListAllAsync
            // returns.
            Assert.Equal(expected, Messages(listed.OrderBy(x => x.Message)));
        }

        private NotificationEntity Stored(
            Guid id, string message, string ownerId, string senderId, NotificationState state, string objectId, bool isRead,
            bool isSentToDevices, DateTime createdAt, string module, string title, Dictionary<string, string> metadata)
        {
            // Id is set before saving, so the three keep the fixed ids that the Id and ListId
            // cases look for.
            return new NotificationEntity
            {
                Id = id.ToString(),
                ApplicationId = ApplicationId,
                Message = message,
                OwnerId = ownerId,
                CreatedByUserId = senderId,
                State = state,
                ObjectId = objectId,
                IsRead = isRead,
                IsSentToDevices = isSentToDevices,
                CreatedAt = createdAt,
                Module = module,
                Title = title,
                Metadata = metadata
            };
        }
    }
}
