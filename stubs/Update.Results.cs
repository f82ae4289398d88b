// Stand-in for the maker's update service contract (Torritix.Obviria.Update): the progress and the results
// of its operations.
using System;
using System.Collections.Generic;

namespace Torritix.Obviria.Update
{
    public sealed class OperationProgress
    {
        private readonly bool _Completed;

        public OperationProgress(Guid operationId, string owner, string operationName, string progressItemName,
            long bytesDownloaded, long totalBytesToDownload, int currentItem, int totalItems, ProgressStage stage,
            float stageCompletion, float completion, bool cancelRequested, bool faulted, bool canceled,
            bool completed, Exception exception, string progressItemId = null)
        {
            OperationId = operationId;
            Owner = owner;
            OperationName = operationName;
            ProgressItemName = progressItemName;
            BytesDownloaded = bytesDownloaded;
            TotalBytesToDownload = totalBytesToDownload;
            CurrentItem = currentItem;
            TotalItems = totalItems;
            Stage = stage;
            StageCompletion = stageCompletion;
            Completion = completion;
            CancelRequested = cancelRequested;
            IsFaulted = faulted;
            IsCanceled = canceled;
            _Completed = completed;
            Exception = exception;
            ProgressItemId = progressItemId;
        }

        public Guid OperationId { get; }
        public string Owner { get; }
        public string OperationName { get; }
        public string ProgressItemName { get; }
        public long BytesDownloaded { get; }
        public long TotalBytesToDownload { get; }
        public int CurrentItem { get; }
        public int TotalItems { get; }
        public ProgressStage Stage { get; }
        /// <summary>Percent of the current stage.</summary>
        public float StageCompletion { get; }
        /// <summary>Percent of the whole operation.</summary>
        public float Completion { get; }
        public bool CancelRequested { get; }
        public bool IsFaulted { get; }
        public bool IsCanceled { get; }
        /// <summary>True once the operation ended, whether it succeeded, faulted or was canceled.</summary>
        public bool IsCompleted => _Completed || IsFaulted || IsCanceled;
        public Exception Exception { get; }
        public string ProgressItemId { get; }
    }

    public class OperationResult
    {
        public Guid OperationId { get; internal set; }
    }

    public class ApplicableUpdatesData : OperationResult
    {
        public ApplicableUpdatesData(List<TorritixUpdatePackageInfo> updates)
        {
            Updates = updates;
        }

        public List<TorritixUpdatePackageInfo> Updates { get; }
    }

    public sealed class ExtendedApplicableUpdatesData : ApplicableUpdatesData
    {
        public ExtendedApplicableUpdatesData(List<TorritixUpdatePackageInfo> updates, List<TorritixUpdatePackageInfo> lockedUpdates)
          : base(updates)
        {
            LockedUpdates = lockedUpdates;
        }

        /// <summary>The updates left out because their component is ISV-locked.</summary>
        public List<TorritixUpdatePackageInfo> LockedUpdates { get; }
    }

    public sealed class ApplicableIsvUpdatesData : OperationResult
    {
        public ApplicableIsvUpdatesData(List<IsvDevice> devices)
        {
            Devices = devices;
        }

        public List<IsvDevice> Devices { get; }
    }

    public sealed class UpdatesDownloadResult : OperationResult
    {
        public UpdatesDownloadResult(List<TorritixUpdatePackageInfo> downloaded, long totalBytes)
        {
            Downloaded = downloaded;
            TotalBytes = totalBytes;
        }

        public List<TorritixUpdatePackageInfo> Downloaded { get; }
        public long TotalBytes { get; }
    }

    public sealed class ExtendedUpdatesApplyResult : OperationResult
    {
        public ExtendedUpdatesApplyResult(List<TorritixUpdatePackageInfo> applied, bool rebootRequired)
        {
            Applied = applied;
            RebootRequired = rebootRequired;
        }

        public List<TorritixUpdatePackageInfo> Applied { get; }
        public bool RebootRequired { get; }
    }

    public sealed class DriverRestoreApplyResult : OperationResult
    {
        public DriverRestoreApplyResult(List<TorritixUpdatePackageInfo> restored, bool rebootRequired)
        {
            Restored = restored;
            RebootRequired = rebootRequired;
        }

        public List<TorritixUpdatePackageInfo> Restored { get; }
        public bool RebootRequired { get; }
    }

    public sealed class ISVUpdatesApplyResult : OperationResult
    {
        public ISVUpdatesApplyResult(List<IsvDevice> applied, List<ISVComponent> locks)
        {
            Applied = applied;
            Locks = locks;
        }

        public List<IsvDevice> Applied { get; }
        public List<ISVComponent> Locks { get; }
    }

    public sealed class IsTorritixCatalogSupportedResult : OperationResult
    {
        public IsTorritixCatalogSupportedResult(bool isSupported)
        {
            IsSupported = isSupported;
        }

        public bool IsSupported { get; }
    }
}
