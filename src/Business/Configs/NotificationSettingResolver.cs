/*
 * Looks up an application id string in a dictionary given at construction and returns that
 * application's Elasticsearch settings, or null when the id is absent.
 */
using GALREVAN.Framework.ElasticSearch.Configs;
using System.Collections.Generic;

namespace GALREVAN.NotificationService.Business.Configs
{
    public class NotificationSettingResolver : INotificationSettingResolver
    {
        private readonly IDictionary<string, ElasticSearchSettings> _settingsByApplicationId;

        public NotificationSettingResolver(IDictionary<string, ElasticSearchSettings> settingsByApplicationId)
        {
            _settingsByApplicationId = settingsByApplicationId;
        }

        public ElasticSearchSettings GetSetting(string applicationId)
        {
            // Keys are compared with the dictionary's own comparer. With the default comparer, an
            // uppercase Guid string misses a key made by Guid.ToString, which is lowercase.
            return _settingsByApplicationId.TryGetValue(applicationId, out var settings) ? settings : null;
        }
    }
}
