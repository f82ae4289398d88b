// Stand-in for the maker's update service, which installs BIOS, firmware and drivers on the machine and is
// not rebuilt here. It runs inside the process that starts it, on a data folder that holds the catalog, the
// machine's inventory, the activity log and the custom notification, and it answers the client through
// ServiceFactoryPool under "Update.Principal". Installing a package only records its version in the inventory.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Xml.Serialization;
using Serialize.Linq.Nodes;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.Logger;
using Torritix.Obviria.ServiceShell.Core;
using ServiceStates = Torritix.Obviria.Update.ServiceStateMonitor.ServiceStates;

namespace Torritix.Obviria.Update
{
    public sealed class UpdateService : IUpdate, IDisposable
    {
        public const string ModuleName = "Update.Principal";

        /// <summary>
        /// The component id of the service's own package; applying it takes the service through
        /// its self-update states.
        /// </summary>
        public const string ServiceComponentId = "update-service";

        private readonly object _Lock = new object();
        private readonly ServiceSettings _Settings;
        private readonly ActivityLog _Log;
        private readonly ServiceStateMonitor _Monitor = StateMonitorFactory.GetInstance();
        private readonly Dictionary<Guid, Operation> _Operations = new Dictionary<Guid, Operation>();
        private readonly List<TorritixUpdatePackageInfo> _Pending = new List<TorritixUpdatePackageInfo>();
        private readonly List<HistoryEntry> _History = new List<HistoryEntry>();
        private readonly List<ISVComponent> _Locks = new List<ISVComponent>();
        private Inventory _Inventory;
        private Operation _Current;
        private SelfUpdateClient _SelfUpdateClient;
        private DateTime _LastCheck;
        private DateTime _LastUpdate;
        private bool _RebootNeeded;
        private bool _ScheduledAction;

        public UpdateService(ServiceSettings settings)
        {
            _Settings = settings;
            _Log = new ActivityLog(settings.ActivityLogPath);
        }

        /// <summary>
        /// Reads the machine's inventory and starts answering; a restarted service is available
        /// again.
        /// </summary>
        public void Start()
        {
            lock (_Lock)
            {
                _Inventory = ReadJson<Inventory>(_Settings.InventoryPath);
                _RebootNeeded = false;
                _Monitor.HandScheduledAction(_ScheduledAction);
                SetState(ServiceStates.Available);
                ServiceFactoryPool.Register(ModuleName, this);
                _Log.Write("Service", "Started");
            }
        }

