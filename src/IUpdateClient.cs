using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Obviria.UpdateClient
{
    using System.Collections.Generic;
    using System.IO;
    using Torritix.Obviria.Update;

    public interface IUpdateClient
    {
        /// <summary>
        /// Called with only a time range and language, it asks for CSV output of the
        /// machine-specific log package.
        /// </summary>
        Stream GetActivityLog(TimeRange timeRange, Language language, LogFormat logFormat = LogFormat.Csv, PackageType packageType = PackageType.MachineSpecificLogs);

        /// <summary>
        /// Called with no argument, it asks for the DriverPackCab package.
        /// </summary>
        Stream GetLogPackage(PackageType packageType = PackageType.DriverPackCab);

        /// <summary>
        /// The progress argument is optional; a null value means no progress is reported back to
        /// the caller.
        /// </summary>
        Task<OperationResult> GetInventoryDataAsync(CancellationToken cancellationToken, IProgress<OperationProgress> progress = null);

        Stream GetUpdateHistory();

        DateTime GetLastCheck();

        DateTime GetLastUpdate();

        /// <summary>
        /// Only the filter, proxy, catalog, extended-parameter and override arguments are optional;
        /// the filter is an expression tree, not a compiled delegate, so it can be passed to the
        /// service as data.
        /// </summary>
        Task<ExtendedApplicableUpdatesData> GetApplicableUpdatesDataAsync(CancellationToken cancellationToken, IProgress<OperationProgress> progress = null, Expression<Predicate<SoftwareComponentFilter>> filter = null, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null, bool overrideState = false);

        Task<ApplicableUpdatesData> GetApplicableUpdatesIncludeIsvIgnoreDataAsync(CancellationToken cancellationToken, IProgress<OperationProgress> progress = null, Expression<Predicate<SoftwareComponentFilter>> filter = null, ProxyInfo proxyCredentials = null, Uri catalogLocation = null);

        Task<ApplicableIsvUpdatesData> GetApplicableISVUpdatesDataAsync(CancellationToken cancellationToken, IProgress<OperationProgress> progress = null, ProxyInfo proxyCredentials = null);

        Task<UpdatesDownloadResult> DownloadUpdatesAsync(List<TorritixUpdatePackageInfo> updateComponents, CancellationToken cancellationToken, IProgress<OperationProgress> progress = null, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null);

        /// <summary>
        /// rebootConsent defaults to false, so a caller that omits it never grants a reboot; the
        /// cancellation token comes before it and has no default.
        /// </summary>
        Task<ExtendedUpdatesApplyResult> ApplyUpdatesAsync(List<TorritixUpdatePackageInfo> updateComponents, CancellationToken cancellationToken, bool rebootConsent = false, IProgress<OperationProgress> progress = null, ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null, bool overrideState = false);

        /// <summary>
        /// rebootConsent defaults to false here too; the cab location is passed as a Uri, not a
        /// string path.
        /// </summary>
        Task<DriverRestoreApplyResult> ApplyDriverRestoreAsync(CancellationToken cancellationToken, IProgress<OperationProgress> progress = null, bool rebootConsent = false, ProxyInfo proxyCredentials = null, Uri cabFilePath = null);

        /// <summary>
        /// Same arguments as ApplyDriverRestoreAsync with an extended-parameter dictionary added,
        /// so either overload can be called without breaking existing callers.
        /// </summary>
        Task<DriverRestoreApplyResult> ApplyDriverRestoreExtParamsAsync(CancellationToken cancellationToken, IProgress<OperationProgress> progress = null, bool rebootConsent = false, ProxyInfo proxyCredentials = null, Uri cabFilePath = null, Dictionary<string, object> extendedParameters = null);

        /// <summary>
        /// This overload takes IsvDevice items and returns an ISVUpdatesApplyResult, unlike the
        /// TorritixUpdatePackageInfo list that ApplyUpdatesAsync takes.
        /// </summary>
        Task<ISVUpdatesApplyResult> ApplyAndLockISVUpdatesAsync(List<IsvDevice> updateComponents,

            CancellationToken cancellationToken,

            bool rebootConsent = false,

            IProgress<OperationProgress> progress = null,

            ProxyInfo proxyCredentials = null);


        Task<IsTorritixCatalogSupportedResult> IsTorritixCatalogSupportedAsync(CancellationToken cancellationToken,
            IProgress<OperationProgress> progress = null, ProxyInfo proxyCredentials = null);

        PendingInstallUpdatesData GetPendingInstallUpdates();

        /// <summary>
        /// The returned components are what UnlockISVComponent takes, one at a time.
        /// </summary>
        List<ISVComponent> GetISVLocks();

        void UnlockISVComponent(ISVComponent isvComponent);

        void UnlockAllISVComponents();

        OperationProgress GetCurrentOperationProgress();

        OperationRequest GetCurrentOperationRequest();

        /// <summary>
        /// Looks up a result by operation id, so it can also be called after the operation has
        /// finished.
        /// </summary>
        OperationResult GetOperationResult(Guid operationId);

        /// <summary>
        /// TResult must derive from OperationResult, so the caller picks the result type that
        /// matches the running operation; progress has no default here, unlike the other async
        /// members.
        /// </summary>
        Task<TResult> MonitorCurrentOperationProgressAsync<TResult>(IProgress<OperationProgress> progress, CancellationToken cancellationToken)
            where TResult : OperationResult;


        /// <summary>
        /// This will cancel the current operation
        /// </summary>
        void CancelCurrentOperation();

        /// <summary>
        /// A single flag turns the scheduled action on or off; no schedule details are passed.
        /// </summary>
        void SetScheduledAction(bool active);

        List<string> GetInstalledComponentList();

        void ExecuteCustomNotificationCommand(Dictionary<string,string> commandsList);
        /// <summary>
        /// Gets the custom notification details
        /// </summary>
        /// <returns>contents of a custom notification xml or null if the xml is missing/not valid.</returns>
        CustomNotificationXML GetCustomNotificationDetails();
        /// <summary>
        /// This method is used by legacy UCs to register for self update feature.The UC requires to provide self update information via the SelfUpdateClient object argument passed to the method.
        /// </summary>
        /// <remarks>
        /// LOCKING behavior: None, The call is handled by the service and no locks are applied by update service.
        /// COFERENCE behavior: If CONF calls this function once with a SelfUpdateClient object defined with appropriate values, calling it again with another SelfUpdateCliet object will result in
        /// overwriting of stored information.This will not cause the service to fail. This assumes that only one UC is expected to be
        /// connecting with update service at a time.
        /// </remarks>
        /// <param name="client">This is a SelfUpdateClient object containing the UC component id which is manageable by the vendor, The self update information associated with it,
        /// And port number on which service is expected to send the self update information</param>
        bool RegisterForSelfUpdate(SelfUpdateClient client);
        /// <summary>
        /// This method is used by legacy UCs to stop self update listening.The UC requires to provide its id via the signature.
        /// </summary>
        /// <remarks>
        /// LOCKING behavior: None, The call is handled by the service and no locks are applied by update service.
        /// COFERENCE behavior: There is no restriction between different UCs but it is assumed each update client will unregister when they are done.
        /// </remarks>
        /// <param name="componentId">The component id of the UC that stops listening for self update information</param>
        bool UnRegisterForSelfUpdate(string componentId);

    }
}
