using System;
using System.IO;
using Xunit;

// Settings and activation tests point the application-data folder at their own temporary one,
// through a variable of the whole process, so they must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelfCTRL.Tests
{
    /// <summary>
    /// Points Environment.SpecialFolder.ApplicationData (XDG_CONFIG_HOME off Windows) at a new
    /// empty folder for each test, removed after it.
    /// </summary>
    public abstract class AppDataFolder : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "selfctrl-tests-" + Guid.NewGuid().ToString("N"));

        protected AppDataFolder()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        protected string AppFolder => Path.Combine(Root, "SelfCTRL");

        public void Dispose() => Directory.Delete(Root, recursive: true);
    }
}
