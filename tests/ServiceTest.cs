using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Torritix.Obviria.Configuration;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.Update;
using Xunit;

// The service's state monitor is one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.Obviria.UpdateClient.Tests
{
    /// <summary>
    /// Starts the stand-in update service on a fresh copy of the sample data for each test, with two
    /// clients of it.
    /// </summary>
    public abstract class ServiceTest : IDisposable
    {
        protected static readonly CancellationToken None = CancellationToken.None;

        protected readonly string DataFolder = Directory.CreateTempSubdirectory("update-tests-").FullName;
        protected readonly UpdateService Service;
        protected readonly IUpdateClient Client = new UpdateClient(new ApplicationInfo("Tests"));
        protected readonly IUpdateClient OtherClient = new UpdateClient(new ApplicationInfo("Other"));

        protected ServiceTest(int itemDelayMilliseconds = 5)
        {
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
            {
                File.Copy(file, Path.Combine(DataFolder, Path.GetFileName(file)));
            }
            Service = new UpdateService(new ServiceSettings(DataFolder) { ItemDelay = TimeSpan.FromMilliseconds(itemDelayMilliseconds) });
            Service.Start();
        }

        public void Dispose()
        {
            Service.Stop();
            Directory.Delete(DataFolder, true);
        }

        protected static string[] Ids(IEnumerable<TorritixUpdatePackageInfo> packages)
        {
            return packages.Select((package) => package.ComponentId).ToArray();
        }

        /// <summary>
        /// Keeps each progress report in order, on the thread that reports it.
        /// </summary>
        protected sealed class ProgressLog : IProgress<OperationProgress>
        {
            public readonly List<OperationProgress> Items = new List<OperationProgress>();

            public void Report(OperationProgress value)
            {
                lock (Items)
                {
                    Items.Add(value);
                }
            }
        }
    }
}
