/*
 * Runs or follows a long-running service operation for one owner and asynchronously waits until
 * the service reports that it has finished. The constructor starts the shared state monitor and
 * creates a stop signal. ExecuteOperation checks the service state, subscribes to monitor events
 * and invokes the start delegate; MonitorOperation instead attaches to work that is already
 * running. The event handlers forward progress to the caller's IProgress and, when the operation
 * ends, unsubscribe and set the signal the waiting task polls. Every change to this state happens
 * under one static lock shared by all instances.
 */
using Torritix.Obviria.Configuration;
using Torritix.Obviria.FrameworkCore;
using Torritix.Obviria.Logger;
using Torritix.Obviria.Update;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.Obviria.UpdateClient
{
    /// <summary>
    /// Contains information on the operations being performed by the service.
    /// </summary>
    public class ExecutionMonitor : IDisposable
    {
        #region Data Members and Constants

        /// <summary>
        /// Length in milliseconds of each wait on the stop signal, so a cancellation request is
        /// noticed within about 200 ms.
        /// </summary>
        private const int CANCELLATION_CHECK_INTERVAL = 200;

        /// <summary>
        /// The exact delegates are kept so they can be detached later; a null field means that
        /// handler is not attached right now, which Dispose relies on.
        /// </summary>
        private EventHandler<string> _StopOperationEventHandler = null;
        private EventHandler<OperationProgressChangedEventArgs> _OperationProgressChangedEventHandler = null;
        private EventHandler<ServiceStateChangedEventArgs> _ServiceStateChangedEventHandler = null;

        /// <summary>
        /// Set by OnStopOperation or OnStateChanged when the operation ends; the waiting task in
        /// ExecuteOperation or MonitorOperation disposes it once its wait finishes.
        /// </summary>
        private AutoResetEvent _StopOperationEvent = null;
        private OperationProgress _LatestProgress = null;
        /// <summary>
        /// Static, so every ExecutionMonitor instance serializes on this same lock, not only the
        /// calls on one instance.
        /// </summary>
        private static readonly Object _Lock = new Object();
        private IProgress<OperationProgress> _ProgressCallback = null;
        private ServiceStateMonitor _Monitor = null;
        private string _Owner = null;

        #endregion

        #region Construction

        internal ExecutionMonitor(string owner, IProgress<OperationProgress> progressCallback)
        {
            lock (_Lock)
            {
                _Owner = owner;
                _ProgressCallback = progressCallback;
                // The monitor's event monitoring is started here, before either operation method
                // can subscribe to its events.
                _Monitor = StateMonitorFactory.GetInstance();
                _Monitor.StartEventMonitor();
                _StopOperationEvent = new AutoResetEvent(false);
            }
        }

        #endregion Construction

        #region Public Methods

        /// <summary>
        /// Throws RebootPendingException when a reboot is needed, ServiceBlockedException when the
        /// service is blocked unless overrideBlockedState is set, and ServiceBusyException when an
        /// operation is already running. Returns the id from startOperation once the stop signal
        /// fires, or throws OperationCanceledException if the token is cancelled first.
        /// </summary>
        internal async Task<Guid> ExecuteOperation(CancellationToken cancellationToken, Func<Guid> startOperation, bool overrideBlockedState, bool isScheduledOperation)
        {
            AutoResetEvent stopOperationEvent;
            Guid operationId;
            lock (_Lock)
            {
                ServiceStateMonitor.ServiceStates state = _Monitor.CurrentServiceState;
                // The reboot check comes first, so overrideBlockedState cannot get past a pending
                // reboot.
                if (ServiceStateMonitor.IsRebootNeeded(state))
                {
                    throw new RebootPendingException("Unable to execute operation because a reboot is required.");
                }

                if (!overrideBlockedState && ServiceStateMonitor.IsBlockedState(state))
                {
                    throw new ServiceBlockedException();
                }

                if (state == ServiceStateMonitor.ServiceStates.InOperation)
                {
                    // A running operation is tolerated only when the monitor's current action and
                    // this request are both scheduled; for example, ScheduledAction true with
                    // isScheduledOperation false still fails as busy.
                    if (!_Monitor.ScheduledAction || !isScheduledOperation)
                    {
                        // Operation is in progress.
                        throw new ServiceBusyException(string.Format("Service is busy in operation {0} by {1}",_Monitor.BusyCategory,_Owner));
                    }
                }

                // Attach event handlers.
                _StopOperationEventHandler = new EventHandler<string>(OnStopOperation);
                // Handlers are subscribed before startOperation runs, so stop or progress events
                // from the new operation reach them.
                _Monitor.StopOperationEvent += _StopOperationEventHandler;

                if (_ProgressCallback != null)
                {
                    _OperationProgressChangedEventHandler = new EventHandler<OperationProgressChangedEventArgs>(OnProgressChanged);
                    _Monitor.ProgressChangedEvent += _OperationProgressChangedEventHandler;
                }

                // The waiting task uses this local reference outside the lock.
                stopOperationEvent = _StopOperationEvent;

                // Start the operation.
                operationId = startOperation.Invoke();
            } // release lock

            // Consume any events that are already pending
            _Monitor.ProcessEvents();

            // Wait for the operation to complete.
            await Task.Run(() =>
            {
                // The using block disposes the signal whether the loop ends by the signal or by a
                // cancellation exception.
                using (stopOperationEvent)
                {
                    // WaitOne returns true once the AutoResetEvent is set, which ends the loop;
                    // each 200 ms timeout gives the token one chance to throw.
                    while (!stopOperationEvent.WaitOne(CANCELLATION_CHECK_INTERVAL))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
            }).ConfigureAwait(false);

            // The id returned is the one the start delegate produced, not one read from the
            // monitor.
            return operationId;
        }

        /// <summary>
        /// Attaches to an operation that is already under way without starting one, then waits for
        /// it to end. Which events are watched depends on the current state. The returned id is
        /// read from the monitor after the wait, and is Guid.Empty when the monitor has none.
        /// </summary>
        internal async Task<Guid> MonitorOperation(CancellationToken cancellationToken)
        {
            AutoResetEvent stopOperationEvent;
            lock (_Lock)
            {
                // Attach event handlers.
                stopOperationEvent = _StopOperationEvent;

                ServiceStateMonitor.ServiceStates state = _Monitor.CurrentServiceState;
                // During a self or chained update only state changes are watched: OnStateChanged
                // ends the wait when the state becomes available or reboot-needed, and the current
                // update progress is reported once right away.
                if (ServiceStateMonitor.IsSelfOrChainedUpdate(state))
                {
                    _ServiceStateChangedEventHandler = new EventHandler<ServiceStateChangedEventArgs>(OnStateChanged);
                    _Monitor.StateChangedEvent += _ServiceStateChangedEventHandler;

                    if (_ProgressCallback != null)
                    {
                        ReportSelfUpdateProgress(state);
                    }
                }
                else if (_Monitor.ScheduledAction || _Monitor.IsBlocked)
                {
                    // For a scheduled or blocked service, either a state change or the stop event
                    // can end the wait, whichever comes first.
                    _ServiceStateChangedEventHandler = new EventHandler<ServiceStateChangedEventArgs>(OnStateChanged);
                    _Monitor.StateChangedEvent += _ServiceStateChangedEventHandler;

                    _StopOperationEventHandler = new EventHandler<string>(OnStopOperation);
                    _Monitor.StopOperationEvent += _StopOperationEventHandler;

                    if (_ProgressCallback != null)
                    {
                        _OperationProgressChangedEventHandler = new EventHandler<OperationProgressChangedEventArgs>(OnProgressChanged);
                        _Monitor.ProgressChangedEvent += _OperationProgressChangedEventHandler;
                    }
                }
                else
                {
                    // Otherwise only the stop event ends the wait.
                    _StopOperationEventHandler = new EventHandler<string>(OnStopOperation);
                    _Monitor.StopOperationEvent += _StopOperationEventHandler;

                    if (_ProgressCallback != null)
                    {
                        _OperationProgressChangedEventHandler = new EventHandler<OperationProgressChangedEventArgs>(OnProgressChanged);
                        _Monitor.ProgressChangedEvent += _OperationProgressChangedEventHandler;
                    }
                }

                // Unlike ExecuteOperation, pending events are processed while the lock is still
                // held; C# locks are reentrant, so handlers run synchronously on this thread can
                // still take it.
                _Monitor.ProcessEvents();
            }

            // Wait for the operation to complete.
            await Task.Run(() =>
            {
                using (stopOperationEvent)
                {
                    while (!stopOperationEvent.WaitOne(CANCELLATION_CHECK_INTERVAL))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
            }).ConfigureAwait(false);

            string id = _Monitor.OperationId;
            // new Guid throws FormatException if the monitor's id string is not a valid GUID.
            return (id == null) ? Guid.Empty : new Guid(id);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Converts the monitor's string-based progress event into an OperationProgress tagged with
        /// this owner, stores it as the latest progress and forwards it to the callback.
        /// </summary>
        private void OnProgressChanged(object sender, OperationProgressChangedEventArgs e)
        {
            lock (_Lock)
            {
                // Map the stage
                ProgressStage stage = ProgressStage.NotStarted;
                // The stage name is matched against ProgressStage names; the TryParse result is
                // ignored, so an unknown name does not throw.
                Enum.TryParse<ProgressStage>(e.Stage, out stage);

                // A null operation id becomes Guid.Empty; a malformed one makes new Guid throw
                // inside the handler.
                Guid operationId = e.OperationId == null ? Guid.Empty : new Guid(e.OperationId);

                _LatestProgress = new OperationProgress(operationId, _Owner, e.OperationName,
                                    e.ProgressItemName, e.BytesDownloaded, e.TotalBytesToDownload,
                                    e.CurrentItem, e.TotalItems, stage,
                                    e.StageCompletion, e.Completion,
                                    e.CancelRequested, e.Faulted, e.Canceled, e.Completed, null,
                                    e.ProgressItemId);

                _ProgressCallback?.Report(_LatestProgress);
            }
        }

        /// <summary>
        /// Handles the end of an operation: it removes every handler this instance attached and
        /// then wakes the waiter.
        /// </summary>
        private void OnStopOperation(object sender, string operationId)
        {
            lock (_Lock)
            {
                // Operation is complete
                if (_OperationProgressChangedEventHandler != null)
                {
                    _Monitor.ProgressChangedEvent -= _OperationProgressChangedEventHandler;
                    _OperationProgressChangedEventHandler = null;
                }

                // Detaches itself and the state handler so later events cannot set a signal whose
                // handle may already be disposed by the waiter.
                _Monitor.StopOperationEvent -= _StopOperationEventHandler;
                _StopOperationEventHandler = null;
                _Monitor.StateChangedEvent -= _ServiceStateChangedEventHandler;
                _ServiceStateChangedEventHandler = null;

                // Setting the AutoResetEvent releases the single polling loop, which consumes the
                // signal.
                _StopOperationEvent.Set();
            }
        }

        private void OnStateChanged(object sender, ServiceStateChangedEventArgs e)
        {
            lock (_Lock)
            {
                // Available and reboot-needed states both count as the end of the operation and
                // get the same teardown as OnStopOperation; other states that are not updates are
                // ignored.
                if (ServiceStateMonitor.IsAvailableState(e.NewState) || ServiceStateMonitor.IsRebootNeeded(e.NewState))
                {
                    if (_OperationProgressChangedEventHandler != null)
                    {
                        _Monitor.ProgressChangedEvent -= _OperationProgressChangedEventHandler;
                        _OperationProgressChangedEventHandler = null;
                    }

                    _Monitor.StateChangedEvent -= _ServiceStateChangedEventHandler;
                    _ServiceStateChangedEventHandler = null;
                    _Monitor.StopOperationEvent -= _StopOperationEventHandler;
                    _StopOperationEventHandler = null;
                    _StopOperationEvent.Set();
                }
                else if (ServiceStateMonitor.IsSelfOrChainedUpdate(e.NewState) && _ProgressCallback != null)
                {
                    // While a self or chained update runs, each state change becomes a new
                    // progress report.
                    ReportSelfUpdateProgress(e.NewState);
                }
            }
        }

        /// <summary>
        /// Builds a synthetic progress entry with the fixed service-blocked id and owner "Service":
        /// one item of one, no bytes, stage Blocked, and stage and overall completion both set to
        /// the value GetBlockedProgress derives from the state. Callers check that
        /// _ProgressCallback is non-null first.
        /// </summary>
        private void ReportSelfUpdateProgress(ServiceStateMonitor.ServiceStates state)
        {
            float progress = ServiceStateMonitor.GetBlockedProgress(state);

            OperationProgress operationProgress = new OperationProgress(ServiceBlockedException.SERVICE_BLOCKED_GUID,
                                                                "Service", "Self Update", "Self Update",
                                                                0, 0, 1, 1,
                                                                ProgressStage.Blocked, progress, progress,
                                                                false, false, false, false, null);
            _ProgressCallback.Report(operationProgress);
        }
        #endregion


        /// <summary>
        /// Disposes the signal and detaches any handler whose field is still set; fields already
        /// cleared by a finished operation are skipped.
        /// </summary>
        public void Dispose()
        {
            lock (_Lock)
            {
                _StopOperationEvent?.Dispose();

                if (_OperationProgressChangedEventHandler != null)
                {
                    _Monitor.ProgressChangedEvent -= _OperationProgressChangedEventHandler;
                }

                if (_ServiceStateChangedEventHandler != null)
                {
                    _Monitor.StateChangedEvent -= _ServiceStateChangedEventHandler;
                }

                if (_StopOperationEventHandler != null)
                {
                    _Monitor.StopOperationEvent -= _StopOperationEventHandler;
                }
            }
        }
    }
}
