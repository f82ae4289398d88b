/*
 * Tests long-running operations: the scan or apply started on Client is slowed enough that
 * OtherClient, a cancellation token or a restart of Service can act while it runs. Each test
 * starts an operation, acts on it from outside, and then checks the exception, progress report or
 * result that the first caller gets. Some tests also read and hook the service's state monitor
 * through StateMonitorFactory.GetInstance(), and the waits on IsBlocked depend on the self-update
 * package in ServicePackage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Update;
using Xunit;

namespace Torritix.Obviria.UpdateClient.Tests
{
    /// <summary>
    /// Long-running operations as ExecutionMonitor follows them, with items slow enough to act
    /// while an operation runs.
    /// </summary>
    public class OperationTests : ServiceTest
    {
        /// <summary>
        /// One package carrying the service's own component id; applying it is what makes the tests
        /// below see StateMonitorFactory.GetInstance().IsBlocked turn true. The list is static and
        /// shared, but no test changes it.
        /// </summary>
        private static readonly List<TorritixUpdatePackageInfo> ServicePackage = new List<TorritixUpdatePackageInfo>
        {
            new TorritixUpdatePackageInfo { ComponentId = UpdateService.ServiceComponentId, Name = "Update Service", Version = "5.1.0" }
        };

        /// <summary>
        /// Sets ItemDelay to 100 ms instead of the base class's default of 5 ms, so a started
        /// operation is still running when the next statement acts on it.
        /// </summary>
        public OperationTests()
          : base(100)
        {
        }

        /// <summary>
        /// Enumerable.Range(1, 8) is compared as a sequence, so the Scanning reports must number
        /// items 1, 2, …, 8 in order, with none missing or repeated. Reports of other stages may
        /// fall between them, but the last report must be completed and in the Completed stage.
        /// </summary>
        [Fact]
        public async Task ProgressReportsEachItemThenTheEnd()
        {
            var progress = new ProgressLog();
            await Client.GetApplicableUpdatesDataAsync(None, progress);

            Assert.Equal(Enumerable.Range(1, 8), progress.Items.Where((item) => item.Stage == ProgressStage.Scanning).Select((item) => item.CurrentItem));
            Assert.True(progress.Items.Last().IsCompleted);
            Assert.Equal(ProgressStage.Completed, progress.Items.Last().Stage);
        }

        /// <summary>
        /// The cancel is sent by a different client than the one that started the scan. Yet the
        /// awaiting caller gets UpdateOperationCancellationException and the progress shows
        /// IsCanceled, so the cancel reaches the operation itself and not just one client's call.
        /// </summary>
        [Fact]
        public async Task CancelFromAnotherClientEndsTheOperation()
        {
            Task<ExtendedApplicableUpdatesData> scan = Client.GetApplicableUpdatesDataAsync(None);
            OtherClient.CancelCurrentOperation();

            await Assert.ThrowsAsync<UpdateOperationCancellationException>(() => scan);
            Assert.True(Client.GetCurrentOperationProgress().IsCanceled);
        }

        /// <summary>
        /// ThrowsAnyAsync also accepts subclasses of OperationCanceledException. The test then
        /// shows that the operation kept running in the service after its caller stopped waiting.
        /// </summary>
        [Fact]
        public async Task CallersTokenEndsOnlyTheWait()
        {
            using (var cancellation = new CancellationTokenSource())
            {
                Task<ExtendedApplicableUpdatesData> scan = Client.GetApplicableUpdatesDataAsync(cancellation.Token);
                cancellation.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scan);
            }

            // Taken before the operation finishes, so that its OperationId can still fetch the
            // result once the scan completes.
            OperationProgress running = Client.GetCurrentOperationProgress();
            Assert.False(running.IsCompleted);
            Assert.Equal("ApplicableUpdates", Client.GetCurrentOperationRequest().OperationName);
            // SpinUntil returns false after 5000 ms, which fails the test if the abandoned scan
            // never completes. Its stored result is then read by id and must hold all 5 updates.
            Assert.True(SpinWait.SpinUntil(() => Client.GetCurrentOperationProgress().IsCompleted, 5000));
            Assert.Equal(5, ((ExtendedApplicableUpdatesData)Client.GetOperationResult(running.OperationId)).Updates.Count);
        }

        /// <summary>
        /// The awaiting caller must get FileNotFoundException itself, as ThrowsAsync matches the
        /// exact type, not a wrapper around it.
        /// </summary>
        [Fact]
        public async Task FaultReachesTheCallerAsTheServicesException()
        {
            var missing = new Uri(Path.Combine(DataFolder, "missing.json"));
            await Assert.ThrowsAsync<FileNotFoundException>(() => Client.GetApplicableUpdatesDataAsync(None, catalogLocation: missing));
        }

        /// <summary>
        /// While an ordinary scan runs, a call from another client is rejected with
        /// ServiceBusyException even though it is a different operation. After
        /// SetScheduledAction(true), a call that is not flagged is still rejected, but one that
        /// carries IS_SCHEDULED_ACTION joins the running scan and gets the same OperationId.
        /// </summary>
        [Fact]
        public async Task BusyServiceRejectsOrJoinsScheduledActions()
        {
            Task<ExtendedApplicableUpdatesData> running = Client.GetApplicableUpdatesDataAsync(None);
            await Assert.ThrowsAsync<ServiceBusyException>(() => OtherClient.GetInventoryDataAsync(None));
            // Waits for the first scan to end so that the service is idle before the scheduled
            // scan starts.
            await running;

            Client.SetScheduledAction(true);
            var scheduled = new Dictionary<string, object> { ["IS_SCHEDULED_ACTION"] = true };
            running = Client.GetApplicableUpdatesDataAsync(None, extendedParameters: scheduled);
            await Assert.ThrowsAsync<ServiceBusyException>(() => OtherClient.GetApplicableUpdatesDataAsync(None));
            ExtendedApplicableUpdatesData joined = await OtherClient.GetApplicableUpdatesDataAsync(None, extendedParameters: scheduled);
            Assert.Equal((await running).OperationId, joined.OperationId);
        }

        /// <summary>
        /// Only the updates marked RebootRequired are applied, and the result asks for a reboot.
        /// After that, even overrideState: true is refused with RebootPendingException. After a
        /// stop and start, scans work again, and the list lacks system-bios, so the applied update
        /// stays installed while the pending reboot is cleared.
        /// </summary>
        [Fact]
        public async Task RebootPendingRejectsOperationsUntilTheServiceRestarts()
        {
            List<TorritixUpdatePackageInfo> bios = (await Client.GetApplicableUpdatesDataAsync(None)).Updates
                .Where((update) => update.RebootRequired).ToList();
            Assert.True((await Client.ApplyUpdatesAsync(bios, None)).RebootRequired);

            await Assert.ThrowsAsync<RebootPendingException>(() => Client.GetApplicableUpdatesDataAsync(None, overrideState: true));

            Service.Stop();
            Service.Start();
            Assert.Equal(new[] { "nvme-firmware", "audio-driver", "wifi-driver", "update-service" }, Ids((await Client.GetApplicableUpdatesDataAsync(None)).Updates));
        }

        /// <summary>
        /// Waits until the monitor reports IsBlocked during the self-update. Only then does
        /// OtherClient's call meet ServiceBlockedException rather than ServiceBusyException.
        /// </summary>
        [Fact]
        public async Task SelfUpdateBlocksOperationsUnlessOverridden()
        {
            Task<ExtendedUpdatesApplyResult> apply = Client.ApplyUpdatesAsync(ServicePackage, None);
            Assert.True(SpinWait.SpinUntil(() => StateMonitorFactory.GetInstance().IsBlocked, 5000));

            await Assert.ThrowsAsync<ServiceBlockedException>(() => OtherClient.GetApplicableUpdatesDataAsync(None));
            // Past the client's check, the service itself is still busy with the apply.
            await Assert.ThrowsAsync<InvalidOperationException>(() => OtherClient.GetApplicableUpdatesDataAsync(None, overrideState: true));
            // Lets the apply finish before Dispose stops the service and deletes the data folder.
            await apply;
        }

        [Fact]
        public async Task MonitorAttachesToTheRunningOperation()
        {
            Task<ExtendedApplicableUpdatesData> scan = Client.GetApplicableUpdatesDataAsync(None);
            // A null progress is accepted. The call returns the result of the scan already running
            // rather than starting a new one, so both OperationIds match.
            ExtendedApplicableUpdatesData monitored = await OtherClient.MonitorCurrentOperationProgressAsync<ExtendedApplicableUpdatesData>(null, None);
            Assert.Equal((await scan).OperationId, monitored.OperationId);

            // A scheduled operation ends on the change to available; the stop event that follows
            // is held back until the monitor is done and must not reach it.
            Client.SetScheduledAction(true);
            scan = Client.GetApplicableUpdatesDataAsync(None, extendedParameters: new Dictionary<string, object> { ["IS_SCHEDULED_ACTION"] = true });
            // Assigned null first because the lambda below reads joined, and C# requires a
            // captured local to be definitely assigned where the lambda is created. The real task
            // is stored after the handler is attached.
            Task<ExtendedApplicableUpdatesData> joined = null;
            EventHandler<string> slowHandler = (sender, id) => SpinWait.SpinUntil(() => joined.IsCompleted, 5000);
            StateMonitorFactory.GetInstance().StopOperationEvent += slowHandler;
            joined = OtherClient.MonitorCurrentOperationProgressAsync<ExtendedApplicableUpdatesData>(null, None);
            Assert.Equal((await scan).OperationId, (await joined).OperationId);
            // The monitor is one object for the whole process, so the slow handler must be removed
            // or it would delay stop events in later tests.
            StateMonitorFactory.GetInstance().StopOperationEvent -= slowHandler;

            // Attaching during a blocked self-update: the progress must include a Blocked report
            // under SERVICE_BLOCKED_GUID, and the service must be back to Available afterwards.
            Task<ExtendedUpdatesApplyResult> apply = Client.ApplyUpdatesAsync(ServicePackage, None);
            Assert.True(SpinWait.SpinUntil(() => StateMonitorFactory.GetInstance().IsBlocked, 5000));
            var progress = new ProgressLog();
            ExtendedUpdatesApplyResult applied = await OtherClient.MonitorCurrentOperationProgressAsync<ExtendedUpdatesApplyResult>(progress, None);

            Assert.Equal((await apply).OperationId, applied.OperationId);
            Assert.Contains(progress.Items, (item) => item.OperationId == ServiceBlockedException.SERVICE_BLOCKED_GUID && item.Stage == ProgressStage.Blocked);
            Assert.True(StateMonitorFactory.GetInstance().CurrentServiceState == ServiceStateMonitor.ServiceStates.Available);
        }

        /// <summary>
        /// After a stop and start between calls, the same Client still returns the same last-check
        /// time. With the service down, the call fails with EndpointNotFoundException, so a real
        /// outage still surfaces to the caller.
        /// </summary>
        [Fact]
        public void StaleChannelIsDroppedAndTheCallRetried()
        {
            DateTime lastCheck = Client.GetLastCheck();
            Service.Stop();
            Service.Start();

            Assert.Equal(lastCheck, Client.GetLastCheck());

            Service.Stop();
            Assert.Throws<EndpointNotFoundException>(() => Client.GetLastCheck());
            // Restarted so that the service is running when Dispose stops it.
            Service.Start();
        }
    }
}
