/*
 * Checks the repository through its public calls. Each fact saves its own notifications under
 * ApplicationId and reads them back through other calls. The exact counts and lists asserted hold
 * only if ApplicationId has nothing stored when a fact starts. Besides the normal path, the facts
 * cover an application the resolver does not know, where calls give null or 0. They also cover the
 * repository from UnreachableRepository, whose saves must throw InvalidOperationException rather
 * than return.
 */
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace GALREVAN.NotificationService.Tests
{
    public class NotificationRepositoryTests : RepositoryTestBase
    {
        [Fact]
        public async Task SaveGivesNewNotificationsIdsAndReplacesBySameId()
        {
            var notification = Notification("u1", "first", 1);
            await Repository.SaveAsync(ApplicationId, new[] { notification });
            // The Id is checked on the object that was passed in, so SaveAsync must set it there.
            // The second save of this same object then carries that id.
            Assert.True(Guid.TryParse(notification.Id, out _));

            notification.Message = "second";
            await Repository.SaveAsync(ApplicationId, new[] { notification });

            // A single "second" proves that the second save replaced the stored notification
            // rather than adding a copy.
            Assert.Equal("second", Messages(await Repository.ListAllAsync(ApplicationId, new NotificationQueryModel())));
            // When the store cannot be reached, a save must fail with this exception, not return
            // null or an empty sequence.
            await Assert.ThrowsAsync<InvalidOperationException>(() => UnreachableRepository().SaveAsync(ApplicationId, new[] { notification }));
        }

        [Fact]
        public async Task FindReturnsStoredNotificationOrNull()
        {
            var saved = (await Repository.SaveAsync(ApplicationId, new[] { Notification("u1", "hello", 1) })).Single();

            Assert.Equal("hello", (await Repository.FindAsync(ApplicationId, saved.Id)).Message);
            // A Guid string that was never saved must give null rather than throw.
            Assert.Null(await Repository.FindAsync(ApplicationId, Guid.NewGuid().ToString()));
        }

        [Fact]
        public async Task ListReturnsNewestFirst()
        {
            await Repository.SaveAsync(ApplicationId, new[]
            {
                Notification("u1", "b", 2), Notification("u1", "c", 3), Notification("u1", "a", 1)
            });

            // The notifications are saved out of order, and the list must come back newest first:
            // c, b, a.
            Assert.Equal("c b a", Messages(await Repository.ListAllAsync(ApplicationId, new NotificationQueryModel())));

            // Range(4, 9) adds nine more, for twelve in all. That is above the default PageSize of
            // 10, so ListAllAsync must not stop at one page.
            await Repository.SaveAsync(ApplicationId, Enumerable.Range(4, 9).Select(day => Notification("u1", "d", day)).ToArray());
            Assert.Equal(12, (await Repository.ListAllAsync(ApplicationId, new NotificationQueryModel())).Count());
        }

        [Fact]
        public async Task GetAllReturnsPageAndTotal()
        {
            await Repository.SaveAsync(ApplicationId, new[]
            {
                Notification("u1", "a", 1), Notification("u1", "b", 2), Notification("u1", "c", 3)
            });

            // Page 2 of size 2 skips c and b from the newest-first order and leaves only a.
            // TotalCount must still be 3.
            var page = await Repository.GetAllAsync(ApplicationId, new NotificationQueryModel { PageIndex = 2, PageSize = 2 });

            Assert.Equal("a", Messages(page.Items));
            Assert.Equal(3, page.TotalCount);
        }

        [Fact]
        public async Task CountsUnreadOnly()
        {
            await Repository.SaveAsync(ApplicationId, new[]
            {
                Notification("u1", "a", 1), Notification("u1", "b", 2, isRead: true), Notification("u2", "c", 3)
            });

            // u1 has two notifications but b is read, and u2's does not count, so the expected
            // count is 1.
            Assert.Equal(1, await Repository.GetUnreadNotificationCountByOwnerAsync(ApplicationId, "u1"));
            // Asking for IsRead true still counts 0. The unread condition is therefore applied on
            // top of the model's IsRead rather than being replaced by it.
            Assert.Equal(0, await Repository.GetUnreadNotificationCountAsync(
                ApplicationId,
                new NotificationQueryModel { OwnerId = "u1", IsRead = true }));
        }

        [Fact]
        public async Task DeleteManyDeletesMatchesOnly()
        {
            // u1 gets eleven notifications, one more than the default PageSize, so every match
            // must be deleted and not only one page. u2's single notification must remain.
            await Repository.SaveAsync(ApplicationId, Enumerable.Range(1, 11).Select(day => Notification("u1", "a", day)).Append(Notification("u2", "b", 12)).ToArray());

            var deleted = await Repository.DeleteManyAsync(ApplicationId, new NotificationQueryModel { OwnerId = "u1" });

            Assert.Equal(11, deleted.Count());
            Assert.Equal("b", Messages(await Repository.ListAllAsync(ApplicationId, new NotificationQueryModel())));
            // Deleting again when nothing matches must return an empty sequence, not null.
            Assert.Empty(await Repository.DeleteManyAsync(ApplicationId, new NotificationQueryModel { OwnerId = "u1" }));
        }

        [Fact]
        public async Task SavesAndFindsLastSeenByUser()
        {
            var record = new NotificationUserLastSeenEntity { UserId = Guid.NewGuid(), LastSeenAt = new DateTime(2024, 3, 1, 8, 30, 0, DateTimeKind.Utc) };
            await Repository.SaveNotificationUserLastSeenAsync(ApplicationId, new[] { record });

            // DateTime equality compares ticks and ignores Kind, so this checks the stored moment
            // to the tick but not that it comes back as UTC.
            Assert.Equal(record.LastSeenAt, (await Repository.FindLastSeenByUserAsync(ApplicationId, record.UserId)).LastSeenAt);
            Assert.Null(await Repository.FindLastSeenByUserAsync(ApplicationId, Guid.NewGuid()));
            // The last-seen save must fail the same way as a notification save when the store
            // cannot be reached.
            await Assert.ThrowsAsync<InvalidOperationException>(() => UnreachableRepository().SaveNotificationUserLastSeenAsync(ApplicationId, new[] { record }));
        }

        [Fact]
        public async Task ApplicationWithNoSettingsGetsNullAndZero()
        {
            var unknown = Guid.NewGuid();

            // For an application id the resolver does not know, reads and saves return null and
            // the count returns 0, none of them throwing.
            Assert.Null(await Repository.SaveAsync(unknown, new[] { Notification("u1", "a", 1) }));
            Assert.Null(await Repository.ListAllAsync(unknown, new NotificationQueryModel()));
            Assert.Equal(0, await Repository.GetUnreadNotificationCountByOwnerAsync(unknown, "u1"));
        }
    }
}
