namespace GALREVAN.NotificationService.Entities
{
    public enum NotificationState
    {
        /// <summary>
        /// As a filter: any state.
        /// </summary>
        All = -1,
        Active = 0,
        Archived = 1
    }
}
