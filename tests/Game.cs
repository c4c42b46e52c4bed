/*
 * Sets up one shared game world for every test class: the static constructor writes an
 * older-version config into a fresh temporary folder, starts the world with the plug-in next to an
 * empty Wizardry plug-in, and steps it once. Test classes call Load, which only forces that
 * constructor to run first. Run clears non-player creatures and captures what an action prints,
 * while the other helpers spawn tames and victims and read or write the XP a creature keeps in its
 * ZDO under "TamedCreatureXP.XP". The assembly attribute makes tests run one at a time, since they
 * share this world.
 */
using System;
using System.IO;
using BepInEx;
using TamedCreatureXP.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TamedCreatureXP.Tests
{
    /// <summary>
    /// Has no behaviour. Its presence at start is what the Wizardry test in JobTests relies on.
    /// </summary>
    [BepInPlugin("test.Wizardry", "Wizardry", "1.0.0")]
    public class WizardryPlugin : BaseUnityPlugin { }

    /// <summary>
    /// Loads the plug-in once per run (Harmony patches are global), after a Wizardry plug-in, in a
    /// temporary config folder whose file holds settings written by an older version.
    /// </summary>
    internal static class Game
    {
        internal static readonly string ConfigFile;

        static Game()
        {
            // A new GUID per run keeps each run's config file apart from earlier runs.
            var folder = Path.Combine(Path.GetTempPath(), "TamedCreatureXP-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            ConfigFile = Path.Combine(folder, Plugin.PluginGuid + ".cfg");
            // JobTests expects these values back changed or kept: 999 becomes 700, heal 50 becomes
            // 250, the 2 second shield stays, and the victim list gains further prefabs.
            File.WriteAllText(ConfigFile, "[XP]\nXP To Level 2 = 999\nDefeated Creature XP = Boar=9;Neck=0;\n[Level Up Bonus]\nHeal Amount = 50\nShield Duration Seconds = 2\n[Display]\nFrench Interface = false\n");
            World.Start(folder, typeof(WizardryPlugin));
            Host.Step(0.1f);
        }

        /// <summary>
        /// The body is empty because calling it is enough to guarantee that the static constructor
        /// has run.
        /// </summary>
        internal static void Load() { }

        /// <summary>Clears the world of creatures, then runs the action and returns what it printed.</summary>
        internal static string Run(Action action)
        {
            // Unity defers Destroy, so the step below lets the removals happen before the action
            // runs.
            foreach (var character in CreatureCape.SnapshotCharacters()) if (character != World.Player) UnityEngine.Object.Destroy(character.gameObject);
            Host.Step(0.1f);
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            // The console is restored even if the action throws, in which case the exception
            // propagates and nothing is returned.
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        internal static Character Tame(string prefab = "Wolf", int level = 1, int xp = 0)
        {
            var tame = World.Spawn(prefab, true, level);
            Zdo(tame).Set("TamedCreatureXP.XP", xp);
            return tame;
        }

        internal static void Kill(Character killer, string victim, int level = 1) => World.Hit(killer, World.Spawn(victim, false, level), 10000f);

        internal static ZDO Zdo(Character creature) => creature.GetComponent<ZNetView>().GetZDO();

        internal static int XP(Character creature) => Zdo(creature).GetInt("TamedCreatureXP.XP");

        /// <summary>
        /// Counts occurrences that do not overlap: "aXbXc" split on "X" gives three pieces, so 2;
        /// text without the part gives 0.
        /// </summary>
        internal static int Count(string text, string part) => text.Split(part).Length - 1;
    }
}
