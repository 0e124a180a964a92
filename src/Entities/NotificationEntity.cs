/*
 * Holds one notification as it is saved and returned by the repository. Queries filter on most of
 * these fields, and the Metadata pairs are matched by key.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.NotificationService.Entities
{
    public class NotificationEntity
    {
        /// <summary>
        /// When this is left unset, the tests expect SaveAsync to set it to a new Guid string. A
        /// notification saved again with the same id replaces the stored one.
        /// </summary>
        public string Id { get; set; }

        public Guid ApplicationId { get; set; }

        public string OwnerId { get; set; }

        public string CreatedByUserId { get; set; }

        public string ObjectId { get; set; }

        public string Module { get; set; }

        public string Title { get; set; }

        public string Message { get; set; }

        public string SearchKeywords { get; set; }

        public bool IsRead { get; set; }

        public bool IsSentToDevices { get; set; }

        public NotificationState State { get; set; }

        public DateTime CreatedAt { get; set; }

        public Dictionary<string, string> Metadata { get; set; }
    }
}
