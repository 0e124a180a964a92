/*
 * Declares the asynchronous operations of a notification store. Each takes first the application
 * id that selects which settings, and so which data, it works on. Reads and deletes filter with a
 * NotificationQueryModel, and last-seen records per user are kept beside the notifications.
 */
using GALREVAN.Framework.Common;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.NotificationService.Business
{
    public interface INotificationRepository
    {
        Task<long> GetUnreadNotificationCountByOwnerAsync(Guid applicationId, string ownerId);

        Task<long> GetUnreadNotificationCountAsync(Guid applicationId, NotificationQueryModel model);

        /// <summary>
        /// The tests expect every match, whatever PageSize says: twelve notifications come back
        /// with the default PageSize of 10.
        /// </summary>
        Task<IEnumerable<NotificationEntity>> ListAllAsync(Guid applicationId, NotificationQueryModel queryModel);

        Task<Pagination<NotificationEntity>> GetAllAsync(Guid applicationId, NotificationQueryModel model);

        Task<NotificationEntity> FindAsync(Guid applicationId, string notificationId);

        Task<IEnumerable<NotificationEntity>> SaveAsync(Guid applicationId, IEnumerable<NotificationEntity> notifications);

        /// <summary>
        /// The tests expect the removed notifications back, and an empty sequence when nothing
        /// matches.
        /// </summary>
        Task<IEnumerable<NotificationEntity>> DeleteManyAsync(Guid applicationId, NotificationQueryModel queryModel);

        Task<IEnumerable<NotificationUserLastSeenEntity>> SaveNotificationUserLastSeenAsync(
            Guid applicationId,
            IEnumerable<NotificationUserLastSeenEntity> notificationUserLastSeens);

        Task<NotificationUserLastSeenEntity> FindLastSeenByUserAsync(Guid applicationId, Guid userId);
    }
}
