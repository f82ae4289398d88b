// Stand-in for the maker's Torritix.Obviria.Configuration assembly: the update service's own settings.
using System;
using System.IO;

namespace Torritix.Obviria.Configuration
{
    public sealed class ServiceSettings
    {
        public ServiceSettings(string dataFolder)
        {
            DataFolder = dataFolder;
        }

        /// <summary>
        /// Holds the catalog, the machine's inventory, the activity log and the custom notification.
        /// </summary>
        public string DataFolder { get; }

        /// <summary>
        /// The time the service spends on each item of an operation.
        /// </summary>
        public TimeSpan ItemDelay { get; set; } = TimeSpan.FromMilliseconds(20);

        public string CatalogPath => Path.Combine(DataFolder, "catalog.json");

        public string InventoryPath => Path.Combine(DataFolder, "inventory.json");

        public string ActivityLogPath => Path.Combine(DataFolder, "activity.log");

        public string CustomNotificationPath => Path.Combine(DataFolder, "CustomNotification.xml");
    }
}
