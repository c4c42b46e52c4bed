using TamedCreatureXP.Example;
using Xunit;
using static TamedCreatureXP.Tests.Game;

namespace TamedCreatureXP.Tests
{
    /// <summary>The rules the XP jobs rest on: thresholds, multipliers, victim XP and who may gain it.</summary>
    public class RuleTests
    {
        public RuleTests() => Load();

        [Fact]
        public void Thresholds_SetTheRequiredXPAndTheMaxLevel()
        {
            try
            {
                Assert.Equal((0, 700, 8000, 0, 6), (Plugin.GetRequiredXP(1), Plugin.GetRequiredXP(2), Plugin.GetRequiredXP(6), Plugin.GetRequiredXP(7), Plugin.GetEffectiveMaxLevel()));
                // A 7+ threshold counts only above the one before it, and a missing level ends the scan.
                Plugin.HigherLevelThresholds.Value = "7=9000;8=12000;10=20000";
                Assert.Equal((9000, 12000, 8), (Plugin.GetRequiredXP(7), Plugin.GetRequiredXP(8), Plugin.GetConfiguredMaxLevel()));
                Plugin.HigherLevelThresholds.Value = "7=8000;8=12000";
                Assert.Equal((0, 6), (Plugin.GetRequiredXP(7), Plugin.GetConfiguredMaxLevel()));
                Plugin.HigherLevelThresholds.Value = "7=9000;8=12000";
                Plugin.MaxLevel.Value = 7;
                Assert.Equal(7, Plugin.GetEffectiveMaxLevel());
                Character capped = null, jumper = null;
                Run(() => { capped = Tame(level: 7, xp: 9500); Kill(capped, "Boar"); jumper = Tame(); Plugin.AddXP(jumper, null, 8500); });
                // A tame at the cap gains nothing; one award can pass several thresholds.
                Assert.Equal(9500, XP(capped));
                Assert.Equal(6, jumper.GetLevel());
            }
            finally { Plugin.HigherLevelThresholds.Value = ""; Plugin.MaxLevel.Value = 100; }
        }

        [Fact]
        public void Multipliers_ComeFromTheTameTheVictimAndTheVictimsLevel()
        {
            Character boar = null, troll = null, overridden = null;
            try
            {
                Run(() =>
                {
                    boar = Tame("Boar"); Kill(boar, "TrollFrost");
                    troll = Tame("Troll"); Kill(troll, "TrollFrost", 5);
                    Plugin.CreatureMultipliers.Value = "boar=2"; Plugin.VictimMultipliers.Value = "TrollFrost=1.5";
                    overridden = Tame("Boar"); Kill(overridden, "TrollFrost");
                });
            }
            finally { Plugin.CreatureMultipliers.Value = Plugin.VictimMultipliers.Value = ""; }
            // 50 x 1.25 for a common tame, rounded up; 50 x 0.8 for a tough one x2 for a victim
            // level clamped to 3; overrides replace the tame's tier and scale the victim.
            Assert.Equal((63, 80, 150), (XP(boar), XP(troll), XP(overridden)));
        }

        [Fact]
        public void VictimXP_UsesTheTableWhereAZeroEntryMeansNoXPElseTheFallbackWithOneWarning()
        {
            Character zero = null, unmapped = null;
            var log = Run(() =>
            {
                zero = Tame(); Kill(zero, "Neck");
                unmapped = Tame(); Kill(unmapped, "Greyling"); Kill(unmapped, "Greyling");
            });
            Assert.Equal((0, 2 * Plugin.XPPerKill.Value), (XP(zero), XP(unmapped)));
            Assert.Equal(1, Count(log, "No per-creature XP entry for victim prefab 'Greyling'"));
        }

        [Fact]
        public void OnlyAllowedTamesGainXP()
        {
            Character boss = null, wild = null;
            try
            {
                Plugin.BossesAllowed.Value = false;
                Run(() =>
                {
                    boss = Tame("Eikthyr"); boss.m_boss = true; Kill(boss, "Boar");
                    wild = World.Spawn("Wolf", false); Kill(wild, "Boar");
                });
            }
            finally { Plugin.BossesAllowed.Value = true; }
            Assert.Equal((0, 0), (XP(boss), XP(wild)));
        }
    }
}
