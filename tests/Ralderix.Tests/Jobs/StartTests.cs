/*
 * Checks that the host started the plug-in fully. The load line must be in the log, every patch
 * method the plug-in declares must be applied by Harmony under the plug-in's id, the config file
 * must hold its sections and the console help must list the voxel commands. Applied and declared
 * patches are matched by metadata token within the plug-in's own module, so overloads with the
 * same name are told apart.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Ralderix.Tests.Jobs
{
    /// <summary>Job 1 at start (issue 5): the host loads the plug-in as BepInEx does.</summary>
    [Collection("Host")]
    public sealed class StartTests
    {
        private readonly HostFixture _host;

        public StartTests(HostFixture host) => _host = host;

        [Fact]
        public void PluginLoadsPatchesBindsConfigAndRegistersCommands()
        {
            Assert.Contains(_host.Session.Log, line => line.EndsWith("Ralderix 0.1.6 loaded."));

            // Every patch method the mod declares is applied under its Harmony id.
            Assembly mod = typeof(Plugin).Assembly;
            // Collects the tokens of every applied prefix, postfix, finalizer and transpiler,
            // keeping only those owned by the plug-in's id and defined in its own module.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Finalizers).Concat(info.Transpilers))
                .Where(patch => patch.owner == Plugin.PluginGuid && patch.PatchMethod.Module == mod.ManifestModule)
                .Select(patch => patch.PatchMethod.MetadataToken).ToHashSet();
            // Declared patches are the static methods that IsPatchMethod accepts; DeclaredOnly
            // keeps an inherited method from being counted twice.
            var declared = mod.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(IsPatchMethod).ToList();
            Assert.NotEmpty(declared);
            Assert.All(declared, method => Assert.True(applied.Contains(method.MetadataToken), method.DeclaringType + "." + method.Name + " is not applied"));

            string config = File.ReadAllText(_host.Session.ConfigFilePath);
            foreach (string section in new[] { "Game balance", "Visuals", "UndergroundBiome", "Hoe", "Carver", "Debug", "Diagnostics", "About" })
                Assert.Contains("[" + section + "]", config);
            // At least one numbered Hoe.Level section must start a line.
            Assert.Matches(new Regex(@"^\[Hoe\.Level \d+\]", RegexOptions.Multiline), config);

            string help = _host.Run("help");
            // Help lists each command as its name followed by " - ".
            foreach (string command in new[] { "voxel_skin", "voxel_unskin", "voxel_report", "voxel_weather", "voxel_teartest",
                         "voxel_carve", "voxel_navdebug", "voxel_meshdebug", "voxel_orphans" })
                Assert.Contains(command + " - ", help);
        }

        /// <summary>
        /// A method counts as a patch if it carries a Harmony patch attribute, or if its class
        /// carries HarmonyPatch and the method uses one of the four conventional names.
        /// </summary>
        private static bool IsPatchMethod(MethodInfo method) =>
            method.IsDefined(typeof(HarmonyPrefix)) || method.IsDefined(typeof(HarmonyPostfix))
            || method.IsDefined(typeof(HarmonyFinalizer)) || method.IsDefined(typeof(HarmonyTranspiler))
            || (method.DeclaringType.IsDefined(typeof(HarmonyPatch))
                && method.Name is "Prefix" or "Postfix" or "Finalizer" or "Transpiler");
    }
}
