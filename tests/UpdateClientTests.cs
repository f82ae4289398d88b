/*
 * Exercises the calls of IUpdateClient end to end against a freshly started service and the copied
 * sample files, at the base class's default item delay. Several tests edit or add files in
 * DataFolder, such as drivers.json, inventory.json and CustomNotification.xml, to steer what the
 * service reads next. Those edits reach no other test, because every test gets its own folder.
 * Calls that return a Stream are drained through ReadAll before their text is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Obviria.Update;
using Xunit;

namespace Torritix.Obviria.UpdateClient.Tests
{
    /// <summary>
    /// The calls of IUpdateClient against the stand-in service and the sample data.
    /// </summary>
    public class UpdateClientTests : ServiceTest
    {
        /// <summary>
        /// The reader disposes the stream when it is done, so each returned stream can be read only
        /// once.
        /// </summary>
        private static string ReadAll(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The full cycle: a scan finds five updates in this order, a download makes all of them
        /// pending, and an apply with reboot consent clears the pending list. It installs
        /// system-bios 1.4.0 and leaves nothing for a second scan to find.
        /// </summary>
        [Fact]
        public async Task ScanDownloadAndApplyInstallTheNewerVersions()
        {
            ExtendedApplicableUpdatesData scan = await Client.GetApplicableUpdatesDataAsync(None);
            Assert.Equal(new[] { "system-bios", "nvme-firmware", "audio-driver", "wifi-driver", "update-service" }, Ids(scan.Updates));

            await Client.DownloadUpdatesAsync(scan.Updates, None);
            Assert.Equal(Ids(scan.Updates), Ids(Client.GetPendingInstallUpdates().Updates));

            await Client.ApplyUpdatesAsync(scan.Updates, None, rebootConsent: true);
            Assert.Empty(Client.GetPendingInstallUpdates().Updates);
            Assert.Contains("system-bios 1.4.0", Client.GetInstalledComponentList());
            Assert.Empty((await Client.GetApplicableUpdatesDataAsync(None)).Updates);
        }

        /// <summary>
        /// One ISV device, wifi-driver 21.5.0, is applied and locked. The locked component then
        /// drops out of the normal scan but still shows in the scan that includes ignored ISV
        /// components, and unlocking brings it back to the normal scan.
        /// </summary>
        [Fact]
        public async Task IsvDriversAreAppliedLockedAndUnlocked()
        {
            ApplicableIsvUpdatesData isv = await Client.GetApplicableISVUpdatesDataAsync(None);
            Assert.Equal("wifi-driver 21.5.0", isv.Devices.Select((device) => device.ComponentId + " " + device.Version).Single());

            await Client.ApplyAndLockISVUpdatesAsync(isv.Devices, None);
            Assert.Contains("wifi-driver 21.5.0", Client.GetInstalledComponentList());
            ISVComponent locked = Client.GetISVLocks().Single();
            Assert.Equal("wifi-driver", locked.ComponentId);
            Assert.DoesNotContain("wifi-driver", Ids((await Client.GetApplicableUpdatesDataAsync(None)).Updates));
            Assert.Contains("wifi-driver", Ids((await Client.GetApplicableUpdatesIncludeIsvIgnoreDataAsync(None)).Updates));

            Client.UnlockISVComponent(locked);
            Assert.Contains("wifi-driver", Ids((await Client.GetApplicableUpdatesDataAsync(None)).Updates));

            // Locks it again so that UnlockAllISVComponents has a lock to remove, and the list
            // must then be empty.
            await Client.ApplyAndLockISVUpdatesAsync(isv.Devices, None);
            Client.UnlockAllISVComponents();
            Assert.Empty(Client.GetISVLocks());
        }

        [Fact]
        public async Task DriverRestoreReinstallsThePacksDrivers()
        {
            // A driver pack with a single audio-driver 6.0.0 entry. The restore must report
            // exactly that component and install that version.
            string pack = Path.Combine(DataFolder, "drivers.json");
            File.WriteAllText(pack, "[{ \"ComponentId\": \"audio-driver\", \"Name\": \"Realtone Audio Driver\", \"Version\": \"6.0.0\" }]");

            DriverRestoreApplyResult restore = await Client.ApplyDriverRestoreAsync(None, cabFilePath: new Uri(pack));
            Assert.Equal(new[] { "audio-driver" }, Ids(restore.Restored));
            Assert.Contains("audio-driver 6.0.0", Client.GetInstalledComponentList());

            // With the pack deleted, the ExtParams variant must fail with FileNotFoundException
            // rather than restore nothing.
            File.Delete(pack);
            await Assert.ThrowsAsync<FileNotFoundException>(() => Client.ApplyDriverRestoreExtParamsAsync(None, cabFilePath: new Uri(pack)));
        }

        /// <summary>
        /// Support is true for the sample inventory. After text in inventory.json is replaced,
        /// GetInventoryDataAsync has the service read the file again, and the support check must
        /// then be false.
        /// </summary>
        [Fact]
        public async Task CatalogSupportFollowsTheMachinesSystemId()
        {
            Assert.True((await Client.IsTorritixCatalogSupportedAsync(None)).IsSupported);

            string inventory = Path.Combine(DataFolder, "inventory.json");
            File.WriteAllText(inventory, File.ReadAllText(inventory).Replace("0C42", "0D10"));
            await Client.GetInventoryDataAsync(None);
            Assert.False((await Client.IsTorritixCatalogSupportedAsync(None)).IsSupported);
        }

        /// <summary>
        /// Of the five sample updates, only system-bios counts as mandatory.
        /// </summary>
        [Fact]
        public async Task MandatoryUpdatesAreTheCriticalOnes()
        {
            ApplicableUpdatesData mandatory = await ((UpdateClient)Client).GetMandatoryUpdatesDataAsync(None);
            Assert.Equal(new[] { "system-bios" }, Ids(mandatory.Updates));
        }

        /// <summary>
        /// Both times start at DateTime.MinValue before any scan or apply. Afterwards each must lie
        /// between start and DateTime.Now, which is local time. The history must hold the applied
        /// audio driver as compact JSON with version 6.0.2.
        /// </summary>
        [Fact]
        public async Task HistoryAndLastTimesFollowScansAndApplies()
        {
            Assert.Equal(DateTime.MinValue, Client.GetLastCheck());
            Assert.Equal(DateTime.MinValue, Client.GetLastUpdate());
            DateTime start = DateTime.Now;

            List<TorritixUpdatePackageInfo> audio = (await Client.GetApplicableUpdatesDataAsync(None)).Updates
                .Where((update) => update.ComponentId == "audio-driver").ToList();
            Assert.InRange(Client.GetLastCheck(), start, DateTime.Now);
            await Client.ApplyUpdatesAsync(audio, None);

            Assert.InRange(Client.GetLastUpdate(), start, DateTime.Now);
            Assert.Contains("\"ComponentId\":\"audio-driver\",\"Name\":\"Realtone Audio Driver\",\"Version\":\"6.0.2\"", ReadAll(Client.GetUpdateHistory()));
        }

        /// <summary>
        /// The CSV form starts with a header row, and each row ends with the quoted application
        /// name given to this client and the message. The Raw form separates fields with tabs. A
        /// range of one to two days ago gives an empty stream, not an error.
        /// </summary>
        [Fact]
        public async Task ActivityLogIsReadInTheTimeRange()
        {
            await Client.GetInventoryDataAsync(None);
            var now = new TimeRange(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            string[] csv = ReadAll(((UpdateClient)Client).GetActivityLog(now, Language.English)).Split(Environment.NewLine);
            Assert.Equal("Time,Application,Message", csv[0]);
            Assert.Contains(csv, (line) => line.EndsWith(",\"Tests\",\"Inventory started\""));
            Assert.Contains("\tTests\tInventory completed", ReadAll(Client.GetActivityLog(now, Language.English, LogFormat.Raw)));
            Assert.Equal("", ReadAll(Client.GetActivityLog(new TimeRange(DateTime.Now.AddDays(-2), DateTime.Now.AddDays(-1)), Language.English, LogFormat.Raw)));

            // The log package must be a zip holding exactly these two entries, in this order.
            using (var package = new ZipArchive(((UpdateClient)Client).GetLogPackage()))
            {
                Assert.Equal(new[] { "DriverPackCab/activity.log", "DriverPackCab/inventory.json" }, package.Entries.Select((entry) => entry.FullName));
            }
        }

        /// <summary>
        /// No file and an unfinished XML both give null rather than an exception. Only a complete
        /// document yields the details.
        /// </summary>
        [Fact]
        public void CustomNotificationIsReadAndItsCommandsLogged()
        {
            string path = Path.Combine(DataFolder, "CustomNotification.xml");
            Assert.Null(Client.GetCustomNotificationDetails());
            File.WriteAllText(path, "<CustomNotification><Title>Maintenance");
            Assert.Null(Client.GetCustomNotificationDetails());
            File.WriteAllText(path, "<CustomNotification><Title>Maintenance</Title><Message>Tonight</Message></CustomNotification>");
            Assert.Equal("Tonight", Client.GetCustomNotificationDetails().Message);

            // The command is expected to leave a raw log line naming the key and its value.
            Client.ExecuteCustomNotificationCommand(new Dictionary<string, string> { ["Postpone"] = "60" });
            var now = new TimeRange(DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.Contains("Command Postpone executed with 60", ReadAll(Client.GetActivityLog(now, Language.English, LogFormat.Raw)));
        }

        /// <summary>
        /// Both registrations succeed, but the second replaces the first. Removing first gives
        /// false, removing second gives true, and removing it again gives false.
        /// </summary>
        [Fact]
        public void SelfUpdateRegistrationIsOverwrittenAndRemoved()
        {
            Assert.True(Client.RegisterForSelfUpdate(new SelfUpdateClient { ComponentId = "first", Port = 8101 }));
            Assert.True(Client.RegisterForSelfUpdate(new SelfUpdateClient { ComponentId = "second", Port = 8102 }));

            Assert.False(Client.UnRegisterForSelfUpdate("first"));
            Assert.True(Client.UnRegisterForSelfUpdate("second"));
            Assert.False(Client.UnRegisterForSelfUpdate("second"));
        }
    }
}