        /// <summary>
        /// Stops answering, which makes the channels made so far stale, and cancels the running
        /// operation.
        /// </summary>
        public void Stop()
        {
            Operation running;
            lock (_Lock)
            {
                ServiceFactoryPool.Unregister(ModuleName);
                running = _Current;
                if (running != null)
                {
                    running.CancelRequested = true;
                }
            }
            running?.Worker.Join();
            _Log.Write("Service", "Stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        #region Operations

        public Guid GetInventoryData(ApplicationInfo applicationInfo)
        {
            return StartOperation(applicationInfo, "Inventory", false, (operation) =>
            {
                Inventory inventory = ReadJson<Inventory>(_Settings.InventoryPath);
                for (int i = 0; i < inventory.Components.Count; i++)
                {
                    Step(operation, ProgressStage.Scanning, inventory.Components[i], i, inventory.Components.Count);
                }
                lock (_Lock)
                {
                    _Inventory = inventory;
                }
                return new OperationResult();
            });
        }

        public Guid GetApplicableUpdatesData(ApplicationInfo applicationInfo, ExpressionNode filter, ProxyInfo proxyCredentials,
            Uri catalogLocation, Dictionary<string, object> extendedParameters, bool extendedResult, bool overrideState)
        {
            return StartOperation(applicationInfo, "ApplicableUpdates", IsScheduled(extendedParameters), (operation) =>
            {
                List<TorritixUpdatePackageInfo> updates = Scan(operation, catalogLocation, proxyCredentials, filter, false);
                List<TorritixUpdatePackageInfo> locked = updates.Where(IsLocked).ToList();
                updates = updates.Except(locked).ToList();
                return extendedResult ? new ExtendedApplicableUpdatesData(updates, locked) : new ApplicableUpdatesData(updates);
            });
        }

        public Guid GetMandatoryUpdatesData(ApplicationInfo applicationInfo, ProxyInfo proxyCredentials, Dictionary<string, object> extendedParameters)
        {
            return StartOperation(applicationInfo, "MandatoryUpdates", IsScheduled(extendedParameters), (operation) =>
                new ApplicableUpdatesData(Scan(operation, null, proxyCredentials, null, false)
                    .Where((update) => update.Criticality == "Critical" && !IsLocked(update)).ToList()));
        }

        public Guid GetApplicableUpdatesIncludeIsvIgnoreData(ApplicationInfo applicationInfo, ExpressionNode filter,
            ProxyInfo proxyCredentials, Uri catalogLocation)
        {
            return StartOperation(applicationInfo, "ApplicableUpdatesIncludeIsvIgnore", false, (operation) =>
                new ApplicableUpdatesData(Scan(operation, catalogLocation, proxyCredentials, filter, false)));
        }

        public Guid GetApplicableISVUpdatesData(ApplicationInfo applicationInfo, ProxyInfo proxyCredentials)
        {
            return StartOperation(applicationInfo, "ApplicableIsvUpdates", false, (operation) =>
                new ApplicableIsvUpdatesData(Scan(operation, null, proxyCredentials, null, true)
                    .Select((update) => new IsvDevice { ComponentId = update.ComponentId, Name = update.Name, Version = update.Version })
                    .ToList()));
        }

        public Guid IsTorritixCatalogSupported(ApplicationInfo applicationInfo, ProxyInfo proxyCredentials)
        {
            return StartOperation(applicationInfo, "CatalogSupported", false, (operation) =>
            {
                Catalog catalog = ReadCatalog(operation, null, proxyCredentials);
                lock (_Lock)
                {
                    return new IsTorritixCatalogSupportedResult(catalog.SupportedSystems.Contains(_Inventory.SystemId));
                }
            });
        }

        public Guid DownloadUpdates(ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> updateComponents,
            ProxyInfo proxyCredentials, Uri catalogLocation, Dictionary<string, object> extendedParameters)
        {
            return StartOperation(applicationInfo, "Download", IsScheduled(extendedParameters), (operation) =>
            {
                Catalog catalog = ReadCatalog(operation, catalogLocation, proxyCredentials);
                long totalBytes = updateComponents.Sum((update) => update.Size);
                long bytesDownloaded = 0;
                for (int i = 0; i < updateComponents.Count; i++)
                {
                    TorritixUpdatePackageInfo package = catalog.Packages.First((candidate) =>
                        candidate.ComponentId == updateComponents[i].ComponentId && candidate.Version == updateComponents[i].Version);
                    bytesDownloaded += package.Size;
                    Step(operation, ProgressStage.Downloading, package, i, updateComponents.Count, bytesDownloaded, totalBytes);
                    lock (_Lock)
                    {
                        _Pending.RemoveAll((pending) => pending.ComponentId == package.ComponentId);
                        _Pending.Add(package);
                    }
                }
                return new UpdatesDownloadResult(updateComponents, bytesDownloaded);
            });
        }

        public Guid ApplyUpdates(ApplicationInfo applicationInfo, List<TorritixUpdatePackageInfo> updateComponents, bool rebootConsent,
            ProxyInfo proxyCredentials, Uri catalogLocation, Dictionary<string, object> extendedParameters, bool overrideState, bool extendedResult)
        {
            return StartOperation(applicationInfo, "Apply", IsScheduled(extendedParameters), (operation) =>
            {
                for (int i = 0; i < updateComponents.Count; i++)
                {
                    TorritixUpdatePackageInfo package = updateComponents[i];
                    Step(operation, ProgressStage.Installing, package, i, updateComponents.Count);
                    if (package.ComponentId == ServiceComponentId)
                    {
                        UpdateSelf();
                    }
                    Install(applicationInfo, package.ComponentId, package.Name, package.Version);
                }
                return new ExtendedUpdatesApplyResult(updateComponents, Restart(updateComponents, rebootConsent));
            });
        }

        public Guid ApplyDriverRestore(ApplicationInfo applicationInfo, bool rebootConsent, ProxyInfo proxyCredentials, Uri cabFilePath)
        {
            return ApplyDriverRestoreExtParams(applicationInfo, rebootConsent, proxyCredentials, cabFilePath, null);
        }

        /// <summary>
        /// Reinstalls the drivers that the pack lists (a JSON list of packages).
        /// </summary>
        public Guid ApplyDriverRestoreExtParams(ApplicationInfo applicationInfo, bool rebootConsent, ProxyInfo proxyCredentials,
            Uri cabFilePath, Dictionary<string, object> extendedParameters)
        {
            return StartOperation(applicationInfo, "DriverRestore", IsScheduled(extendedParameters), (operation) =>
            {
                List<TorritixUpdatePackageInfo> drivers = ReadJson<List<TorritixUpdatePackageInfo>>(
                    (cabFilePath ?? throw new ArgumentNullException(nameof(cabFilePath))).LocalPath);
                for (int i = 0; i < drivers.Count; i++)
                {
                    Step(operation, ProgressStage.Installing, drivers[i], i, drivers.Count);
                    Install(applicationInfo, drivers[i].ComponentId, drivers[i].Name, drivers[i].Version);
                }
                return new DriverRestoreApplyResult(drivers, Restart(drivers, rebootConsent));
            });
        }

        public Guid ApplyAndLockISVUpdates(ApplicationInfo applicationInfo, List<IsvDevice> updateComponents, bool rebootConsent,
            ProxyInfo proxyCredentials)
        {
            return StartOperation(applicationInfo, "ApplyAndLockIsv", false, (operation) =>
            {
                for (int i = 0; i < updateComponents.Count; i++)
                {
                    IsvDevice device = updateComponents[i];
                    Step(operation, ProgressStage.Installing, new TorritixUpdatePackageInfo { ComponentId = device.ComponentId, Name = device.Name },
                        i, updateComponents.Count);
                    Install(applicationInfo, device.ComponentId, device.Name, device.Version);
                    lock (_Lock)
                    {
                        _Locks.RemoveAll((isvLock) => isvLock.ComponentId == device.ComponentId);
                        _Locks.Add(new ISVComponent { ComponentId = device.ComponentId, Version = device.Version });
                        _Log.Write(applicationInfo.Name, string.Format("Locked {0} at {1}", device.ComponentId, device.Version));
                    }
                }
                return new ISVUpdatesApplyResult(updateComponents, GetISVLocks());
            });
        }

        public void CancelCurrentOperation(ApplicationInfo applicationInfo)
        {
            lock (_Lock)
            {
                if (_Current != null && !_Current.Progress.IsCompleted)
                {
                    _Current.CancelRequested = true;
                    _Log.Write(applicationInfo.Name, string.Format("Cancel of {0} requested", _Current.Request.OperationName));
                }
            }
        }

        public void SetScheduledActionState(bool active)
        {
            lock (_Lock)
            {
                _ScheduledAction = active;
                _Monitor.HandScheduledAction(active);
            }
        }

        public OperationProgress GetCurrentOperationProgress()
        {
            lock (_Lock)
            {
                return _Current?.Progress;
            }
        }

        public OperationRequest GetCurrentOperationRequest()
        {
            lock (_Lock)
            {
                return _Current?.Request;
            }
        }

        public OperationProgress GetOperationProgress(Guid operationId)
        {
            lock (_Lock)
            {
                return _Operations[operationId].Progress;
            }
        }

        public OperationResult GetOperationResult(Guid operationId)
        {
            lock (_Lock)
            {
                return _Operations[operationId].Result;
            }
        }

        #endregion

        #region Queries

        public Stream GetActivityLog(ApplicationInfo applicationInfo, TimeRange timeRange, Language language, LogFormat logFormat,
            PackageType packageType)
        {
            return _Log.Read(timeRange.Start, timeRange.End, logFormat == LogFormat.Csv);
        }

        /// <summary>
        /// A zip of the activity log and the inventory, under a folder named after the package type.
        /// </summary>
        public Stream GetLogPackage(PackageType packageType)
        {
            var package = new MemoryStream();
            lock (_Lock)
            {
                using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
                {
                    using (Stream log = _Log.Read(DateTime.MinValue, DateTime.MaxValue, false), entry = zip.CreateEntry(packageType + "/activity.log").Open())
                    {
                        log.CopyTo(entry);
                    }
                    zip.CreateEntryFromFile(_Settings.InventoryPath, packageType + "/inventory.json");
                }
            }
            package.Position = 0;
            return package;
        }

        /// <summary>
        /// The updates applied so far, as a JSON list.
        /// </summary>
        public Stream GetUpdateHistory(ApplicationInfo applicationInfo)
        {
            lock (_Lock)
            {
                return new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(_History));
            }
        }

        public DateTime GetLastCheck(ApplicationInfo applicationInfo)
        {
            lock (_Lock)
            {
                return _LastCheck;
            }
        }

        public DateTime GetLastUpdate(ApplicationInfo applicationInfo)
        {
            lock (_Lock)
            {
                return _LastUpdate;
            }
        }

        /// <summary>
        /// Each installed component as "id version".
        /// </summary>
        public List<string> GetInstalledComponentList(ApplicationInfo applicationInfo)
        {
            lock (_Lock)
            {
                return _Inventory.Components.Select((component) => component.ComponentId + " " + component.Version).ToList();
            }
        }

        public PendingInstallUpdatesData GetPendingInstallUpdates(ApplicationInfo applicationInfo)
        {
            lock (_Lock)
            {
                return new PendingInstallUpdatesData(_Pending.ToList());
            }
        }

        public List<ISVComponent> GetISVLocks()
        {
            lock (_Lock)
            {
                return _Locks.ToList();
            }
        }

        public void UnlockISVComponent(ISVComponent isvComponent)
        {
            lock (_Lock)
            {
                _Locks.RemoveAll((isvLock) => isvLock.ComponentId == isvComponent.ComponentId);
                _Log.Write("Service", "Unlocked " + isvComponent.ComponentId);
            }
        }

        public void UnlockAllISVComponents()
        {
            lock (_Lock)
            {
                _Locks.Clear();
                _Log.Write("Service", "Unlocked all ISV components");
            }
        }

        /// <summary>
        /// Writes each command and its value to the activity log; nothing runs on the machine.
        /// </summary>
        public void ExecuteCustomNotificationCommand(Dictionary<string, string> commandsList)
        {
            foreach (KeyValuePair<string, string> command in commandsList)
            {
                _Log.Write("CustomNotification", string.Format("Command {0} executed with {1}", command.Key, command.Value));
            }
        }

        /// <summary>
        /// The custom notification of the data folder, or null when it is missing or not valid.
        /// </summary>
        public CustomNotificationXML GetCustomNotificationDetails()
        {
            try
            {
                using (Stream xml = File.OpenRead(_Settings.CustomNotificationPath))
                {
                    return (CustomNotificationXML)new XmlSerializer(typeof(CustomNotificationXML)).Deserialize(xml);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the client's registration; a second one overwrites it.
        /// </summary>
        public bool RegisterForSelfUpdate(ApplicationInfo applicationInfo, SelfUpdateClient client)
        {
            lock (_Lock)
            {
                _SelfUpdateClient = client;
                _Log.Write(applicationInfo.Name, string.Format("{0} registered for self update on port {1}", client.ComponentId, client.Port));
                return true;
            }
        }

        public bool UnRegisterForSelfUpdate(ApplicationInfo applicationInfo, string componentId)
        {
            lock (_Lock)
            {
                if (_SelfUpdateClient?.ComponentId != componentId)
                {
                    return false;
                }
                _SelfUpdateClient = null;
                _Log.Write(applicationInfo.Name, componentId + " unregistered from self update");
                return true;
            }
        }

        #endregion

        #region Running operations

        /// <summary>
        /// Starts the work on a worker thread, or joins the running operation when both it and
        /// this request are scheduled actions while the scheduled-action state is on.
        /// </summary>
        private Guid StartOperation(ApplicationInfo applicationInfo, string operationName, bool isScheduledAction,
            Func<Operation, OperationResult> work)
        {
            lock (_Lock)
            {
                if (_Current != null && !_Current.Progress.IsCompleted)
                {
                    if (_ScheduledAction && isScheduledAction && _Current.Request.IsScheduledAction)
                    {
                        return _Current.Request.OperationId;
                    }
                    throw new InvalidOperationException("The service is busy in operation " + _Current.Request.OperationName);
                }

                var operation = new Operation { Request = new OperationRequest(Guid.NewGuid(), operationName, applicationInfo.Name, isScheduledAction) };
                operation.Progress = Progress(operation, ProgressStage.NotStarted, null, null, 0, 0, 0, 0, 0, false, false, null);
                _Operations[operation.Request.OperationId] = _Current = operation;
                _Log.Write(applicationInfo.Name, operationName + " started");
                SetState(ServiceStates.InOperation);
                operation.Worker = new Thread(() => Run(operation, work)) { IsBackground = true, Name = operationName };
                operation.Worker.Start();
                return operation.Request.OperationId;
            }
        }

        /// <summary>
        /// Runs the work, then stores the final progress and result and leaves the InOperation
        /// state before it raises the stop event.
        /// </summary>
        private void Run(Operation operation, Func<Operation, OperationResult> work)
        {
            OperationResult result = null;
            Exception fault = null;
            try
            {
                result = work(operation);
                result.OperationId = operation.Request.OperationId;
            }
            catch (Exception ex)
            {
                fault = ex;
            }

            lock (_Lock)
            {
                bool canceled = fault is OperationCanceledException;
                OperationProgress last = operation.Progress;
                operation.Result = result;
                operation.Progress = Progress(operation, canceled || fault != null ? last.Stage : ProgressStage.Completed, last.ProgressItemName,
                    last.ProgressItemId, last.CurrentItem, last.TotalItems, last.BytesDownloaded, last.TotalBytesToDownload,
                    result != null ? 100f : last.Completion, fault != null && !canceled, canceled, canceled ? null : fault);
                _Log.Write(operation.Request.ApplicationName, string.Format("{0} {1}", operation.Request.OperationName,
                    result != null ? "completed" : canceled ? "canceled" : "faulted: " + fault.Message));
                SetState(_RebootNeeded ? ServiceStates.RebootNeeded : ServiceStates.Available);
                _Monitor.HandStopOperation(operation.Request.OperationId);
            }
        }

        /// <summary>
        /// Ends the operation as canceled when a cancel was requested, else spends the item's time
        /// on it and reports it.
        /// </summary>
        private void Step(Operation operation, ProgressStage stage, TorritixUpdatePackageInfo item, int index, int count,
            long bytesDownloaded = 0, long totalBytes = 0)
        {
            if (operation.CancelRequested)
            {
                throw new OperationCanceledException();
            }
            Thread.Sleep(_Settings.ItemDelay);
            lock (_Lock)
            {
                operation.Progress = Progress(operation, stage, item.Name, item.ComponentId, index + 1, count, bytesDownloaded, totalBytes,
                    100f * (index + 1) / count, false, false, null);
                _Monitor.HandProgressChanged(operation.Progress);
            }
        }

        private OperationProgress Progress(Operation operation, ProgressStage stage, string itemName, string itemId, int currentItem,
            int totalItems, long bytesDownloaded, long totalBytes, float completion, bool faulted, bool canceled, Exception exception)
        {
            return new OperationProgress(operation.Request.OperationId, operation.Request.ApplicationName, operation.Request.OperationName,
                itemName, bytesDownloaded, totalBytes, currentItem, totalItems, stage, completion, completion, operation.CancelRequested,
                faulted, canceled, stage == ProgressStage.Completed, exception, itemId);
        }

        private void SetState(ServiceStates state)
        {
            _Monitor.HandStateChanged(state, _Current?.Request.OperationId.ToString(), _Current?.Request.OperationName);
        }

        /// <summary>
        /// Takes the service through its self-update states, each for an item's time.
        /// </summary>
        private void UpdateSelf()
        {
            foreach (ServiceStates state in new[] { ServiceStates.SelfUpdateDownloading, ServiceStates.SelfUpdateInstalling, ServiceStates.ChainedUpdateInstalling })
            {
                lock (_Lock)
                {
                    SetState(state);
                }
                Thread.Sleep(_Settings.ItemDelay);
            }
            lock (_Lock)
            {
                SetState(ServiceStates.InOperation);
            }
        }

        #endregion

        #region Data

        /// <summary>
        /// Newer catalog versions of installed components that pass the filter, ISV drivers or the
        /// others.
        /// </summary>
        private List<TorritixUpdatePackageInfo> Scan(Operation operation, Uri catalogLocation, ProxyInfo proxyCredentials,
            ExpressionNode filterNode, bool isv)
        {
            Catalog catalog = ReadCatalog(operation, catalogLocation, proxyCredentials);
            Predicate<SoftwareComponentFilter> filter = filterNode?.ToExpression<Predicate<SoftwareComponentFilter>>().Compile();
            var found = new List<TorritixUpdatePackageInfo>();
            for (int i = 0; i < catalog.Packages.Count; i++)
            {
                TorritixUpdatePackageInfo package = catalog.Packages[i];
                Step(operation, ProgressStage.Scanning, package, i, catalog.Packages.Count);
                TorritixUpdatePackageInfo installed;
                lock (_Lock)
                {
                    installed = _Inventory.Components.FirstOrDefault((component) => component.ComponentId == package.ComponentId);
                }
                if (package.IsIsv == isv && installed != null && Version.Parse(package.Version) > Version.Parse(installed.Version) &&
                    (filter == null || filter(new SoftwareComponentFilter(package.ComponentType, package.Category, package.Criticality, true))))
                {
                    found.Add(package);
                }
            }
            lock (_Lock)
            {
                _LastCheck = DateTime.Now;
            }
            return found;
        }

        private Catalog ReadCatalog(Operation operation, Uri catalogLocation, ProxyInfo proxyCredentials)
        {
            if (proxyCredentials != null)
            {
                _Log.Write(operation.Request.ApplicationName, "Catalog requested through proxy " + proxyCredentials.Address);
            }
            return ReadJson<Catalog>(catalogLocation?.LocalPath ?? _Settings.CatalogPath);
        }

        private bool IsLocked(TorritixUpdatePackageInfo package)
        {
            lock (_Lock)
            {
                return _Locks.Any((isvLock) => isvLock.ComponentId == package.ComponentId);
            }
        }

        private void Install(ApplicationInfo applicationInfo, string componentId, string name, string version)
        {
            lock (_Lock)
            {
                TorritixUpdatePackageInfo installed = _Inventory.Components.FirstOrDefault((component) => component.ComponentId == componentId);
                if (installed == null)
                {
                    _Inventory.Components.Add(installed = new TorritixUpdatePackageInfo { ComponentId = componentId, Name = name });
                }
                installed.Version = version;
                File.WriteAllText(_Settings.InventoryPath, JsonSerializer.Serialize(_Inventory));
                _Pending.RemoveAll((pending) => pending.ComponentId == componentId);
                _History.Add(new HistoryEntry(componentId, name, version, DateTime.Now));
                _LastUpdate = DateTime.Now;
                _Log.Write(applicationInfo.Name, string.Format("Installed {0} {1}", componentId, version));
            }
        }

        /// <summary>
        /// Whether the packages need a reboot; without consent the service then waits for it.
        /// </summary>
        private bool Restart(List<TorritixUpdatePackageInfo> packages, bool rebootConsent)
        {
            bool rebootRequired = packages.Any((package) => package.RebootRequired);
            lock (_Lock)
            {
                _RebootNeeded |= rebootRequired && !rebootConsent;
            }
            return rebootRequired;
        }

        private static bool IsScheduled(Dictionary<string, object> extendedParameters)
        {
            return ExtendedParameters.GetValidExtendedParameter("IS_SCHEDULED_ACTION", extendedParameters) ?? false;
        }

        private static T ReadJson<T>(string path)
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path));
        }

        private sealed class Operation
        {
            public OperationRequest Request;
            public OperationProgress Progress;
            public OperationResult Result;
            public volatile bool CancelRequested;
            public Thread Worker;
        }

        private sealed class Catalog
        {
            public List<string> SupportedSystems { get; set; }
            public List<TorritixUpdatePackageInfo> Packages { get; set; }
        }

        private sealed class Inventory
        {
            public string SystemId { get; set; }
            public List<TorritixUpdatePackageInfo> Components { get; set; }
        }

        private sealed record HistoryEntry(string ComponentId, string Name, string Version, DateTime Installed);

        #endregion
    }
}
