/*
 * Adds notification filters to the inherited paging and text-search fields. In the filter tests a
 * field left null sets no condition: with State null, the archived n2 is still listed for SenderId
 * s2, and NotificationState.All matches both states.
 */
using GALREVAN.Framework.Common;
using GALREVAN.NotificationService.Entities;
using System;
using System.Collections.Generic;

namespace GALREVAN.NotificationService.Models
{
    public class NotificationQueryModel : PaginationModel
    {
        public string OwnerId { get; set; }

        public string SenderId { get; set; }

        public Guid? Id { get; set; }

        public List<Guid> ListId { get; set; }

        public NotificationState? State { get; set; }

        public string ObjectId { get; set; }

        public bool? IsRead { get; set; }

        public bool? IsSentToDevices { get; set; }

        public DateTime? DateFrom { get; set; }

        public DateTime? DateTo { get; set; }

        public List<string> Modules { get; set; }

        public Dictionary<string, string> Metadata { get; set; }
    }
}
