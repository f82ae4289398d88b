/*
 * Forwards update requests from one application to a remote IUpdate service, sending that
 * application's ApplicationInfo with many of the calls. Simple queries and commands go straight
 * through InvokeUpdateService to the resilient invoker. Long-running work goes through
 * ExecuteOperation, which starts the operation and gets back its Guid, then waits on it through an
 * ExecutionMonitor. It then reads the final progress and fetches the typed result.
 * GetOperationResult turns a faulted or canceled operation into an exception. Dispose releases the
 * invoker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.Update;
using Serialize.Linq.Extensions;
using System.ServiceModel;

namespace Torritix.Obviria.UpdateClient
{
    /// <summary>
    /// The only instance state is the application identity and the invoker, and both are set once
    /// in the constructor.
    /// </summary>
    public sealed class UpdateClient : IUpdateClient, IDisposable
    {
        /// <summary>
        /// This lock is static, so every UpdateClient in the process hands the same object to its
        /// invoker. Whatever the invoker guards with it is therefore shared across all instances,
        /// not kept per client.
        /// </summary>
        private static readonly object serviceLock = new object();

        /// <summary>
        /// Milliseconds between progress polls in MonitorProgressAsync. The delay does not take the
        /// cancellation token, so a cancel is noticed up to this long after it is requested, plus
        /// the time of the call in progress.
        /// </summary>
        private const int POLLING_INTERVAL = 250;

        /// <summary>
        /// The same name builds the invoker and tells ServiceFactoryPool which connection to
        /// invalidate on failure, so both uses must stay the same string.
        /// </summary>
        private const string UpdatePrincipalModuleName = "Update.Principal";

        /// <summary>
        /// Sent with many of the service calls, and its Name labels each ExecutionMonitor.
        /// </summary>
        private readonly ApplicationInfo _ApplicationInfo;

        /// <summary>
        /// Every service call in this class goes through this invoker, including the progress and
        /// result fetches inside ExecuteOperation.
        /// </summary>
        private readonly ResilientServiceInvoker<IUpdate> _UpdateInvoker;

        /// <summary>
        /// Every value-returning call goes through here. allowRetry is passed on unchanged, which
        /// lets ExecuteOperation turn it off for its second attempt.
        /// </summary>
        private T InvokeUpdateService<T>(Func<IUpdate, T> action,
          bool allowRetry = true) =>
          _UpdateInvoker.Invoke(action, allowRetry);

        private void InvokeUpdateService(Action<IUpdate> action,
          bool allowRetry = true) =>
          _UpdateInvoker.Invoke(action, allowRetry);

        /// <summary>
        /// applicationInfo is stored as given, with no null check. A null value fails later, at the
        /// first place that reads its Name.
        /// </summary>
        public UpdateClient(ApplicationInfo applicationInfo)
        {
            _ApplicationInfo = applicationInfo;
            _UpdateInvoker = new ResilientServiceInvoker<IUpdate>(UpdatePrincipalModuleName, serviceLock);
        }

        /// <summary>
        /// Only the invoker is released. The static lock stays shared with every other instance.
        /// </summary>
        public void Dispose()
        {
            _UpdateInvoker.Dispose();
        }

        /// <summary>
        /// This call is synchronous and blocks until the service returns the stream. The defaults
        /// ask for CSV and machine-specific logs.
        /// </summary>
        public Stream GetActivityLog(TimeRange timeRange, Language language, LogFormat logFormat = LogFormat.Csv,
          PackageType packageType = PackageType.MachineSpecificLogs)
        {
            return InvokeUpdateService((update) => update.GetActivityLog(_ApplicationInfo, timeRange, language,
                                        logFormat, packageType));
        }

        public Stream GetLogPackage(PackageType packageType = PackageType.DriverPackCab)
        {
            return InvokeUpdateService((update) => update.GetLogPackage(packageType));
        }

        /// <summary>
        /// The inventory run passes false twice, so it never overrides a blocked state and is never
        /// marked as scheduled.
        /// </summary>
        public Task<OperationResult> GetInventoryDataAsync(CancellationToken cancellationToken,
          IProgress<OperationProgress> progress = null)
        {
            return ExecuteOperation<OperationResult>(cancellationToken,
                                                      progress,
                                                     (update) => update.GetInventoryData(_ApplicationInfo),
                                                      false,
                                                      false);
        }

        public Stream GetUpdateHistory()
        {
            return InvokeUpdateService((update) => update.GetUpdateHistory(_ApplicationInfo));
        }

        public DateTime GetLastCheck()
        {
            return InvokeUpdateService((update) => update.GetLastCheck(_ApplicationInfo));
        }

        public DateTime GetLastUpdate()
        {
            return InvokeUpdateService((update) => update.GetLastUpdate(_ApplicationInfo));
        }

        public List<string> GetInstalledComponentList()
        {
            return InvokeUpdateService((update) => update.GetInstalledComponentList(_ApplicationInfo));
        }

        public Task<ExtendedApplicableUpdatesData> GetApplicableUpdatesDataAsync(CancellationToken cancellationToken,
          IProgress<OperationProgress> progress = null, Expression<Predicate<SoftwareComponentFilter>> filter = null,
          ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null, bool overrideState = false)
        {
            // The predicate is turned into an expression node so it can be passed to the service
            // call.
            var filterExpressionNode = filter.ToExpressionNode();
            // A null lookup result counts as not scheduled. The mandatory, download and apply
            // methods read the flag the same way, and each passes it to ExecuteOperation as
            // isScheduledOperation.
            bool isScheduledAction = ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) ?? false;

            // overrideState is used twice here: it goes to the service and also becomes
            // ExecuteOperation's overrideBlockedState.
            return ExecuteOperation<ExtendedApplicableUpdatesData>(cancellationToken,
                                                                   progress,
                                                                   (update) => update.GetApplicableUpdatesData(
                                                                       _ApplicationInfo,
                                                                       filterExpressionNode,
                                                                       proxyCredentials,
                                                                       catalogLocation,
                                                                       extendedParameters,
                                                                       true,
                                                                       overrideState), overrideState, isScheduledAction);
        }

        public Task<ApplicableUpdatesData> GetMandatoryUpdatesDataAsync(CancellationToken cancellationToken,
          IProgress<OperationProgress> progress = null, ProxyInfo proxyCredentials = null, Dictionary<string, object> extendedParameters = null)
        {
            bool isScheduledAction = ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) ?? false;
            // Unlike the applicable-updates call, this call fixes the blocked-state override to
            // false.
            return ExecuteOperation<ApplicableUpdatesData>(cancellationToken,
                                                           progress,
                                                           (update) => update.GetMandatoryUpdatesData(
                                                               _ApplicationInfo,
                                                               proxyCredentials,
                                                               extendedParameters), false, isScheduledAction);
        }

        public Task<ApplicableUpdatesData> GetApplicableUpdatesIncludeIsvIgnoreDataAsync(CancellationToken cancellationToken,
          IProgress<OperationProgress> progress = null, Expression<Predicate<SoftwareComponentFilter>> filter = null,
          ProxyInfo proxyCredentials = null, Uri catalogLocation = null)
        {
            // The conversion happens once, before the operation starts. The lambda captures the
            // node, so a retry inside ExecuteOperation reuses it.
            var filterExpressionNode = filter.ToExpressionNode();

            return ExecuteOperation<ApplicableUpdatesData>(cancellationToken,
                                                           progress,
                                                           (update) => update.GetApplicableUpdatesIncludeIsvIgnoreData(
                                                               _ApplicationInfo,
                                                               filterExpressionNode, proxyCredentials,
                                                               catalogLocation), false, false);
        }

        public Task<ApplicableIsvUpdatesData> GetApplicableISVUpdatesDataAsync(CancellationToken cancellationToken,
          IProgress<OperationProgress> progress = null, ProxyInfo proxyCredentials = null)
        {
            return ExecuteOperation<ApplicableIsvUpdatesData>(cancellationToken,
                                                               progress,
                                                               (update) => update.GetApplicableISVUpdatesData(
                                                                   _ApplicationInfo,
                                                                   proxyCredentials), false, false);
        }

        public Task<UpdatesDownloadResult> DownloadUpdatesAsync(List<TorritixUpdatePackageInfo> updateComponents,
          CancellationToken cancellationToken, IProgress<OperationProgress> progress = null,
          ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null)
        {
            bool isScheduledAction = ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) ?? false;

            // Unlike the apply call, a download can never override a blocked state.
            return ExecuteOperation<UpdatesDownloadResult>(cancellationToken,
                                                           progress,
                                                           (update) => update.DownloadUpdates(_ApplicationInfo,
                                                               updateComponents, proxyCredentials,
                                                               catalogLocation, extendedParameters), false, isScheduledAction);
        }

        public Task<ExtendedUpdatesApplyResult> ApplyUpdatesAsync(List<TorritixUpdatePackageInfo> updateComponents,
          CancellationToken cancellationToken, bool rebootConsent = false, IProgress<OperationProgress> progress = null,
          ProxyInfo proxyCredentials = null, Uri catalogLocation = null, Dictionary<string, object> extendedParameters = null, bool overrideState = false)
        {
            bool isScheduledAction = ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) ?? false;

            // As in GetApplicableUpdatesDataAsync, overrideState is passed to the service and also
            // becomes overrideBlockedState. rebootConsent defaults to false.
            return ExecuteOperation<ExtendedUpdatesApplyResult>(cancellationToken,
                                                               progress,
                                                               (update) => update.ApplyUpdates(_ApplicationInfo,
                                                                   updateComponents, rebootConsent,
                                                                   proxyCredentials, catalogLocation,
                                                                   extendedParameters, overrideState, true), overrideState, isScheduledAction);
        }

        public Task<DriverRestoreApplyResult> ApplyDriverRestoreAsync(CancellationToken cancellationToken,
          IProgress<OperationProgress> progress = null, bool rebootConsent = false, ProxyInfo proxyCredentials = null,
          Uri cabFilePath = null)
        {
            return ExecuteOperation<DriverRestoreApplyResult>(cancellationToken,
                                                               progress,
                                                               (update) => update.ApplyDriverRestore(_ApplicationInfo, rebootConsent, proxyCredentials,
                                                                                                         cabFilePath), false, false);
        }

        public Task<DriverRestoreApplyResult> ApplyDriverRestoreExtParamsAsync(CancellationToken cancellationToken,
          IProgress<OperationProgress> progress = null, bool rebootConsent = false, ProxyInfo proxyCredentials = null,
          Uri cabFilePath = null, Dictionary<string, object> extendedParameters = null)
        {
            // This differs from ApplyDriverRestoreAsync only in forwarding extendedParameters.
            // Neither method reads IS_SCHEDULED_ACTION, so both run as unscheduled.
            return ExecuteOperation<DriverRestoreApplyResult>(cancellationToken,
                                                               progress,
                                                               (update) => update.ApplyDriverRestoreExtParams(_ApplicationInfo, rebootConsent, proxyCredentials,
                                                                                                         cabFilePath, extendedParameters), false, false);
        }

        public Task<ISVUpdatesApplyResult> ApplyAndLockISVUpdatesAsync(List<IsvDevice> updateComponents,
          CancellationToken cancellationToken, bool rebootConsent = false, IProgress<OperationProgress> progress = null,
          ProxyInfo proxyCredentials = null)
        {
            return ExecuteOperation<ISVUpdatesApplyResult>(cancellationToken,
                                                           progress,
                                                           (update) => update.ApplyAndLockISVUpdates(_ApplicationInfo,
                                                               updateComponents, rebootConsent,
                                                               proxyCredentials), false, false);
        }

        public Task<IsTorritixCatalogSupportedResult> IsTorritixCatalogSupportedAsync(CancellationToken cancellationToken,
                            IProgress<OperationProgress> progress = null, ProxyInfo proxyCredentials = null)
        {
            return ExecuteOperation<IsTorritixCatalogSupportedResult>(cancellationToken,
                                                                  progress,
                                                                  (update) => update.IsTorritixCatalogSupported(_ApplicationInfo, proxyCredentials), false, false);
        }

        public PendingInstallUpdatesData GetPendingInstallUpdates()
        {
            // This and the synchronous calls after it are plain pass-throughs that use the default
            // allowRetry of true.
            return InvokeUpdateService((update) => update.GetPendingInstallUpdates(_ApplicationInfo));
        }

        public List<ISVComponent> GetISVLocks()
        {
            return InvokeUpdateService((update) => update.GetISVLocks());
        }

        public void UnlockISVComponent(ISVComponent isvComponent)
        {
            InvokeUpdateService((update) => update.UnlockISVComponent(isvComponent));
        }

        public void UnlockAllISVComponents()
        {
            InvokeUpdateService((update) => update.UnlockAllISVComponents());
        }

        public OperationProgress GetCurrentOperationProgress()
        {
            return InvokeUpdateService((update) => update.GetCurrentOperationProgress());
        }

        public OperationRequest GetCurrentOperationRequest()
        {
            return InvokeUpdateService((update) => update.GetCurrentOperationRequest());
        }

        public OperationResult GetOperationResult(Guid operationId)
        {
            // Returns the base OperationResult without the fault and cancel checks that
            // GetOperationResult<TResult> applies.
            return InvokeUpdateService((update) => update.GetOperationResult(operationId));
        }

        public async Task<TResult> MonitorCurrentOperationProgressAsync<TResult>(
          IProgress<OperationProgress> progress, CancellationToken cancellationToken)
          where TResult : OperationResult
        {
            // Attaches to whatever operation the service is already running instead of starting a
            // new one. The result then goes through the same fault, cancel and cast rules as
            // ExecuteOperation.
            OperationProgress operationProgress =
                                            await MonitorCurrentProgressAsync(progress, cancellationToken).ConfigureAwait(false);
            return GetOperationResult<TResult>(operationProgress);
        }

        public void CancelCurrentOperation()
        {
            // Sends a cancel request to the service for this application's current operation. It
            // does not signal any CancellationToken passed to the async methods.
            InvokeUpdateService((update) => update.CancelCurrentOperation(_ApplicationInfo));
        }

        /// <summary>
        /// Starts an operation on the service to get its Guid, then waits on it inside an
        /// ExecutionMonitor. It reads and reports the final progress once, and finally turns that
        /// progress into a typed result or an exception. allowRetry limits re-runs: the first call
        /// passes true and the retry passes false, so a stale connection causes at most one extra
        /// attempt. For example, two stale-connection failures in a row throw the second error.
        /// </summary>
        private async Task<TResult> ExecuteOperation<TResult>(CancellationToken cancellationToken,
          IProgress<OperationProgress> progress, Func<IUpdate, Guid> startOperation,
          bool overrideBlockedState = false, bool isScheduledOperation = false, bool allowRetry = true)
          where TResult : OperationResult
        {
            try
            {
                Guid operationId;

                // The monitor covers only starting and waiting, and it is disposed before the
                // final progress fetch.
                using (var executionMonitor = new ExecutionMonitor(_ApplicationInfo.Name, progress))
                {
                    operationId = await executionMonitor.ExecuteOperation(cancellationToken,
                        () => InvokeUpdateService(startOperation, allowRetry),
                        overrideBlockedState, isScheduledOperation).ConfigureAwait(false);
                }

                // Progress is fetched again after the wait so that the result check sees the
                // completed state. It is reported so that the caller's last progress update
                // matches that state.
                var operationProgress = InvokeUpdateService((update) => update.GetOperationProgress(operationId));
                progress?.Report(operationProgress);

                return GetOperationResult<TResult>(operationProgress);
            }
            catch (Exception ex)
            {
                // This runs for every exception, including the fault and cancel exceptions thrown
                // by GetOperationResult, before the method decides whether to retry.
                ServiceFactoryPool.InvalidateOnCommunicationFailure(UpdatePrincipalModuleName, ex);

                // A retry repeats the whole operation, calling startOperation again and so
                // starting a new operation on the service. allowRetry false stops further
                // recursion and is also passed to the invoker for the second start call.
                if (allowRetry && ServiceFactoryPool.IsStaleConnectionException(ex))
                {
                    return await ExecuteOperation<TResult>(
                        cancellationToken, progress, startOperation,
                        overrideBlockedState, isScheduledOperation,
                        allowRetry: false).ConfigureAwait(false);
                }

                // throw without an argument keeps the original stack trace.
                throw;
            }
        }

        /// <summary>
        /// Polls until IsCompleted, reporting each sample. Cancellation is checked before each poll
        /// and raises OperationCanceledException, and this method sends no cancel to the service.
        /// With the 250 ms delay, an operation that completes one second after polling starts is
        /// sampled about five times (0, 250, 500, 750 and 1000 ms, ignoring call time).
        /// </summary>
        private async Task<OperationProgress> MonitorProgressAsync(Guid operationId,
          IProgress<OperationProgress> progress, CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                OperationProgress operationProgress = InvokeUpdateService((update) => update.GetOperationProgress(operationId));
                progress?.Report(operationProgress);

                if (operationProgress.IsCompleted)
                {
                    return operationProgress;
                }

                await Task.Delay(POLLING_INTERVAL).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Works like ExecuteOperation but for an operation that is already running:
        /// ExecutionMonitor.MonitorOperation yields its Guid, then the final progress is fetched
        /// and reported. Unlike ExecuteOperation, there is no catch and no stale-connection retry
        /// here.
        /// </summary>
        private async Task<OperationProgress> MonitorCurrentProgressAsync(
          IProgress<OperationProgress> progress, CancellationToken cancellationToken)
        {
            Guid operationId;
            using (var executionMonitor = new ExecutionMonitor(_ApplicationInfo.Name, progress))
            {
                operationId = await executionMonitor.MonitorOperation(cancellationToken).ConfigureAwait(false);
            }

            OperationProgress operationProgress = InvokeUpdateService((update) => update.GetOperationProgress(operationId));
            progress?.Report(operationProgress);
            return operationProgress;
        }

        private TResult GetOperationResult<TResult>(OperationProgress operationProgress)
          where TResult : OperationResult
        {
            // The fault check comes before the cancel check, so a progress that is both faulted
            // and canceled throws the stored exception.
            if (operationProgress.IsFaulted)
            {
                throw operationProgress.Exception;
            }

            if (operationProgress.IsCanceled)
            {
                // Callers catching OperationCanceledException will not catch this, because it uses
                // this library's own exception type.
                throw new UpdateOperationCancellationException("Update operation was canceled");
            }

            // Only a progress that is neither faulted nor canceled reaches this fetch. The cast
            // needs TResult to match the result type the service returns, or an
            // InvalidCastException is thrown.
            return InvokeUpdateService((update) => (TResult) update.GetOperationResult(operationProgress.OperationId));
        }

        public void SetScheduledAction(bool active)
        {
            // Sets the service's scheduled-action state directly. This is separate from the
            // IS_SCHEDULED_ACTION value read from extendedParameters.
            InvokeUpdateService((update) => update.SetScheduledActionState(active));
        }

        public void ExecuteCustomNotificationCommand(Dictionary<string, string> commandsList)
        {
            InvokeUpdateService((update) => update.ExecuteCustomNotificationCommand(commandsList));
        }

        public CustomNotificationXML GetCustomNotificationDetails()
        {
            return InvokeUpdateService((update) => update.GetCustomNotificationDetails());
        }

        public bool RegisterForSelfUpdate(Torritix.Obviria.Update.SelfUpdateClient client)
        {
            // Both registration calls return the service's bool unchanged.
            return InvokeUpdateService((update) => update.RegisterForSelfUpdate(_ApplicationInfo, client));
        }

        public bool UnRegisterForSelfUpdate(string componentId)
        {
            return InvokeUpdateService((update) => update.UnRegisterForSelfUpdate(_ApplicationInfo, componentId));
        }
    }
}
