using System;

namespace GALREVAN.NotificationService.Entities
{
    public class NotificationUserLastSeenEntity
    {
        /// <summary>
        /// Also the document's id.
        /// </summary>
        public Guid UserId { get; set; }

        public DateTime LastSeenAt { get; set; }
    }
}
