// Stand-in start program for the game process: one game session (plug-in load, world, local player, frames, the player's lines); not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Starts the game's part around the plug-in and drives it: Start, then Run one line at a time,
    /// then Stop. Everything printed (log lines, console output, messages) is echoed by the
    /// stand-in itself and also kept in Log, so Run returns what its line printed.
    /// </summary>
    public sealed class HostSession
    {
        public const float FrameSeconds = 1f / 30f;
        public const int ActionFrames = 5;
        public const int MaxStartFrames = 3000;

        private readonly List<string> _log = new List<string>();
        private Action<string> _terminalOutput;
        private Action<MessageHud.MessageType, string> _messageOutput;
        private GameObject _pluginObject;

        public HostSession(string worldName, string saveFolder)
        {
            WorldName = worldName;
            SaveFolder = Path.GetFullPath(saveFolder);
        }

        public string WorldName { get; }
        public string SaveFolder { get; }
        /// <summary>A server listens for clients on this port (0: one the system hands out); -1 for none.</summary>
        public int ListenPort { get; set; } = -1;
        /// <summary>A server with no local player.</summary>
        public bool Dedicated { get; set; }
        /// <summary>HOST:PORT of the server this session joins as a client; null for a server.</summary>
        public string ConnectAddress { get; set; }
        /// <summary>Each frame takes at least its real time, as the game's do, so that a peer keeps pace.</summary>
        public bool Paced { get; set; }
        private readonly System.Diagnostics.Stopwatch _frameClock = System.Diagnostics.Stopwatch.StartNew();
        public BaseUnityPlugin Plugin { get; private set; }
        public bool Running { get; private set; }
        public string ConfigFilePath => Plugin != null ? Plugin.Config.ConfigFilePath : null;

        /// <summary>Every line printed since this session object was made (across restarts).</summary>
        public IReadOnlyList<string> Log
        {
            get { lock (_log) return _log.ToArray(); }
        }

        public int LogCount
        {
            get { lock (_log) return _log.Count; }
        }

        /// <summary>The lines printed since the log held mark lines, joined by newlines.</summary>
        public string LogSince(int mark)
        {
            lock (_log) return string.Join("\n", _log.Skip(mark));
        }

        public void Start()
        {
            if (Running) throw new InvalidOperationException("the session runs already");
            Running = true;
            Capture();
            var clock = System.Diagnostics.Stopwatch.StartNew();

            // 1. The plug-in, as BepInEx loads it: its config under the save folder, then Awake.
            Paths.ConfigPath = Path.Combine(SaveFolder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            Type pluginType = FindPluginType(Path.Combine(AppContext.BaseDirectory, "Ralderix.dll"));
            _pluginObject = new GameObject("BepInEx_Manager");
            Plugin = (BaseUnityPlugin)_pluginObject.AddComponent(pluginType);

            // 2. The vanilla content and the world's systems, then Jotunn's events and the console.
            VanillaContent.Setup();
            if (ConnectAddress == null) ZNet.SetServerWorld(WorldName, SaveFolder);
            ZNet.SetNetwork(ListenPort, Dedicated, ConnectAddress);
            var scene = new GameObject("_NetScene");
            scene.AddComponent<ZNetScene>();
            scene.AddComponent<ZoneSystem>();
            scene.AddComponent<ClutterSystem>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.RaiseItemsRegistered();
            Terminal.InitTerminal();

            // 3. The world (the saved one when there is one, or the server's for a client) and the local player.
            new GameObject("_ZNet").AddComponent<ZNet>();
            string refused = ZNet.instance.m_connectionError;
            if (refused != null)
            {
                Stop();
                throw new InvalidOperationException(refused);
            }
            if (ZNet.instance.IsServer()) ZNet.instance.ServerLoadWorld();
            var profile = new PlayerProfile(Path.Combine(SaveFolder, "characters", WorldName + ".fch"));
            profile.Load();
            VanillaContent.StartGame(profile);

            // 4. Frames until the player stands in the world with the zones around loaded.
            int frames = 0;
            while (!Ready())
            {
                if (++frames > MaxStartFrames || ZNet.instance.m_lostServer)
                {
                    Stop();
                    throw new InvalidOperationException(frames > MaxStartFrames
                        ? "the local player did not spawn within " + MaxStartFrames + " frames" : "the server closed the connection");
                }
                RunFrame();
            }
            Print("[Host] world " + ZNet.m_world.m_name + " started in " + frames + " frame(s), " + clock.ElapsedMilliseconds + " ms; "
                + (Player.m_localPlayer != null ? "player at " + Format(Player.m_localPlayer.transform.position) : "dedicated, no local player")
                + (ZNet.instance.GetListenPort() >= 0 ? "; listening on 127.0.0.1:" + ZNet.instance.GetListenPort() : "")
                + (ZNet.instance.IsServer() ? "" : "; joined " + ConnectAddress));
        }

        // The local player exists and every zone of the active area around it is loaded (a
        // dedicated server: the world is loaded).
        private static bool Ready()
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return ZNet.instance.m_worldLoaded;
            Player player = Player.m_localPlayer;
            ZoneSystem zones = ZoneSystem.instance;
            if (player == null || zones == null) return false;
            Vector2i centre = ZoneSystem.GetZone(player.transform.position).ToVector2i();
            for (int y = -zones.m_activeArea; y <= zones.m_activeArea; y++)
                for (int x = -zones.m_activeArea; x <= zones.m_activeArea; x++)
                    if (!zones.IsZoneLoaded(new Vector2i(centre.x + x, centre.y + y))) return false;
            return true;
        }

        private static Type FindPluginType(string path)
        {
            Assembly assembly = Assembly.LoadFrom(path);
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            Type found = types.FirstOrDefault(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                && t.GetCustomAttribute<BepInPlugin>() != null);
            return found ?? throw new InvalidOperationException("no [BepInPlugin] class in " + path);
        }

        /// <summary>Runs one line (a host line or a console line) and returns what it printed.</summary>
        public string Run(string line)
        {
            int mark = LogCount;
            string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return string.Empty;
            if (words[0] == "quit")
            {
                Stop();
                return LogSince(mark);
            }
            if (!Running) throw new InvalidOperationException("the session is not running");
            Player player = Player.m_localPlayer;
            switch (words[0])
            {
                case "frames":
                    RunFrames(words.Length > 1 && int.TryParse(words[1], out int count) ? count : 1);
                    return LogSince(mark);
                case "save":
                    Save();
                    return LogSince(mark);
                case "goto" when TryPoint(words, out Vector3 target) && player != null:
                    player.transform.position = target;
                    if (player.m_body != null)
                    {
                        player.m_body.position = target;
                        player.m_body.linearVelocity = Vector3.zero;
                    }
                    // As a teleport does, the player's ZDO moves along (so the scene keeps the player)
                    // and the area is loaded before the player goes on.
                    if (player.m_nview != null && player.m_nview.IsValid()) player.m_nview.GetZDO().SetPosition(target);
                    ZoneSystem.instance?.LoadZonesAround(target);
                    Print("[Host] player at " + Format(target));
                    break;
                case "look" when TryPoint(words, out Vector3 point) && GameCamera.instance != null:
                    GameCamera.instance.LookAt(point);
                    player?.FaceLookDirection();
                    Print("[Host] looking at " + Format(point));
                    break;
                case "equip" when words.Length > 1 && player != null:
                    Print(player.EquipItemByName(words[1]) ? "[Host] equipped " + words[1] : "[Host] no item " + words[1]);
                    break;
                case "select" when words.Length > 1 && player != null:
                    Print(player.SelectPiece(words[1]) ? "[Host] selected " + words[1] : "[Host] no piece " + words[1] + " in the equipped tool's table");
                    break;
                case "craft" when words.Length > 1 && player != null:
                    Print("[Host] " + player.Craft(words[1]));
                    break;
                case "scroll" when words.Length > 1 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float delta):
                    // The mouse wheel turns for one frame; with "run", Run (Shift) is held meanwhile.
                    bool run = words.Length > 2 && words[2] == "run";
                    if (run) ZInput.SetButton("Run", true);
                    ZInput.SetMouseScrollWheel(delta);
                    RunFrames(ActionFrames);
                    if (run) ZInput.SetButton("Run", false);
                    return LogSince(mark);
                case "attack":
                case "place":
                    // The game's primary button: a build tool places its selected piece, another tool swings.
                    // `attack run` holds the Run button through that frame, as a player swinging while running.
                    if (words.Length > 1 && words[1] == "run") ZInput.PressButton("Run");
                    ZInput.PressButton("Attack");
                    break;
                case "hold" when words.Length > 1:
                case "release" when words.Length > 1:
                case "press" when words.Length > 1:
                    // A game button kept down (hold … release, e.g. Attack to drag) or down for one frame.
                    if (words[0] == "press") ZInput.PressButton(words[1]);
                    else ZInput.SetButton(words[1], words[0] == "hold");
                    Print("[Host] " + words[0] + " " + words[1]);
                    break;
                case "goto":
                case "look":
                    Print("[Host] " + words[0] + " takes X Y Z and needs the local player");
                    return LogSince(mark);
                case "equip":
                case "select":
                case "craft":
                    Print("[Host] " + words[0] + " takes a NAME and needs the local player");
                    return LogSince(mark);
                default:
                    // The console, as the in-game one: its commands, else its usual answer.
                    VanillaContent.Terminal.TryRunCommand(line.Trim());
                    break;
            }
            RunFrames(ActionFrames);
            return LogSince(mark);
        }

        public string RunFrames(int count)
        {
            int mark = LogCount;
            for (int i = 0; i < count && Running; i++)
            {
                RunFrame();
                if (ZNet.instance == null || !ZNet.instance.m_lostServer) continue;
                Print("[Host] the server closed the connection");
                Stop();
            }
            return LogSince(mark);
        }

        private void RunFrame()
        {
            StandInLoop.RunFrame(FrameSeconds);
            if (!Paced) return;
            int wait = (int)(FrameSeconds * 1000f - _frameClock.ElapsedMilliseconds);
            if (wait > 0) System.Threading.Thread.Sleep(wait);
            _frameClock.Restart();
        }

        /// <summary>Stores the player's logout point and writes the world, as the game's save does.</summary>
        public void Save()
        {
            Game.instance?.SavePlayerProfile(true);
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                Print("[Host] saved the player profile; the server saves the world");
                return;
            }
            string file = ZNet.m_world.GetDBPath();
            DateTime written = File.GetLastWriteTimeUtc(file);
            ZNet.instance?.SaveWorld(true);
            Print(File.GetLastWriteTimeUtc(file) != written
                ? "[Host] saved world " + WorldName + " to " + Path.GetDirectoryName(file)
                : "[Host] world " + WorldName + " not saved: " + file + " stayed as it was");
        }

        /// <summary>
        /// Quits as the game does: the profile keeps the logout point, the world is saved and
        /// closed, then every object is destroyed (the plug-in last, so its OnDestroy unpatches
        /// after the game's objects went) and the stand-in's statics are reset for a next Start.
        /// </summary>
        public void Stop()
        {
            if (!Running) return;
            string world = ZNet.m_world != null ? ZNet.m_world.m_name : WorldName;
            Game.instance?.SavePlayerProfile(true);
            StandInLoop.SendApplicationQuit();
            ZNet.instance?.Shutdown(true);
            StandInProcess.DestroyAllGameObjects(_pluginObject);
            UnityEngine.Object.DestroyImmediate(_pluginObject);
            StandInProcess.Reset();
            Print("[Host] world " + world + " shut down");
            Release();
            _pluginObject = null;
            Plugin = null;
            Running = false;
        }

        private static bool TryPoint(string[] words, out Vector3 point)
        {
            point = Vector3.zero;
            if (words.Length < 4) return false;
            var values = new float[3];
            for (int i = 0; i < 3; i++)
                if (!float.TryParse(words[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Vector3(values[0], values[1], values[2]);
            return true;
        }

        private static string Format(Vector3 p) =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1:0.##} {2:0.##}", p.x, p.y, p.z);

        // --- What the game prints ---

        private void Capture()
        {
            ManualLogSource.MessageLogged += OnLogged;
            Application.logMessageReceived += OnUnityLog;
            _terminalOutput = Terminal.Output;
            Terminal.Output = text =>
            {
                _terminalOutput?.Invoke(text);
                Record(text);
            };
            _messageOutput = MessageHud.Output;
            MessageHud.Output = (type, text) =>
            {
                _messageOutput?.Invoke(type, text);
                Record("[" + type + "] " + text);
            };
        }

        private void Release()
        {
            ManualLogSource.MessageLogged -= OnLogged;
            Application.logMessageReceived -= OnUnityLog;
            Terminal.Output = _terminalOutput;
            MessageHud.Output = _messageOutput;
        }

        private void OnLogged(object sender, LogEventArgs args) => Record(args.ToString());

        private void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            string level = type == LogType.Log ? "Info" : type == LogType.Warning ? "Warning" : "Error";
            Record("[" + level + ": Unity Log] " + condition + (string.IsNullOrEmpty(stackTrace) ? string.Empty : "\n" + stackTrace));
        }

        // The host's own lines: printed, and kept like the game's.
        private void Print(string text)
        {
            Console.WriteLine(text);
            Record(text);
        }

        private void Record(string text)
        {
            lock (_log) _log.AddRange((text ?? string.Empty).Split('\n'));
        }
    }
}
