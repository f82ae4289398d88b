// Stand-in for the maker's update service contract (Torritix.Obviria.Update): the client-side monitor of the
// service's state and events. The service hands its events to it; the fields take the new values at once,
// the events wait in a queue until a background thread or ProcessEvents raises them.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Torritix.Obviria.Update
{
    public sealed class ServiceStateChangedEventArgs : EventArgs
    {
        public ServiceStateChangedEventArgs(ServiceStateMonitor.ServiceStates newState)
        {
            NewState = newState;
        }

        public ServiceStateMonitor.ServiceStates NewState { get; }
    }

    public sealed class OperationProgressChangedEventArgs : EventArgs
    {
        public OperationProgressChangedEventArgs(OperationProgress progress)
        {
            OperationId = progress.OperationId.ToString();
            OperationName = progress.OperationName;
            ProgressItemName = progress.ProgressItemName;
            ProgressItemId = progress.ProgressItemId;
            BytesDownloaded = progress.BytesDownloaded;
            TotalBytesToDownload = progress.TotalBytesToDownload;
            CurrentItem = progress.CurrentItem;
            TotalItems = progress.TotalItems;
            Stage = progress.Stage.ToString();
            StageCompletion = progress.StageCompletion;
            Completion = progress.Completion;
            CancelRequested = progress.CancelRequested;
            Faulted = progress.IsFaulted;
            Canceled = progress.IsCanceled;
            Completed = progress.IsCompleted;
        }

        public string OperationId { get; }
        public string OperationName { get; }
        public string ProgressItemName { get; }
        public string ProgressItemId { get; }
        public long BytesDownloaded { get; }
        public long TotalBytesToDownload { get; }
        public int CurrentItem { get; }
        public int TotalItems { get; }
        public string Stage { get; }
        public float StageCompletion { get; }
        public float Completion { get; }
        public bool CancelRequested { get; }
        public bool Faulted { get; }
        public bool Canceled { get; }
        public bool Completed { get; }
    }

    public static class StateMonitorFactory
    {
        private static readonly ServiceStateMonitor _Instance = new ServiceStateMonitor();

        /// <summary>
        /// The process's one monitor.
        /// </summary>
        public static ServiceStateMonitor GetInstance()
        {
            return _Instance;
        }
    }

    public sealed class ServiceStateMonitor
    {
        public enum ServiceStates
        {
            Available,
            InOperation,
            RebootNeeded,
            SelfUpdateDownloading,
            SelfUpdateInstalling,
            ChainedUpdateInstalling
        }

        private readonly BlockingCollection<Action> _Events = new BlockingCollection<Action>();
        private Thread _EventThread;

        internal ServiceStateMonitor()
        {
        }

        public event EventHandler<string> StopOperationEvent;
        public event EventHandler<OperationProgressChangedEventArgs> ProgressChangedEvent;
        public event EventHandler<ServiceStateChangedEventArgs> StateChangedEvent;

        public ServiceStates CurrentServiceState { get; private set; }

        /// <summary>True while the service's scheduled-action state is on.</summary>
        public bool ScheduledAction { get; private set; }

        public bool IsBlocked => IsBlockedState(CurrentServiceState);

        /// <summary>The name of the operation that keeps the service busy.</summary>
        public string BusyCategory { get; private set; }

        /// <summary>The id of the current or last operation.</summary>
        public string OperationId { get; private set; }

        public static bool IsRebootNeeded(ServiceStates state)
        {
            return state == ServiceStates.RebootNeeded;
        }

        public static bool IsBlockedState(ServiceStates state)
        {
            return IsSelfOrChainedUpdate(state);
        }

        public static bool IsSelfOrChainedUpdate(ServiceStates state)
        {
            return state >= ServiceStates.SelfUpdateDownloading;
        }

        public static bool IsAvailableState(ServiceStates state)
        {
            return state == ServiceStates.Available;
        }

        /// <summary>
        /// The percent of the self-update that the state stands for.
        /// </summary>
        public static float GetBlockedProgress(ServiceStates state)
        {
            return IsSelfOrChainedUpdate(state) ? 100f * (state - ServiceStates.RebootNeeded) / 4 : 0f;
        }

        /// <summary>
        /// Starts, once, the thread that raises the events as they come.
        /// </summary>
        public void StartEventMonitor()
        {
            lock (_Events)
            {
                if (_EventThread == null)
                {
                    _EventThread = new Thread(() =>
                    {
                        foreach (Action raise in _Events.GetConsumingEnumerable())
                        {
                            raise();
                        }
                    }) { IsBackground = true, Name = "Service events" };
                    _EventThread.Start();
                }
            }
        }

        /// <summary>
        /// Raises, on the caller's thread, the events that wait now.
        /// </summary>
        public void ProcessEvents()
        {
            while (_Events.TryTake(out Action raise))
            {
                raise();
            }
        }

        internal void HandStateChanged(ServiceStates newState, string operationId, string busyCategory)
        {
            CurrentServiceState = newState;
            OperationId = operationId;
            BusyCategory = busyCategory;
            _Events.Add(() => StateChangedEvent?.Invoke(this, new ServiceStateChangedEventArgs(newState)));
        }

        internal void HandScheduledAction(bool active)
        {
            ScheduledAction = active;
        }

        internal void HandProgressChanged(OperationProgress progress)
        {
            var args = new OperationProgressChangedEventArgs(progress);
            _Events.Add(() => ProgressChangedEvent?.Invoke(this, args));
        }

        internal void HandStopOperation(Guid operationId)
        {
            _Events.Add(() => StopOperationEvent?.Invoke(this, operationId.ToString()));
        }
    }
}
