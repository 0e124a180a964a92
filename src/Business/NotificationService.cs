namespace GALREVAN.NotificationService.Business
{
    /// <summary>
    /// The category that the repository's logger is typed with.
    /// </summary>
    public class NotificationService
    {
    }
}
