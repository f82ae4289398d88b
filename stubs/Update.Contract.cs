// Stand-in for the contract of the maker's update service (Torritix.Obviria.Update): the calls the client
// makes and the data that travels with them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Serialize.Linq.Nodes;
using Torritix.Obviria.ServiceShell.Core;

namespace Torritix.Obviria.Update
{
    /// <summary>
    /// The update service. Each long-running operation returns the new operation's id at once and
    /// runs on; its progress and result are read by that id.
    /// </summary>
    public interface IUpdate
    {
        Stream GetActivityLog(ApplicationInfo applicationInfo, TimeRange timeRange, Language language, LogFormat logFormat, PackageType packageType);
        Stream GetLogPackage(PackageType packageType);
        Stream GetUpdateHistory(ApplicationInfo applicationInfo);
        DateTime GetLastCheck(ApplicationInfo applicationInfo);
        DateTime GetLastUpdate(ApplicationInfo applicationInfo);
        List<string> GetInstalledComponentList(ApplicationInfo applicationInfo);
        Guid GetInventoryData(ApplicationInfo applicationInfo);
        Guid GetApplicableUpdatesData(ApplicationInfo applicationInfo, ExpressionNode filter, ProxyInfo proxyCredentials, Uri catalogLocation, Dictionary<string, object> extendedParameters, bool extendedResult, bool overrideState);
        Guid GetMandatoryUpdatesData(ApplicationInfo applicationInfo, ProxyInfo proxyCredentials, Dictionary<string, object> extendedParameters);
        Guid GetApplicableUpdatesIncludeIsvIgnoreData(ApplicationInfo applicationInfo, ExpressionNode filter, ProxyInfo proxyCredentials, Uri catalogLocation);
        Guid GetApplicableISVUpdatesData(ApplicationInfo applicationInfo, ProxyInfo proxyCredentials);
        Guid DownloadUpdates(ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> updateComponents, ProxyInfo proxyCredentials, Uri catalogLocation, Dictionary<string, object> extendedParameters);
        Guid ApplyUpdates(ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> updateComponents, bool rebootConsent, ProxyInfo proxyCredentials, Uri catalogLocation, Dictionary<string, object> extendedParameters, bool overrideState, bool extendedResult);
        Guid ApplyDriverRestore(ApplicationInfo applicationInfo, bool rebootConsent, ProxyInfo proxyCredentials, Uri cabFilePath);
        Guid ApplyDriverRestoreExtParams(ApplicationInfo applicationInfo, bool rebootConsent, ProxyInfo proxyCredentials, Uri cabFilePath, Dictionary<string, object> extendedParameters);
        Guid ApplyAndLockISVUpdates(ApplicationInfo applicationInfo, List<IsvDevice> updateComponents, bool rebootConsent, ProxyInfo proxyCredentials);
        Guid IsTorritixCatalogSupported(ApplicationInfo applicationInfo, ProxyInfo proxyCredentials);
        PendingInstallUpdatesData GetPendingInstallUpdates(ApplicationInfo applicationInfo);
        List<ISVComponent> GetISVLocks();
        void UnlockISVComponent(ISVComponent isvComponent);
        void UnlockAllISVComponents();
        OperationProgress GetCurrentOperationProgress();
        OperationRequest GetCurrentOperationRequest();
        OperationProgress GetOperationProgress(Guid operationId);
        OperationResult GetOperationResult(Guid operationId);
        void CancelCurrentOperation(ApplicationInfo applicationInfo);
        void SetScheduledActionState(bool active);
        void ExecuteCustomNotificationCommand(Dictionary<string, string> commandsList);
        CustomNotificationXML GetCustomNotificationDetails();
        bool RegisterForSelfUpdate(ApplicationInfo applicationInfo, SelfUpdateClient client);
        bool UnRegisterForSelfUpdate(ApplicationInfo applicationInfo, string componentId);
    }

    public enum Language
    {
        English,
        French,
        German
    }

    public enum LogFormat
    {
        Csv,
        Raw
    }

    public enum PackageType
    {
        MachineSpecificLogs,
        DriverPackCab,
        SmartAgent,
        Support
    }

    public enum ProgressStage
    {
        NotStarted,
        Scanning,
        Downloading,
        Installing,
        Completed,
        Blocked
    }

    public sealed class TimeRange
    {
        public TimeRange(DateTime start, DateTime end)
        {
            Start = start;
            End = end;
        }

        public DateTime Start { get; }
        public DateTime End { get; }
    }

    public sealed class ProxyInfo
    {
        public ProxyInfo(Uri address)
        {
            Address = address;
        }

        public Uri Address { get; }
    }

    /// <summary>
    /// A package of the catalog, or a component of the machine's inventory.
    /// </summary>
    public sealed class TorritixUpdatePackageInfo
    {
        public string ComponentId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        /// <summary>BIOS, Firmware, Driver, Application, Utility or another type.</summary>
        public string ComponentType { get; set; }
        /// <summary>Audio, Chipset, Input, Network, Storage, Video or another category.</summary>
        public string Category { get; set; }
        /// <summary>Critical, Recommended, Optional or Security.</summary>
        public string Criticality { get; set; }
        public bool RebootRequired { get; set; }
        /// <summary>A driver of an independent software vendor, applied and locked apart.</summary>
        public bool IsIsv { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// A device that an ISV driver serves.
    /// </summary>
    public sealed class IsvDevice
    {
        public string ComponentId { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// A component locked at the ISV driver's version.
    /// </summary>
    public sealed class ISVComponent
    {
        public string ComponentId { get; set; }
        public string Version { get; set; }
    }

    public sealed class PendingInstallUpdatesData
    {
        public PendingInstallUpdatesData(List<TorritixUpdatePackageInfo> updates)
        {
            Updates = updates;
        }

        public List<TorritixUpdatePackageInfo> Updates { get; }
    }

    public sealed class OperationRequest
    {
        public OperationRequest(Guid operationId, string operationName, string applicationName, bool isScheduledAction)
        {
            OperationId = operationId;
            OperationName = operationName;
            ApplicationName = applicationName;
            IsScheduledAction = isScheduledAction;
        }

        public Guid OperationId { get; }
        public string OperationName { get; }
        public string ApplicationName { get; }
        public bool IsScheduledAction { get; }
    }

    [XmlRoot("CustomNotification")]
    public sealed class CustomNotificationXML
    {
        public string Title { get; set; }
        public string Message { get; set; }
    }

    public sealed class SelfUpdateClient
    {
        /// <summary>The client's component id, which the vendor manages.</summary>
        public string ComponentId { get; set; }
        /// <summary>The self-update information of that component.</summary>
        public string UpdateInformation { get; set; }
        /// <summary>The port on which the client listens for self-update information.</summary>
        public int Port { get; set; }
    }

    public static class ExtendedParameters
    {
        /// <summary>
        /// The value under the key when it is a bool; otherwise, a null dictionary included, null.
        /// </summary>
        public static bool? GetValidExtendedParameter(string key, Dictionary<string, object> extendedParameters)
        {
            return extendedParameters != null && extendedParameters.TryGetValue(key, out object value) && value is bool flag
                ? flag
                : null;
        }
    }
}
