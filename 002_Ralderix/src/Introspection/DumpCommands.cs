/*
 * Registers the mod's console commands once the game's terminal initialises, then forwards each
 * command to another class and prints the string that class returns. Most commands take at most
 * one optional numeric argument and fall back to a default when it is missing or fails to parse.
 * The voxel_orphans command goes through OrphanLocationCommands instead. On a server, that class
 * lists location proxy ZDOs with a detected issue, and destroys either a single removable one
 * given by id or every removable one. Before destroying a proxy it first makes this session the
 * proxy's owner, and it gives up on that proxy if the ownership check fails.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using Ralderix.Unity;

namespace Ralderix.Introspection;

/// <summary>
/// Adds the Ralderix commands to the console once it is initialised.
/// </summary>
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class DumpCommands
{
    /// <summary>
    /// Set on the first Postfix run so that later InitTerminal calls do not construct every command
    /// a second time.
    /// </summary>
    private static bool s_registered;

    private static void Postfix()
    {
        if (s_registered) return;
        s_registered = true;

        new Terminal.ConsoleCommand("voxel_skin", "[Ralderix] voxel-skin the zone you are standing in (other skinned zones stay)",
            args => args.Context.AddString(VoxelZone.SkinCurrent()));
        new Terminal.ConsoleCommand("voxel_unskin", "[Ralderix] restore vanilla terrain on the zone you are standing in (AutoSkin re-skins it next frame unless [Debug] AutoSkin=false)",
            args => args.Context.AddString(VoxelZone.UnskinCurrent()));
        new Terminal.ConsoleCommand("voxel_report", "[Ralderix] per-zone voxel/mesh breakdown", args => args.Context.AddString(VoxelZone.Report()));
        new Terminal.ConsoleCommand("voxel_weather",
            "[Ralderix] weather particle culling report (current env, player-column voxel query, per-system cull counters)",
            args => args.Context.AddString(VoxelPrecipitationCuller.Report()));
        new Terminal.ConsoleCommand("voxel_teartest",
            "[Ralderix] spawn a synthetic torn chunk in front of the camera (payload → mesh → physics smoke test, no terrain edit)",
            args => args.Context.AddString(TornChunk.SpawnTest()));
        new Terminal.ConsoleCommand("voxel_carve",
            "[Ralderix] voxel_carve [radius=2] — carve a sphere at the terrain point under the crosshair (fast tunnel digging for the checklist)",
            args =>
            {
                // Args[0] is the command name, so only the first word after it is read. Parsing
                // uses the invariant culture and allows no thousands separators. "voxel_carve 3.5"
                // gives 3.5, while "voxel_carve 3,5" or a bare "voxel_carve" gives 2. Negative
                // values pass through unchanged.
                float r = args.Args.Length > 1
                          && float.TryParse(args.Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                    ? v : 2f;
                args.Context.AddString(VoxelZone.CarveAtCrosshair(r));
            });
        new Terminal.ConsoleCommand("voxel_navdebug",
            "[Ralderix] voxel_navdebug [range=20] — snapshot the nearest living AI's path/navmesh state without poking tiles",
            args =>
            {
                float r = args.Args.Length > 1
                          && float.TryParse(args.Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                    ? v : 20f;
                args.Context.AddString(NavDebug.Capture(r));
            });
        new Terminal.ConsoleCommand("voxel_meshdebug",
            "[Ralderix] voxel_meshdebug [radius=4] — dump pointed-at terrain mesh/SDF structure (radius 1-12 m)",
            args =>
            {
                // No clamping happens here; whatever parses is handed to CaptureAtCrosshair as is.
                float r = args.Args.Length > 1
                          && float.TryParse(args.Args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                    ? v : 4f;
                args.Context.AddString(SeamDebug.CaptureAtCrosshair(r));
            });
        new Terminal.ConsoleCommand(
            "voxel_orphans",
            "[Ralderix] scan or remove abandoned location proxy ZDOs",
            args =>
            {
                // The same text goes to the console and to the plugin log.
                string message = OrphanLocationCommands.Execute(args);
                args.Context.AddString(message);
                Plugin.Log.LogInfo($"[voxel_orphans] {message}");
            },
            false, false, true, false, false, false, null, false, true, false);
    }
}

internal static class OrphanLocationCommands
{
    internal static string Execute(Terminal.ConsoleEventArgs args)
    {
        // All three subcommands read or destroy ZDOs through ZDOMan, so none of them runs unless
        // this instance is a server with the zone and ZDO managers present.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null
            || ZoneSystem.instance == null)
            return "voxel_orphans is available only on a running server world";

        // Argument counts must match exactly, so "voxel_orphans scan extra" gets the usage text.
        // Subcommand names are matched without regard to case.
        if (args.Args.Length == 2
            && string.Equals(args.Args[1], "scan", StringComparison.OrdinalIgnoreCase))
            return Scan();
        if (args.Args.Length == 3
            && string.Equals(args.Args[1], "remove", StringComparison.OrdinalIgnoreCase))
            return Remove(args.Args[2]);
        if (args.Args.Length == 2
            && string.Equals(args.Args[1], "remove_all", StringComparison.OrdinalIgnoreCase))
            return RemoveAll();

        return "usage: voxel_orphans scan | voxel_orphans remove <user:id> | voxel_orphans remove_all";
    }

    /// <summary>
    /// Reports only proxies whose issue is not None, one line each, followed by a summary. For
    /// example, 10 proxies with 3 issues, 2 of them removable, yield three tagged lines and then
    /// "scanned 10 … found 3 issue(s), 2 removable".
    /// </summary>
    private static string Scan()
    {
        var proxies = GetLocationProxies();
        int issues = 0;
        int removable = 0;
        var text = new System.Text.StringBuilder();

        foreach (ZDO proxy in proxies)
        {
            // The first condition rechecks what GetLocationProxies already filtered on; the second
            // skips healthy proxies.
            if (!AuthorityHeadlessExtractor.TryGetLocationProxyIssue(
                    proxy, out var issue, out string description)
                || issue == Ralderix.Core.LocationProxyIssue.None) continue;

            issues++;
            bool canRemove = Ralderix.Core.LocationProxyRepairPolicy.IsRemovable(issue);
            if (canRemove) removable++;
            text.Append(canRemove
                    ? "[removable] "
                    : "[asset repair required] ")
                .Append(description)
                .AppendLine();
        }

        if (issues == 0)
            return $"scanned {proxies.Count} location proxy ZDO(s); no issues found";

        text.Append($"scanned {proxies.Count} location proxy ZDO(s); found {issues} issue(s), " +
                    $"{removable} removable");
        return text.ToString();
    }

    /// <summary>
    /// The checks run in order: parse the id, find the ZDO, confirm it is a location proxy, confirm
    /// it has an issue, and confirm that issue is removable. The first check that fails returns its
    /// message, and nothing is changed.
    /// </summary>
    private static string Remove(string identifier)
    {
        if (!Ralderix.Core.LocationProxyRepairPolicy.TryParseZdoId(
                identifier, out long user, out uint id))
            return $"invalid ZDO ID '{identifier}'; expected <user:id>, for example 1:419659";

        ZDOID zdoId = new ZDOID(user, id);
        ZDO? proxy = ZDOMan.instance.GetZDO(zdoId);
        if (proxy == null || !proxy.IsValid())
            return $"ZDO {zdoId} does not exist";
        if (!AuthorityHeadlessExtractor.TryGetLocationProxyIssue(
                proxy, out var issue, out string description))
            return $"ZDO {zdoId} is not a location proxy";
        if (issue == Ralderix.Core.LocationProxyIssue.None)
            return $"refusing to remove healthy location proxy {zdoId}";
        if (!Ralderix.Core.LocationProxyRepairPolicy.IsRemovable(issue))
            return $"refusing to remove {zdoId}: {description}";

        // DestroyZDO is reached only after IsOwner confirms that this session now owns the proxy.
        proxy.SetOwner(ZDOMan.GetSessionID());
        if (!proxy.IsOwner())
            return $"could not take server ownership of location proxy {zdoId}";
        ZDOMan.instance.DestroyZDO(proxy);
        Plugin.Log?.LogWarning($"operator queued abandoned location proxy removal: {description}");
        return $"queued removal of {description}; save the world after verifying the repair";
    }

    /// <summary>
    /// Applies the same rules as Remove to each proxy without stopping at a failure. Proxies whose
    /// issue is not removable, or whose ownership could not be taken, are counted as kept and
    /// listed with a tag.
    /// </summary>
    private static string RemoveAll()
    {
        var proxies = GetLocationProxies();
        int removed = 0;
        int kept = 0;
        var keptText = new System.Text.StringBuilder();

        foreach (ZDO proxy in proxies)
        {
            if (!AuthorityHeadlessExtractor.TryGetLocationProxyIssue(
                    proxy, out var issue, out string description)
                || issue == Ralderix.Core.LocationProxyIssue.None) continue;
            if (!Ralderix.Core.LocationProxyRepairPolicy.IsRemovable(issue))
            {
                kept++;
                keptText.Append("[asset repair required] ").Append(description).AppendLine();
                continue;
            }
            proxy.SetOwner(ZDOMan.GetSessionID());
            if (!proxy.IsOwner())
            {
                kept++;
                keptText.Append("[ownership failed] ").Append(description).AppendLine();
                continue;
            }
            ZDOMan.instance.DestroyZDO(proxy);
            Plugin.Log?.LogWarning($"operator queued abandoned location proxy removal: {description}");
            removed++;
        }

        var message = new System.Text.StringBuilder();
        message.Append($"queued removal of {removed} abandoned location proxy ZDO(s) " +
                       $"of {proxies.Count} scanned; {kept} kept");
        // The kept list follows only when something was kept; in both cases the save reminder ends
        // up on its own line.
        if (kept > 0) message.AppendLine().Append("kept:").AppendLine().Append(keptText);
        else message.AppendLine();
        message.Append("save the world after verifying the repair");
        return message.ToString();
    }

    /// <summary>
    /// Collects every ZDO that the extractor recognises as a location proxy, including healthy
    /// ones, so the counts above cover all proxies. It sorts them by user and then by id, so 1:5
    /// comes before 1:12, which comes before 2:1, and output order stays stable.
    /// </summary>
    private static System.Collections.Generic.List<ZDO> GetLocationProxies()
    {
        var proxies = new System.Collections.Generic.List<ZDO>();
        foreach (ZDO proxy in ZDOMan.instance.m_objectsByID.Values)
        {
            if (AuthorityHeadlessExtractor.TryGetLocationProxyIssue(
                    proxy, out _, out _))
                proxies.Add(proxy);
        }
        proxies.Sort((left, right) =>
        {
            int byUser = left.m_uid.UserID.CompareTo(right.m_uid.UserID);
            return byUser != 0 ? byUser : left.m_uid.ID.CompareTo(right.m_uid.ID);
        });
        return proxies;
    }
}
