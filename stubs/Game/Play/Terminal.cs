// Stand-in for Valheim's Terminal (the in-game console: its command table, its own commands and its output); not the game's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static bool m_terminalInitialized;
    public static Terminal instance;

    // Where console output goes; the stand-in prints it.
    public static Action<string> Output = text => System.Console.WriteLine(text);

    public List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    // Constructing a command registers it under its name, replacing an earlier one.
    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent Action;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool IsSecret;
        public bool AllowInDevBuild;
        public bool OnlyAdmin;
        public ConsoleOptionsFetcher OptionsFetcher;
        public bool AlwaysRefreshTabOptions;
        public bool RemoteCommand;
        public bool OnlyInGame;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
            bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
            bool onlyAdmin = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false,
            bool remoteCommand = false, bool onlyInGame = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            Action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            IsSecret = isSecret;
            AllowInDevBuild = allowInDevBuild;
            OnlyAdmin = onlyAdmin;
            OptionsFetcher = optionsFetcher;
            AlwaysRefreshTabOptions = alwaysRefreshTabOptions;
            RemoteCommand = remoteCommand;
            OnlyInGame = onlyInGame;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => Action?.Invoke(args);
    }

    public void Awake()
    {
        instance = this;
        InitTerminal();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Registers the console's own commands, once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("help", "Shows a list of console commands", args => args.Context.ListCommands());
        new ConsoleCommand("spawn", "[prefab] [count] - spawns prefabs in front of the player", args => args.Context.Spawn(args), true);
        new ConsoleCommand("env", "[env] - forces an environment; without a name the weather decides again", args =>
        {
            if (EnvMan.instance == null) return;
            EnvMan.instance.m_debugEnv = args.Args.Length > 1 ? args.Args[1] : "";
            args.Context.AddString("Environment: " + (args.Args.Length > 1 ? args.Args[1] : "weather"));
        }, true);
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Output?.Invoke(text);
    }

    // Runs a console line: its first word selects the command.
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Args.Length == 0) return;
        // Every registered command runs here: IsCheat, OnlyServer, OnlyAdmin and the other flags
        // are never checked, and skipAllowedCheck is ignored. The game refuses a cheat command
        // until devcommands is turned on.
        if (commands.TryGetValue(args.Args[0], out ConsoleCommand command))
            command.RunAction(args);
        else if (!silentFail)
            AddString("Unknown command " + args.Args[0]);
    }

    public void ListCommands()
    {
        var names = new List<string>(commands.Keys);
        names.Sort(StringComparer.Ordinal);
        var text = new StringBuilder();
        foreach (string name in names)
        {
            if (commands[name].IsSecret) continue;
            if (text.Length > 0) text.Append('\n');
            text.Append(name).Append(" - ").Append(commands[name].Description);
        }
        AddString(text.ToString());
    }

    // spawn PREFAB [count]: places the prefab a little in front of the player.
    public void Spawn(ConsoleEventArgs args)
    {
        if (args.Args.Length < 2) return;
        string name = args.Args[1];
        int count = 1;
        if (args.Args.Length > 2) int.TryParse(args.Args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
        Player player = Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null || player == null)
        {
            AddString("Missing object " + name);
            return;
        }
        Vector3 front = player.transform.position + player.transform.forward * 2f + Vector3.up;
        for (int i = 0; i < count; i++)
        {
            Vector3 offset = count > 1 ? UnityEngine.Random.insideUnitSphere * 0.5f : Vector3.zero;
            GameObject spawned = Instantiate(prefab, front + offset, Quaternion.identity);
            ItemDrop item = spawned.GetComponent<ItemDrop>();
            if (item != null) ItemDrop.OnCreateNew(item);
        }
        AddString("Spawning object " + name);
    }
}
