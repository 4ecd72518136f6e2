using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Host;
using Ralderix.Core;
using Ralderix.Unity;
using UnityEngine;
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
            // A listen server, as `--listen 0`: a test's client process joins it.
            Session = new HostSession(WorldName, SaveFolder) { ListenPort = 0 };
            Session.Start();
        }

        public HostSession Session { get; }
        public string SaveFolder { get; }

        /// <summary>Runs a host or console line (and its few frames); returns what it printed.</summary>
        public string Run(string line) => Session.Run(line);

        /// <summary>Runs frames; returns what they printed.</summary>
        public string Frames(int count) => Session.RunFrames(count);

        /// <summary>Runs a host line of a verb and a point, written with invariant culture.</summary>
        public string Run(string verb, float x, float y, float z) =>
            Run(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3}", verb, x, y, z));

        public string Run(string verb, Vector3 p) => Run(verb, p.x, p.y, p.z);

        /// <summary>Runs frames, step at a time, until done holds; fails after maxFrames.</summary>
        public void Until(Func<bool> done, int maxFrames = 3000, string what = null, int step = 5)
        {
            for (int frames = 0; !done(); frames += step)
            {
                Assert.True(frames < maxFrames, (what ?? "not settled") + " within " + maxFrames + " frames");
                Frames(step);
            }
        }

        /// <summary>Runs frames until the zone of the point has its colliders again (at least 20 frames, at most 600).</summary>
        public void SettleZone(Vector3 point)
        {
            Vector2i zone = ZoneSystem.GetZone(point).ToVector2i();
            for (int i = 0; i < 60; i++)
            {
                Frames(10);
                if (i > 0 && VoxelZone.SimulationStateIn(zone) == TerrainSimulationState.Ready) return;
            }
        }

        public static Vector3 Surface(float x, float z) => new Vector3(x, WorldGenerator.instance.GetHeight(x, z) + 0.5f, z);

        /// <summary>
        /// Digs a shaft 8 m down at (x, z), then a tunnel east of it, one 4 m sphere at a time, and
        /// (with stay) leaves the player at its end; returns the centre of the last sphere.
        /// </summary>
        public Vector3 DigTunnel(float x, float z, int sideCarves, bool stay = true)
        {
            Vector3 at = Surface(x, z);
            Vector3 centre = at;
            for (int i = 0; i < 2 + sideCarves; i++)
            {
                Run("goto", at);
                SettleZone(at);
                Vector3 eye = at + Vector3.up * 1.6f;
                Run("look", i < 2 ? new Vector3(x, at.y - 50f, z + 0.01f) : eye + Vector3.right * 50f);
                Transform cam = GameCamera.instance.transform;
                Assert.True(Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 100f), "no terrain ahead at " + at);
                centre = hit.point;
                Run("voxel_carve 4");
                SettleZone(centre);
                at = i < 2 ? new Vector3(x, centre.y - 3.5f, z) : centre + new Vector3(1f, -1.5f, 0f);
            }
            if (stay)
            {
                Run("goto", at);
                SettleZone(at);
            }
            return centre;
        }

        /// <summary>Starts the start program as a client of this server and runs frames until it has joined.</summary>
        public HostClient StartClient() => new HostClient(this);

        public void Dispose()
        {
            Session.Stop();
            try { Directory.Delete(SaveFolder, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// A second process of the start program, joined to the fixture's server as a client. The
    /// fixture's frames run while the test waits for what the client prints.
    /// </summary>
    public sealed class HostClient : IDisposable
    {
        private readonly HostFixture _host;
        private readonly Process _process;
        private readonly List<string> _output = new List<string>();
        private readonly string _saveFolder = Path.Combine(Path.GetTempPath(), "ralderix-client-" + Guid.NewGuid().ToString("N"));

        public HostClient(HostFixture host)
        {
            _host = host;
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string arg in new[] { typeof(HostSession).Assembly.Location, "--save", _saveFolder, "--connect", "127.0.0.1:" + ZNet.instance.GetListenPort() })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.Add(e.Data ?? ""); };
            _process.ErrorDataReceived += (_, e) => { lock (_output) _output.Add(e.Data ?? ""); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            WaitFor(0, "[Host] world " + HostFixture.WorldName + " started");
        }

        public string Output
        {
            get { lock (_output) return string.Join("\n", _output); }
        }

        /// <summary>Sends the client a line; returns what it printed from then until a line holding until.</summary>
        public string Run(string line, string until)
        {
            int mark;
            lock (_output) mark = _output.Count;
            _process.StandardInput.WriteLine(line);
            return WaitFor(mark, until);
        }

        private string WaitFor(int mark, string until)
        {
            var clock = Stopwatch.StartNew();
            while (true)
            {
                string said;
                lock (_output) said = string.Join("\n", _output.GetRange(mark, _output.Count - mark));
                if (said.Contains(until)) return said;
                Assert.True(clock.Elapsed.TotalSeconds < 120 && !_process.HasExited, "the client did not print '" + until + "':\n" + Output);
                _host.Frames(1);
            }
        }

        /// <summary>Quits the client (killing it if it does not end) and lets the server see it go.</summary>
        public void Dispose()
        {
            if (!_process.HasExited) _process.StandardInput.WriteLine("quit");
            var clock = Stopwatch.StartNew();
            while (!_process.HasExited && clock.Elapsed.TotalSeconds < 30) _host.Frames(1);
            if (!_process.HasExited) _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
            _host.Until(() => ZNet.instance.GetPeers().Count == 0, 300, "the server still holds the client");
            try { Directory.Delete(_saveFolder, true); }
            catch (IOException) { }
        }
    }
}
