using GALREVAN.Framework.ElasticSearch.Configs;

namespace GALREVAN.NotificationService.Business.Configs
{
    public interface INotificationSettingResolver
    {
        /// <summary>
        /// Null for an application with no settings.
        /// </summary>
        ElasticSearchSettings GetSetting(string applicationId);
    }
}
