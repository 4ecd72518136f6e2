using System;
using System.IO;
using Host;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>
    /// Harmony patches and the mod's statics belong to the whole process, so every job test shares
    /// one host session, started once in-process as the start program does.
    /// </summary>
    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
    }

    public sealed class HostFixture : IDisposable
    {
        public const string WorldName = "Test";

        public HostFixture()
        {
            SaveFolder = Path.Combine(Path.GetTempPath(), "ralderix-host-" + Guid.NewGuid().ToString("N"));
            Session = new HostSession(WorldName, SaveFolder);
            Session.Start();
        }

        public HostSession Session { get; }
        public string SaveFolder { get; }

        /// <summary>Runs a host or console line (and its few frames); returns what it printed.</summary>
        public string Run(string line) => Session.Run(line);

        /// <summary>Runs frames; returns what they printed.</summary>
        public string Frames(int count) => Session.RunFrames(count);

        public void Dispose()
        {
            Session.Stop();
            try { Directory.Delete(SaveFolder, true); }
            catch (IOException) { }
        }
    }
}
