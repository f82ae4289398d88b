// Starts the stand-in update service on a copy of the sample data, then scans, downloads and applies the
// updates that the user's settings let through, printing each step's result.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Obviria;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.Update;
using Torritix.Obviria.UpdateClient;

// The service's part: its own data folder, filled from the sample data.
string dataFolder = Directory.CreateTempSubdirectory("update-service-").FullName;
foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
{
    File.Copy(file, Path.Combine(dataFolder, Path.GetFileName(file)));
}
using var service = new UpdateService(new ServiceSettings(dataFolder));
service.Start();

// The client's part.
ClientInfo.Brand = BrandType.Generic;
using var updateClient = new UpdateClient(new ApplicationInfo("Example"));
IUpdateClient client = updateClient;

await client.GetInventoryDataAsync(CancellationToken.None);
Console.WriteLine("Installed: " + string.Join(", ", client.GetInstalledComponentList()));

Console.WriteLine("Filter: " + UserSettingsBuilder.UserCustomizedFilter);
ApplicableUpdatesData scan = await client.GetApplicableUpdatesDataAsync(CancellationToken.None, null,
    UserSettingsBuilder.UserCustomizedFilter, UserSettingsBuilder.UserCustomizedProxy);
Console.WriteLine("Found:");
foreach (TorritixUpdatePackageInfo update in scan.Updates)
{
    Console.WriteLine($"  {update.Name} {update.Version} ({update.ComponentType}, {update.Criticality})");
}

UpdatesDownloadResult download = await client.DownloadUpdatesAsync(scan.Updates, CancellationToken.None);
Console.WriteLine($"Downloaded {download.Downloaded.Count} packages, {download.TotalBytes} bytes; pending install: " +
    string.Join(", ", client.GetPendingInstallUpdates().Updates.Select((update) => update.ComponentId)));

ExtendedUpdatesApplyResult apply = await client.ApplyUpdatesAsync(scan.Updates, CancellationToken.None);
Console.WriteLine("Applied: " + string.Join(", ", apply.Applied.Select((update) => update.ComponentId + " " + update.Version)) +
    (apply.RebootRequired ? "; a reboot is needed" : ""));
Console.WriteLine("Installed: " + string.Join(", ", client.GetInstalledComponentList()));
