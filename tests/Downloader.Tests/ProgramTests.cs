using Downloader.core.Models;
using Downloader.Example;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Downloader.Tests
{
    /// <summary>
    /// Each test starts the program as the example does, in a working directory of its own.
    /// </summary>
    public abstract class ProgramTests
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        protected ProgramTests()
        {
            Directory.CreateDirectory(Dir);
            Environment.CurrentDirectory = Dir;
        }

        /// <summary>
        /// Saves the entries in config.json, then starts the program, which loads them.
        /// </summary>
        protected Program Start(params DownloadInfo[] saved)
        {
            File.WriteAllText(Path.Combine(Dir, "config.json"), JsonConvert.SerializeObject(saved));
            return Program.Setup();
        }

        protected static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Thread.Sleep(20);
            }
        }
    }
}
