// Stand-in for the maker's Torritix.Obviria.UserSettings.Configuration assembly: the user's settings, kept
// in memory and set by the client program.
namespace Torritix.Obviria.UserSettings.Configuration
{
    public static class Settings
    {
        public static GeneralSettings General { get; } = new GeneralSettings();

        public static UpdateFilterSettings UpdateFilter { get; } = new UpdateFilterSettings();

        /// <summary>
        /// The file name of the running client program, without extension.
        /// </summary>
        public static string AppExeName { get; set; }
    }

    public sealed class GeneralSettings
    {
        public ProxySettings CustomProxySettings { get; } = new ProxySettings();
    }

    public sealed class ProxySettings
    {
        public bool UseDefaultProxy { get; set; } = true;

        public string Server { get; set; }
    }

    public sealed class UpdateFilterSettings
    {
        public RecommendedLevelSettings RecommendedLevel { get; } = new RecommendedLevelSettings();

        public UpdateTypeSettings UpdateType { get; } = new UpdateTypeSettings();

        public DeviceCategorySettings DeviceCategory { get; } = new DeviceCategorySettings();
    }

    public sealed class RecommendedLevelSettings
    {
        public bool IsCriticalUpdatesSelected { get; set; }
        public bool IsOptionalUpdatesSelected { get; set; }
        public bool IsRecommendedUpdatesSelected { get; set; }
        public bool IsSecurityUpdatesSelected { get; set; }
    }

    public sealed class UpdateTypeSettings
    {
        public bool IsApplicationSelected { get; set; }
        public bool IsBiosSelected { get; set; }
        public bool IsDriverSelected { get; set; }
        public bool IsFirmwareSelected { get; set; }
        public bool IsUpdateTypeOtherSelected { get; set; }
        public bool IsUtilitySelected { get; set; }
    }

    public sealed class DeviceCategorySettings
    {
        public bool IsAudioSelected { get; set; }
        public bool IsChipsetSelected { get; set; }
        public bool IsDeviceCategoryOtherSelected { get; set; }
        public bool IsInputSelected { get; set; }
        public bool IsNetworkSelected { get; set; }
        public bool IsStorageSelected { get; set; }
        public bool IsVideoSelected { get; set; }
    }
}
