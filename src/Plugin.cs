/*
 * Gives tamed creatures experience and levels. Awake binds bilingual settings, runs one-time
 * config migrations, applies Harmony patches and tries to hook the optional PortablePals API;
 * Update keeps retrying that hook and drives periodic backpack and cape work. GetXPRecipients
 * combines a victim's final attacker with the tamed creatures logged by RecordAssistDamage, and
 * AddXP turns the victim's configured XP into a scaled award for each. XP, level and a shield
 * expiry live on the creature's networked ZDO under TamedCreatureXP.* keys, so writes happen only
 * after ownership is held. A level-up raises the level, starts timed healing and stamps an
 * immunity window that IsLevelUpShieldActive reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TamedCreatureXP
{
    /// <summary>
    /// The hard dependency makes BepInEx refuse to load this plugin unless the Jotunn plugin is
    /// present.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID, so every patch applied through _harmony is
        /// registered under this string.
        /// </summary>
        public const string PluginGuid = "ElraRen.TamedCreatureXP";
        public const string PluginName = "Tamed Creature XP - Level Up";
        public const string PluginVersion = "0.6.0";
        /// <summary>
        /// Set first in Awake; BindSetting and BindHiddenSetting bind through Instance.Config, so
        /// no setting can be bound before this assignment.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource ModLog;
        /// <summary>
        /// Kept after Awake because Update and TrySetupPortablePals apply more patches later
        /// through the same instance.
        /// </summary>
        private Harmony _harmony;
        /// <summary>
        /// Becomes true after one setup attempt that found the API type, whether patching worked or
        /// threw, which stops the two-second retries in Update.
        /// </summary>
        private bool _portablePalsPatched;
        /// <summary>
        /// Countdown in seconds between PortablePals setup retries; it starts at zero, so the first
        /// Update frame retries at once.
        /// </summary>
        private float _portablePalsRetryTimer;
        /// <summary>
        /// Countdown for the three-second backpack and cape maintenance pass in Update.
        /// </summary>
        private float _backpackUpdateTimer;
        /// <summary>
        /// Decided once in Awake, before any binding, because the Wizardry XP setting is bound only
        /// when this is true and GetVictimXP reads that list only then.
        /// </summary>
        private static bool WizardryDetected;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> XPPerKill;
        internal static ConfigEntry<int> MaxLevel;
        internal static ConfigEntry<int> XPLevel2;
        internal static ConfigEntry<int> XPLevel3;
        internal static ConfigEntry<int> XPLevel4;
        internal static ConfigEntry<int> XPLevel5;
        internal static ConfigEntry<int> XPLevel6;
        /// <summary>
        /// Persisted migration marker; the steps in Awake run while its value is below their step
        /// number, then raise it and save so each step runs once per config file.
        /// </summary>
        private static ConfigEntry<int> ProgressionDefaultsVersion;
        /// <summary>
        /// Separate marker for the level-up bonus migration, which runs while the stored value is
        /// below 3.
        /// </summary>
        private static ConfigEntry<int> LevelUpBonusDefaultsVersion;
        internal static ConfigEntry<string> HigherLevelThresholds;
        internal static ConfigEntry<bool> BossesAllowed;
        internal static ConfigEntry<bool> AwardXPForAssistDamage;
        internal static ConfigEntry<bool> ShowXPGained;
        internal static ConfigEntry<bool> ShowLevelUp;
        internal static ConfigEntry<bool> ShowProgress;
        /// <summary>
        /// Display preference for star counts on hover names; nothing in this class reads it.
        /// </summary>
        internal static ConfigEntry<bool> ShowStarsAboveVanillaCap;
        internal static ConfigEntry<string> CreatureMultipliers;
        internal static ConfigEntry<string> VictimMultipliers;
        internal static ConfigEntry<string> VictimXPValues;
        internal static ConfigEntry<string> WizardryVictimXPValues;
        internal static ConfigEntry<bool> ShowCreatureStatusOnHover;
        internal static ConfigEntry<bool> FrenchInterface;
        internal static ConfigEntry<int> LevelUpHealAmount;
        internal static ConfigEntry<float> LevelUpShieldSeconds;
        internal static ConfigEntry<KeyboardShortcut> OpenBackpackKey;
        /// <summary>
        /// Persisted unlock flags are hidden settings, so they survive restarts and are not shown
        /// in settings lists.
        /// </summary>
        internal static ConfigEntry<bool> BackpackUnlocked;
        internal static ConfigEntry<bool> XPBoostCapeUnlocked;
        internal static ConfigEntry<bool> Level6AchievementUnlocked;
        /// <summary>
        /// Raised only inside SafeName while it calls GetHoverName, and cleared in a finally block,
        /// so any reader sees it true only during that call.
        /// </summary>
        internal static bool SuppressNameDecorations;
        /// <summary>
        /// Keyed weakly by victim, so an entry does not keep a victim object alive; each entry
        /// lists the tamed creatures that damaged that victim.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, AssistDamageData> AssistDamageByVictim = new ConditionalWeakTable<Character, AssistDamageData>();
        private sealed class AssistDamageData
        {
            /// <summary>
            /// Keyed by Unity instance ID, so repeated hits by the same creature leave one entry
            /// that points at that creature.
            /// </summary>
            public readonly Dictionary<int, Character> Contributors = new Dictionary<int, Character>();
        }
        /// <summary>
        /// Holds both language variants for one setting together with the attributes object that
        /// was passed to its ConfigDescription, so RefreshConfigLanguage can swap text in place
        /// without rebinding.
        /// </summary>
        private sealed class LocalizedConfigSetting
        {
            public ConfigurationManagerAttributes Attributes;
            public string EnglishName;
            public string FrenchName;
            public string EnglishCategory;
            public string FrenchCategory;
            public string EnglishDescription;
            public string FrenchDescription;
        }
        /// <summary>
        /// Settings UIs that follow the BepInEx configuration-manager convention read these public
        /// fields by name from a description's tags; Browsable set to false hides an entry.
        /// </summary>
        private sealed class ConfigurationManagerAttributes
        {
            public string DispName;
            public string Category;
            public string Description;
            public bool? Browsable;
        }
        /// <summary>
        /// Filled only by BindSetting; hidden settings bound through BindHiddenSetting or
        /// Config.Bind have no entry and are never relabelled.
        /// </summary>
        private static readonly List<LocalizedConfigSetting> LocalizedConfigSettings = new List<LocalizedConfigSetting>();
        /// <summary>
        /// Victim prefab names already warned about, compared without case, so GetVictimXP logs
        /// each unmapped prefab once per session.
        /// </summary>
        private static readonly HashSet<string> UnmappedVictimPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Binding order matters: the victim XP list is bound before EnsureKnownPrefabXP edits it,
        /// and each migration block runs right after the entries it rewrites are bound.
        /// </summary>
        void Awake()
        {
            Instance = this;
            ModLog = BepInEx.Logging.Logger.CreateLogSource(PluginName);
            // ModLog was created on the line above, so a failure inside detection can already be
            // logged.
            WizardryDetected = DetectWizardryPlugin();
            Enabled = BindSetting("General", "Enabled", true, "Enabled", "Activé", "Enable tamed creature XP.", "Active les gains d'XP des créatures apprivoisées.");
            XPPerKill = BindSetting("Advanced XP", "XP Per Kill", 25, "XP Per Kill", "XP de secours par élimination", "Fallback XP for a creature without a per-creature XP entry.", "XP de secours si une créature n'a pas de valeur individuelle.");
            CreatureMultipliers = BindSetting("XP", "Creature Multipliers", string.Empty, "Creature Multipliers", "Multiplicateurs des créatures apprivoisées", "Built-in progression rates vary by creature difficulty: common tames gain XP faster, tougher and boss tames slower. Enter a prefab override here, e.g. Boar=1.5;Troll=0.8.", "La progression intégrée varie selon la difficulté : les créatures faciles gagnent de l'XP plus vite, les créatures difficiles et les boss plus lentement. Indique ici une valeur pour remplacer le taux d'un préfab, ex. Boar=1.5;Troll=0.8.");
            VictimMultipliers = BindSetting("XP", "Defeated Creature Multipliers", string.Empty, "Defeated Creature Multipliers", "Multiplicateurs des cibles vaincues", "Optional multipliers by defeated creature, e.g. Troll=2;Eikthyr=4.", "Multiplicateurs selon la créature vaincue, ex. Troll=2;Eikthyr=4.");
            // An existing config keeps its stored value here; the default string applies only when
            // the key is absent.
            VictimXPValues = BindSetting("XP", "Defeated Creature XP", GetDefaultVictimXPValues(), "Defeated Creature XP", "XP par créature vaincue", "Base XP awarded for each vanilla creature at level 1. Format: Prefab=XP;Prefab=XP. Other creatures use XP Per Kill.", "XP de base accordée pour chaque créature vanilla de niveau 1. Format : Préfab=XP;Préfab=XP. Les autres créatures utilisent XP par élimination.");
            // Newly confirmed vanilla prefabs; users preserve any previous values exactly.
            EnsureKnownPrefabXP("TrollFrost", 50);
            // Each call appends its prefab with this XP only when the stored list has no parseable
            // entry for it, so values already present stay as they are.
            EnsureKnownPrefabXP("Fenring_Cultist_Hildir_nochest", 300);
            EnsureKnownPrefabXP("Skeleton_Swamps", 18);
            EnsureKnownPrefabXP("Draugr_Ranged", 18);
            if (WizardryDetected)
            {
                WizardryVictimXPValues = BindSetting("Wizardry XP", "Defeated Wizardry Creature XP", GetDefaultWizardryXPValues(), "Defeated Wizardry Creature XP", "XP par créature Wizardry vaincue", "Base XP for Wizardry creature prefabs at level 1. Format: Prefab=XP;Prefab=XP.", "XP de base pour les prefabs de créatures Wizardry au niveau 1. Format : Préfab=XP;Préfab=XP.");
            }
            MaxLevel = BindSetting("Advanced XP", "Max Level", 100, "Max Level", "Niveau maximal", "Optional upper cap from 1 to 100. Without extra thresholds, the effective max remains level 6.", "Plafond facultatif de 1 à 100. Sans seuils supplémentaires, le niveau maximal effectif reste 6.");
            XPLevel2 = BindSetting("XP", "XP To Level 2", 700, "XP To Level 2", "XP pour le niveau 2", "Total XP required to reach level 2.", "Total d'XP requis pour atteindre le niveau 2.");
            XPLevel3 = BindSetting("XP", "XP To Level 3", 1700, "XP To Level 3", "XP pour le niveau 3", "Total XP required to reach level 3.", "Total d'XP requis pour atteindre le niveau 3.");
            XPLevel4 = BindSetting("XP", "XP To Level 4", 3200, "XP To Level 4", "XP pour le niveau 4", "Total XP required to reach level 4.", "Total d'XP requis pour atteindre le niveau 4.");
            XPLevel5 = BindSetting("XP", "XP To Level 5", 5200, "XP To Level 5", "XP pour le niveau 5", "Total XP required to reach level 5.", "Total d'XP requis pour atteindre le niveau 5.");
            XPLevel6 = BindSetting("XP", "XP To Level 6", 8000, "XP To Level 6", "XP pour le niveau 6", "Total XP required to reach level 6.", "Total d'XP requis pour atteindre le niveau 6.");
            HigherLevelThresholds = BindSetting("Advanced XP", "XP Thresholds for Levels 7+", string.Empty, "XP Thresholds for Levels 7+", "Seuils d'XP des niveaux 7 et +", "Optional cumulative XP thresholds. Example: 7=11000;8=15000;9=20000. Add consecutive levels with each total higher than the previous level. Maximum supported level: 100.", "Seuils d'XP totaux facultatifs. Exemple : 7=11000;8=15000;9=20000. Ajoute les niveaux à la suite avec un total supérieur au précédent. Niveau maximal pris en charge : 100.");
            // Bound directly rather than through BindSetting, so it has no bilingual entry and is
            // never shown.
            ProgressionDefaultsVersion = Config.Bind("Internal", "Progression Defaults Version", 0, new ConfigDescription("Internal one-time migration marker.", null, new ConfigurationManagerAttributes { Browsable = false }));
            // Migration step 1 sets the five thresholds to the listed values, then saves with the
            // marker so the step does not repeat.
            if (ProgressionDefaultsVersion.Value < 1)
            {
                XPLevel2.Value = 700; XPLevel3.Value = 1700; XPLevel4.Value = 3200; XPLevel5.Value = 5200; XPLevel6.Value = 8000;
                ProgressionDefaultsVersion.Value = 1; Config.Save();
            }
            // Migration step 2 raises MaxLevel to 100 once; with no extra thresholds the effective
            // cap still stays at 6, because GetConfiguredMaxLevel finds no level above 6.
            if (ProgressionDefaultsVersion.Value < 2)
            {
                MaxLevel.Value = 100;
                ProgressionDefaultsVersion.Value = 2; Config.Save();
            }
            BossesAllowed = BindSetting("Rules", "Bosses Allowed", true, "Bosses Allowed", "Boss apprivoisés autorisés", "Allow tamed bosses to gain XP.", "Autorise les boss apprivoisés à gagner de l'XP.");
            AwardXPForAssistDamage = BindSetting("Rules", "Award XP For Assist Damage", true, "Award XP For Assist Damage", "XP pour les dégâts de participation", "When enabled, tamed creatures that damaged a target share its XP reward, even if the player or another creature gets the killing blow.", "Quand cette option est activée, les créatures apprivoisées ayant blessé une cible se partagent son XP, même si le joueur ou une autre créature porte le coup fatal.");
            ShowLevelUp = BindSetting("Display", "Show Level Up", true, "Show Level Up", "Afficher les montées de niveau", "Show a level-up notification.", "Affiche une notification lors d'une montée de niveau.");
            ShowStarsAboveVanillaCap = BindSetting("Display", "Show Stars Above Vanilla Cap", true, "Show Stars Above Vanilla Cap", "Afficher les étoiles au-delà du maximum", "Append the full star count to a tamed creature's hover name from level 4 onward.", "Ajoute les étoiles au nom ciblé à partir du niveau 4.");
            ShowXPGained = BindSetting("Display", "Show XP Gained", true, "Show XP Gained", "Afficher l'XP gagnée", "Show XP awarded after a valid kill.", "Affiche l'XP gagnée après une élimination.");
            ShowProgress = BindSetting("Display", "Show XP Progress", true, "Show XP Progress", "Afficher la progression d'XP", "Include total XP and the next threshold in the XP message.", "Affiche l'XP totale et le prochain seuil.");
            ShowCreatureStatusOnHover = BindSetting("Display", "Show Creature Status On Hover", true, "Show Creature Status On Hover", "Afficher le niveau et l'XP au ciblage", "Show level and current XP when targeting a tamed creature.", "Affiche le niveau et l'XP actuelle quand tu cibles une créature apprivoisée.");
            LevelUpHealAmount = BindSetting("Level Up Bonus", "Heal Amount", 250, "Level Up Heal Amount", "Soin total après niveau (PV)", "Total health restored after a level-up, spread over the shield duration.", "Total de points de vie rendus après un niveau, répartis sur la durée du bouclier.");
            LevelUpShieldSeconds = BindSetting("Level Up Bonus", "Shield Duration Seconds", 4f, "Level Up Shield Duration", "Durée d'invulnérabilité après niveau (secondes)", "Duration of complete damage immunity after a level-up.", "Durée d'invulnérabilité complète après une montée de niveau.");
            LevelUpBonusDefaultsVersion = BindHiddenSetting("Internal", "Level Up Bonus Defaults Version", 0, "Internal bonus defaults migration marker.");
            // Only the exact earlier values, 3 seconds and 50 health, are replaced, so a value the
            // user chose is kept; the marker is then set to 3 and saved.
            if (LevelUpBonusDefaultsVersion.Value < 3)
            {
                // Compared with a tolerance because the stored float may not equal 3 exactly.
                if (Math.Abs(LevelUpShieldSeconds.Value - 3f) < 0.001f) LevelUpShieldSeconds.Value = 4f;
                if (LevelUpHealAmount.Value == 50) LevelUpHealAmount.Value = 250;
                LevelUpBonusDefaultsVersion.Value = 3;
                Config.Save();
            }
            FrenchInterface = BindSetting("Display", "French Interface", true, "French Interface", "Interface en français", "Tick to display the interface in French; untick for English.", "Coche pour afficher l'interface en français ; décoche pour l'anglais.");
            OpenBackpackKey = BindSetting("Backpack", "Open Creature Backpack Key", new KeyboardShortcut(KeyCode.P), "Open Creature Backpack", "Ouvrir le sac de la créature", "Press this key while targeting a tamed creature with a backpack.", "Appuie sur cette touche en ciblant une créature apprivoisée équipée du sac.");
            BackpackUnlocked = BindHiddenSetting("Internal", "Creature Backpack Unlocked", false, "Records whether the level 4 creature backpack recipe has been unlocked.");
            XPBoostCapeUnlocked = BindHiddenSetting("Internal", "Beastbond Cape Unlocked", false, "Records whether the level 3 creature XP cape recipe has been unlocked.");
            Level6AchievementUnlocked = BindHiddenSetting("Internal", "Level 6 Achievement Unlocked", false, "Records the one-time in-game achievement for reaching creature level 6.");
            // Re-labels every bilingual setting whenever the language toggle changes; the call
            // below applies the current choice at startup.
            FrenchInterface.SettingChanged += (_, __) => RefreshConfigLanguage();
            RefreshConfigLanguage();
            ModLog.LogInfo(WizardryDetected ? "Wizardry detected; optional Wizardry XP settings enabled." : "Wizardry not detected; Wizardry-specific XP settings are not loaded.");

            _harmony = new Harmony(PluginGuid);
            // Applies every Harmony patch class declared in this assembly; the optional patches
            // after it are added by hand, only if their targets exist.
            _harmony.PatchAll();
            CreatureBackpack.TryPatchAzuAutoStore(_harmony);
            TrySetupPortablePals();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Records the setting's texts and the attributes object, then binds with the English
        /// description; RefreshConfigLanguage later edits that same attributes object to switch
        /// language.
        /// </summary>
        private static ConfigEntry<T> BindSetting<T>(string section, string key, T defaultValue, string englishName, string frenchName, string englishDescription, string frenchDescription)
        {
            var attributes = new ConfigurationManagerAttributes();
            LocalizedConfigSettings.Add(new LocalizedConfigSetting
            {
                Attributes = attributes,
                EnglishName = englishName,
                FrenchName = frenchName,
                EnglishCategory = section,
                FrenchCategory = TranslateCategory(section),
                EnglishDescription = englishDescription,
                FrenchDescription = frenchDescription
            });
            // Instance must already be set; on a static Awake path before Instance was assigned
            // this would throw.
            return Instance.Config.Bind(section, key, defaultValue, new ConfigDescription(englishDescription, null, attributes));
        }

        /// <summary>
        /// Bound with Browsable false and no language entry, for internal markers and unlock flags.
        /// </summary>
        private static ConfigEntry<T> BindHiddenSetting<T>(string section, string key, T defaultValue, string description)
        {
            var attributes = new ConfigurationManagerAttributes { Browsable = false };
            return Instance.Config.Bind(section, key, defaultValue, new ConfigDescription(description, null, attributes));
        }

        /// <summary>
        /// Unknown section names fall through unchanged, so a new section shows its English name in
        /// French mode until a case is added here.
        /// </summary>
        private static string TranslateCategory(string category)
        {
            switch (category)
            {
                case "General": return "Général";
                case "XP": return "Expérience";
                case "Rules": return "Règles";
                case "Display": return "Affichage";
                case "Advanced XP": return "XP avancée";
                case "Level Up Bonus": return "Bonus de niveau";
                case "Backpack": return "Sac de bât";
                case "Wizardry XP": return "XP Wizardry";
                default: return category;
            }
        }

        /// <summary>
        /// Reads IsFrench once, then overwrites name, category and description on every recorded
        /// attributes object.
        /// </summary>
        private static void RefreshConfigLanguage()
        {
            bool french = IsFrench;
            foreach (var setting in LocalizedConfigSettings)
            {
                setting.Attributes.DispName = french ? setting.FrenchName : setting.EnglishName;
                setting.Attributes.Category = french ? setting.FrenchCategory : setting.EnglishCategory;
                setting.Attributes.Description = french ? setting.FrenchDescription : setting.EnglishDescription;
            }
        }

        /// <summary>
        /// Backpack wisps are ticked every frame; the rest of the maintenance work runs once per
        /// three-second interval.
        /// </summary>
        void Update()
        {
            CreatureBackpack.TickBackpackWisps();
            _backpackUpdateTimer -= Time.deltaTime;
            if (_backpackUpdateTimer <= 0f)
            {
                // Reset before the work runs, so even heavy work waits the full three seconds
                // before the next pass.
                _backpackUpdateTimer = 3f;
                CreatureBackpack.RefreshRecipeUnlock();
                CreatureBackpack.RefreshAttachedBackpacks();
                CreatureCape.RefreshRecipeUnlock();
                // Retried every pass because that patch target may become available only after
                // startup; the patching method takes the shared Harmony instance.
                CreatureBackpack.TryPatchAzuAutoStore(_harmony);
                CreatureBackpack.SaveIfOpen();
            }
            // Checked before the PortablePals early return, so the hotkey keeps working after
            // setup is finished.
            if (OpenBackpackKey.Value.IsDown())
                CreatureBackpack.TryOpenTargetedCreature();
            // Once setup has been attempted with the API present, the retry countdown below is
            // skipped for good.
            if (_portablePalsPatched) return;
            _portablePalsRetryTimer -= Time.deltaTime;
            if (_portablePalsRetryTimer <= 0f)
            {
                _portablePalsRetryTimer = 2f;
                TrySetupPortablePals();
            }
        }

        /// <summary>
        /// Resolves the PortablePals API type by name; when it is absent, the method returns
        /// without setting _portablePalsPatched, so Update calls again two seconds later.
        /// </summary>
        private void TrySetupPortablePals()
        {
            Type api = AccessTools.TypeByName("PortablePals.API");
            if (api == null) return;
            try
            {
                // Registers the four ZDO keys this plugin writes, so the storage plugin copies
                // them along with the creature.
                MethodInfo add = AccessTools.Method(api, "AddZDOToSavedValues", new [] { typeof(string) });
                if (add != null)
                {
                    add.Invoke(null, new object[] { "TamedCreatureXP.XP" });
                    add.Invoke(null, new object[] { "TamedCreatureXP.Level" });
                    add.Invoke(null, new object[] { "TamedCreatureXP.HasBackpack" });
                    add.Invoke(null, new object[] { "TamedCreatureXP.BackpackContents" });
                }

                MethodInfo save = AccessTools.Method(api, "SaveDataToPalStone");
                MethodInfo release = AccessTools.Method(api, "ReleaseCreature_PostAwake");
                // The postfixes are private static methods, looked up by name; renaming one
                // silently skips its patch because null results are only checked, not reported.
                MethodInfo savePost = typeof(Plugin).GetMethod("PortablePalsSavePostfix", BindingFlags.Static | BindingFlags.NonPublic);
                MethodInfo releasePost = typeof(Plugin).GetMethod("PortablePalsReleasePostfix", BindingFlags.Static | BindingFlags.NonPublic);
                if (save != null && savePost != null)
                    _harmony.Patch(save, postfix: new HarmonyMethod(savePost));
                if (release != null && releasePost != null)
                    _harmony.Patch(release, postfix: new HarmonyMethod(releasePost));
                // Any exception from these reflection or patching calls lands in the catch below,
                // which also marks setup as done.
                PatchPalStoneTooltip();
                _portablePalsPatched = true;
                ModLog.LogInfo("PortablePals compatibility enabled: XP, level, and creature backpack data will be registered for Pal Stone storage.");
            }
            catch (Exception ex)
            {
                // Set even on failure so a throwing setup is not retried every two seconds.
                _portablePalsPatched = true;
                ModLog.LogWarning("Could not set up PortablePals compatibility: " + ex.Message);
            }
        }

        /// <summary>
        /// Patches the GetTooltip overload on ItemDrop.ItemData with the fewest parameters among
        /// those returning string; the postfix then affects every item's tooltip and filters by
        /// custom data.
        /// </summary>
        private void PatchPalStoneTooltip()
        {
            Type itemData = typeof(ItemDrop).GetNestedType("ItemData", BindingFlags.Public | BindingFlags.NonPublic);
            if (itemData == null) return;
            MethodInfo target = null;
            foreach (MethodInfo method in itemData.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.Name != "GetTooltip" || method.ReturnType != typeof(string)) continue;
                // Keeps the overload with the fewest parameters; on a tie the first one found
                // stays selected.
                if (target == null || method.GetParameters().Length < target.GetParameters().Length) target = method;
            }
            MethodInfo postfix = typeof(Plugin).GetMethod("PalStoneTooltipPostfix", BindingFlags.Static | BindingFlags.NonPublic);
            if (target != null && postfix != null)
                _harmony.Patch(target, postfix: new HarmonyMethod(postfix));
        }

        /// <summary>
        /// Harmony fills __args with every argument of the patched method, so the first Character
        /// and the first string dictionary are found without relying on parameter order.
        /// </summary>
        private static void PortablePalsSavePostfix(object[] __args)
        {
            Character creature = null;
            IDictionary<string, string> data = null;
            foreach (object arg in __args)
            {
                if (creature == null) creature = arg as Character;
                if (data == null) data = arg as IDictionary<string, string>;
            }
            // Without both a creature and a data dictionary nothing is written.
            if (creature == null || data == null) return;
            ZNetView view = GetNView(creature);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            // Backpack data is saved before the dictionary entries are written, then copied into
            // the same dictionary below.
            CreatureBackpack.SaveForPortablePals(creature);
            // XP is read from the ZDO and clamped to zero or more; level comes from the live
            // creature, clamped to at least 1; both use invariant culture so parsing on release
            // matches.
            data["TamedCreatureXP.XP"] = Math.Max(0, zdo.GetInt("TamedCreatureXP.XP", 0)).ToString(CultureInfo.InvariantCulture);
            data["TamedCreatureXP.Level"] = Math.Max(1, creature.GetLevel()).ToString(CultureInfo.InvariantCulture);
            CreatureBackpack.WritePortablePalsData(zdo, data);
            ModLog.LogInfo("PortablePals save: " + SafeName(creature) + " XP=" + data["TamedCreatureXP.XP"] + ", level=" + data["TamedCreatureXP.Level"]);
        }

        /// <summary>
        /// Restores nothing unless the XP entry is present and parses as an int; the backpack data
        /// and the level are restored only after that check passes.
        /// </summary>
        private static void PortablePalsReleasePostfix(object[] __args)
        {
            Character creature = null;
            IDictionary<string, string> data = null;
            foreach (object arg in __args)
            {
                if (creature == null) creature = arg as Character;
                if (data == null) data = arg as IDictionary<string, string>;
            }
            if (creature == null || data == null) return;
            string xpText;
            if (!data.TryGetValue("TamedCreatureXP.XP", out xpText) || !int.TryParse(xpText, out int xp)) return;
            ZNetView view = GetNView(creature);
            if (view == null || !view.IsValid()) return;
            // Tries to take ownership and ignores a failure, because the IsOwner check right after
            // decides whether to continue.
            try { if (!view.IsOwner()) view.ClaimOwnership(); }
            catch { }
            if (!view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            // Backpack contents are restored and the backpack attached before XP and level are
            // written.
            CreatureBackpack.RestoreFromPortablePals(zdo, data);
            CreatureBackpack.EnsureAttachedBackpack(creature);
            zdo.Set("TamedCreatureXP.XP", Math.Max(0, xp));
            string levelText;
            if (data.TryGetValue("TamedCreatureXP.Level", out levelText) && int.TryParse(levelText, out int level))
            {
                // The saved level is clamped to the range 1 to the current effective max; for
                // example a saved level 9 becomes 6 when no thresholds above 6 are set.
                level = Math.Max(1, Math.Min(GetEffectiveMaxLevel(), level));
                zdo.Set("TamedCreatureXP.Level", level);
                // SetLevel runs only when the live level differs, avoiding a redundant update.
                if (creature.GetLevel() != level) creature.SetLevel(level);
            }
            ModLog.LogInfo("PortablePals restore: " + SafeName(creature) + " XP=" + Math.Max(0, xp) + ", level=" + Math.Max(1, creature.GetLevel()));
        }

        /// <summary>
        /// Appends a level and XP line only to tooltips whose item custom data holds the XP key;
        /// other items return at the first check.
        /// </summary>
        private static void PalStoneTooltipPostfix(object __instance, ref string __result)
        {
            if (__instance == null || string.IsNullOrEmpty(__result)) return;
            try
            {
                FieldInfo customDataField = AccessTools.Field(__instance.GetType(), "m_customData");
                IDictionary<string, string> data = customDataField == null ? null : customDataField.GetValue(__instance) as IDictionary<string, string>;
                string xpText;
                if (data == null || !data.TryGetValue("TamedCreatureXP.XP", out xpText)) return;
                // An empty stone's tooltip contains "Empty" or "Vide"; no XP line is added to it
                // even if old data remains.
                if (IsEmptyPalStoneTooltip(__result)) return;
                string levelText;
                // Missing or unparseable values fall back to level 1 and 0 XP, so a bad entry
                // still shows a line instead of throwing.
                int level = data.TryGetValue("TamedCreatureXP.Level", out levelText) ? ParseOrDefault(levelText, 1) : 1;
                int maxLevel = GetEffectiveMaxLevel();
                int xp = ParseOrDefault(xpText, 0);
                string levelLine = IsFrench ? "Niveau " : "Level ";
                string xpSegment = "XP " + xp;
                // Below the cap the next threshold is shown: level 2 with 900 XP gives "Level 2 |
                // XP 900/1700" under the default thresholds; at the cap only the XP total appears.
                if (level < maxLevel)
                    xpSegment += "/" + GetRequiredXP(level + 1);
                __result += "\n\n<color=orange>" + levelLine + level + " | " + xpSegment + "</color>";
            }
            catch (Exception ex)
            {
                ModLog.LogDebug("Could not add XP to Pal Stone tooltip: " + ex.Message);
            }
        }

        /// <summary>
        /// Case-insensitive match for the English and French empty markers anywhere in the text.
        /// </summary>
        private static bool IsEmptyPalStoneTooltip(string tooltip)
        {
            return tooltip.IndexOf("Empty", StringComparison.OrdinalIgnoreCase) >= 0 || tooltip.IndexOf("Vide", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Default base XP per vanilla victim prefab at level 1, in Prefab=XP form separated by
        /// semicolons, parsed by TryGetXPValue.
        /// </summary>
        private static string GetDefaultVictimXPValues()
        {
            return
                "Greyling=8;Boar=8;Boar_piggy=3;Neck=8;Deer=5;Eikthyr=150;" +
                "Greydwarf=12;Greydwarf_Elite=24;Greydwarf_Shaman=20;Skeleton=15;" +
                "Ghost=22;Ghost_Void=22;Bat=5;Bat_Swamp=5;Troll=50;TrollFrost=50;gd_king=220;" +
                "Draugr=18;Draugr_Ranged=18;Draugr_Elite=30;Skeleton_Poison=30;Skeleton_Swamps=18;Blob=16;" +
                "BlobElite=28;BlobFrost=16;BlobTar=30;Leech=10;Wraith=28;Surtling=20;" +
                "Abomination=85;Bonemass=300;Wolf=20;Wolf_cub=6;Fenring=35;Fenring_Cultist=45;Fenring_Cultist_Hildir=300;Fenring_Cultist_Hildir_nochest=300;" +
                "Ulv=25;Hatchling=16;StoneGolem=60;Dragon=350;Serpent=45;BonemawSerpent=65;" +
                "Goblin=20;GoblinShaman=30;GoblinBrute=40;Deathsquito=16;Lox=50;Lox_Calf=18;" +
                "Growth=30;GoblinKing=400;GoblinBruteBros=250;Vile=250;Seeker=30;SeekerBrood=10;" +
                "SeekerBrute=75;Gjall=80;Tick=12;Dverger=35;DvergerMage=35;Hare=5;SeekerQueen=450;" +
                "Charred_Melee=22;Charred_Archer=24;Charred_Twitcher=28;Charred_Mage=40;Asksvin=40;Asksvin_Hatchling=7;" +
                "Volture=25;Morgen=80;Fader=495;LordReto=350;Barka=35;" +
                "Bjorn=60;Elaking=70;ElakingMole=70;EyelessOne=100;FallenWarrior=45;FallenValkyrie=100;" +
                "Gammeltroll=110;Hexen=80;Krigen=100;Frysling=30;HexahedricPulp=40;ShapelessPulp=22;" +
                "TinyPulp=5;Moose=45;MooseCalf=12;Seal=12;SealBaby=5;Writhan=60;FrozenKing=495;" +
                "FrozenKing_p2=495;FrozenKing_p3=495;Zil=250;Thungr=250;Lord_Reto=350;Kall_Fimbulbringer=495";
        }

        /// <summary>
        /// Splits on semicolons and line breaks; when the prefab already has a parseable value,
        /// nothing changes. Otherwise trailing semicolons are trimmed and the entry appended, so
        /// "A=1;" becomes "A=1;TrollFrost=50", then the config is saved.
        /// </summary>
        private static void EnsureKnownPrefabXP(string prefab, int xp)
        {
            if (TryGetXPValue(VictimXPValues.Value.Split(new char[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries), prefab, out _)) return;
            VictimXPValues.Value = VictimXPValues.Value.Trim().TrimEnd(';') + ";" + prefab + "=" + xp;
            ModLog.LogInfo("Added confirmed vanilla creature prefab to XP config: " + prefab + "=" + xp);
            Instance.Config.Save();
        }

        private static int ParseOrDefault(string value, int fallback)
        {
            int result;
            return int.TryParse(value, out result) ? result : fallback;
        }

        /// <summary>
        /// Returns the cumulative XP for reaching a level, or 0 meaning no threshold. Levels 2 to 6
        /// read their settings, clamped to at least 0; levels 7 to 100 need an entry in
        /// HigherLevelThresholds that is higher than the previous level's requirement; anything
        /// else gives 0.
        /// </summary>
        internal static int GetRequiredXP(int level)
        {
            switch (level)
            {
                case 2: return Math.Max(0, XPLevel2.Value);
                case 3: return Math.Max(0, XPLevel3.Value);
                case 4: return Math.Max(0, XPLevel4.Value);
                case 5: return Math.Max(0, XPLevel5.Value);
                case 6: return Math.Max(0, XPLevel6.Value);
                default:
                    if (level < 7 || level > 100) return 0;
                    int configuredThreshold;
                    // Recurses to the previous level, so with "7=11000;8=9000" level 8 returns 0
                    // because 9000 does not exceed 11000, and no progress past 7 is possible.
                    if (!TryGetAdditionalThreshold(level, out configuredThreshold) || configuredThreshold <= GetRequiredXP(level - 1)) return 0;
                    return configuredThreshold;
            }
        }

        /// <summary>
        /// Walks up from 7 and stops at the first level without a usable threshold, so gaps cut
        /// progression: "7=11000;9=20000" yields 7, since level 8 returns 0.
        /// </summary>
        internal static int GetConfiguredMaxLevel()
        {
            int configured = 6;
            for (int candidate = 7; candidate <= 100; candidate++)
            {
                if (GetRequiredXP(candidate) <= 0) break;
                configured = candidate;
            }
            return configured;
        }

        /// <summary>
        /// MaxLevel is clamped to 1 to 100 and can only lower the cap from thresholds; MaxLevel 100
        /// with thresholds up to 8 gives 8, MaxLevel 5 gives 5.
        /// </summary>
        internal static int GetEffectiveMaxLevel()
        {
            return Math.Min(MaxLevel == null ? 6 : Math.Max(1, Math.Min(100, MaxLevel.Value)), GetConfiguredMaxLevel());
        }

        /// <summary>
        /// Uses the first entry whose level matches and whose XP parses as a positive
        /// invariant-culture integer; later duplicates of that level are ignored.
        /// </summary>
        private static bool TryGetAdditionalThreshold(int level, out int threshold)
        {
            threshold = 0;
            if (HigherLevelThresholds == null || string.IsNullOrWhiteSpace(HigherLevelThresholds.Value)) return false;
            foreach (string entry in HigherLevelThresholds.Value.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = entry.Split(new[] { '=' }, 2);
                int parsedLevel;
                int parsedXP;
                if (pair.Length == 2 && int.TryParse(pair[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedLevel) && int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedXP) && parsedLevel == level && parsedXP > 0)
                {
                    threshold = parsedXP;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Awards scaled XP and applies level-ups. rewardShare is clamped to 0 to 1 and scales the
        /// award, and a negative baseAmount does nothing. The award is victim XP times the
        /// tamed-creature and victim multipliers, doubled when the XP cape is equipped, then
        /// rounded away from zero.
        /// </summary>
        internal static void AddXP(Character creature, Character victim, int baseAmount, float rewardShare = 1f)
        {
            if (!Enabled.Value || creature == null || baseAmount < 0 || !IsAllowedTamedCreature(creature)) return;
            ZNetView view = GetNView(creature);
            if (view == null || !view.IsValid()) return;
            // The ZDO may be owned by another peer; ownership is claimed so this write is not
            // overwritten, and the method gives up below if the claim did not succeed.
            if (!view.IsOwner())
            {
                try { view.ClaimOwnership(); }
                catch (Exception ex)
                {
                    ModLog.LogWarning("Could not claim creature ownership for XP save: " + ex.Message);
                }
            }
            if (!view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null) return;
            int oldXP = Math.Max(0, zdo.GetInt("TamedCreatureXP.XP", 0));
            // Zero means no level was ever stored; a stored level above the live one wins, capped
            // at the effective max, so progress saved on the ZDO is not lost.
            int storedLevel = zdo.GetInt("TamedCreatureXP.Level", 0);
            int oldLevel = Math.Max(1, creature.GetLevel());
            if (storedLevel > oldLevel) oldLevel = Math.Min(storedLevel, GetEffectiveMaxLevel());
            int maxLevel = GetEffectiveMaxLevel();
            // Creatures at or above the cap gain nothing, not even XP.
            if (oldLevel >= maxLevel) return;
            int victimXP = GetVictimXP(victim, baseAmount);
            float multiplier = GetTamedCreatureMultiplier(creature) * GetVictimMultiplier(victim);
            if (CreatureCape.IsXPBoostEquipped()) multiplier *= 2f;
            // Example: a tamed Boar (default 1.25) kills a level 2 Troll (50 XP, victim factor
            // 1.5) without the cape: 50 × 1.25 × 1.5 = 93.75, rounded to 94. A rewardShare of 0.5
            // would give 46.875, rounded to 47.
            int amount = Math.Max(0, (int)Math.Round(victimXP * multiplier * Math.Max(0f, Math.Min(1f, rewardShare)), MidpointRounding.AwayFromZero));
            if (amount <= 0) return;
            // Saturates at int.MaxValue instead of wrapping to a negative total.
            int newXP = oldXP > int.MaxValue - amount ? int.MaxValue : oldXP + amount;
            zdo.Set("TamedCreatureXP.XP", newXP);
            int newLevel = oldLevel;
            // Can climb several levels at once and stops at the cap or at the first level without
            // a threshold. With 650 XP plus 94 the total is 744, which passes 700, so the level
            // becomes 2 but not 3, because 1700 is not reached.
            while (newLevel < maxLevel && GetRequiredXP(newLevel + 1) > 0 && newXP >= GetRequiredXP(newLevel + 1))
                newLevel++;

            if (newLevel > oldLevel)
            {
                int gainedLevels = newLevel - oldLevel;
                // Shield length is clamped to 0 to 60 seconds and stored as an absolute network
                // time in milliseconds, so any peer reading the ZDO sees the same expiry.
                float shield = Math.Max(0f, Math.Min(60f, LevelUpShieldSeconds.Value));
                if (shield > 0f)
                    zdo.Set("TamedCreatureXP.ShieldUntil", (long)((GetNetworkTimeSeconds() + shield) * 1000d));
                creature.SetLevel(newLevel);
                zdo.Set("TamedCreatureXP.Level", newLevel);
                CreatureCape.NotifyLevelReached(creature, newLevel);
                // Heal per level is clamped to 0 to 10000 and multiplied by levels gained, so a
                // jump from 2 to 4 at the default 250 heals 500 in total.
                int totalHeal = Math.Max(0, Math.Min(10000, LevelUpHealAmount.Value)) * gainedLevels;
                // The coroutine runs on the plugin instance, so healing continues after this
                // static method returns and is spread over the shield duration.
                if (totalHeal > 0) Instance.StartCoroutine(Instance.RegenerateAfterLevelUp(creature, totalHeal, shield));
                ModLog.LogInfo("LEVEL UP SHIELD: " + SafeName(creature) + " immune to damage for " + shield + "s");
                if (ShowLevelUp.Value) ShowMessage(Localized("⭐ " + SafeName(creature) + " reached level " + newLevel + "!", "⭐ " + SafeName(creature) + " atteint le niveau " + newLevel + " !"), true);
                ModLog.LogInfo("LEVEL UP: " + SafeName(creature) + " -> level " + newLevel + " (" + newXP + " XP)");
            }
            if (ShowXPGained.Value)
            {
                // Shows "total / next threshold" when progress display is on and the creature is
                // below the cap; otherwise only the running total, in the chosen language.
                string progress = ShowProgress.Value && newLevel < maxLevel ? " — " + newXP + " / " + GetRequiredXP(newLevel + 1) + " XP" : IsFrench ? " — " + newXP + " XP au total" : " — " + newXP + " XP total";
                ShowMessage(SafeName(creature) + " : +" + amount + " XP" + progress, false);
            }
            ModLog.LogInfo("XP: " + SafeName(creature) + " +" + amount + " (" + newXP + " XP, level " + newLevel + ")");
        }

        /// <summary>
        /// Spreads the heal over whole-second ticks: 4 seconds and 250 health gives 4 ticks of 62.5
        /// one second apart; 2.5 seconds gives 3 ticks of about 83.3 every 0.83 seconds. The
        /// creature is checked after each wait, and a zero duration heals everything at once.
        /// </summary>
        private IEnumerator RegenerateAfterLevelUp(Character creature, int totalHeal, float duration)
        {
            if (creature == null || creature.IsDead()) yield break;
            if (duration <= 0f)
            {
                ApplyLevelUpHealTick(creature, totalHeal);
                yield break;
            }
            // One heal per second maximum keeps networking lightweight and avoids burst
            // regeneration while preserving the chosen shield duration.
            int ticks = Math.Max(1, (int)Math.Ceiling(duration));
            float interval = duration / ticks;
            float amountPerTick = (float)totalHeal / ticks;
            float healed = 0f;
            for (int tick = 0; tick < ticks; tick++)
            {
                yield return new WaitForSeconds(interval);
                if (creature == null || creature.IsDead()) yield break;
                // The last tick heals whatever is still owed, so float rounding in the per-tick
                // share never loses or adds health.
                float amount = tick == ticks - 1 ? totalHeal - healed : amountPerTick;
                healed += amount;
                ApplyLevelUpHealTick(creature, amount);
            }
        }

        /// <summary>
        /// Does nothing for a non-positive amount or a creature already at full health; the target
        /// is the current health plus the amount, capped at max.
        /// </summary>
        private static void ApplyLevelUpHealTick(Character creature, float amount)
        {
            float max = creature.GetMaxHealth();
            float before = creature.GetHealth();
            if (amount <= 0f || before >= max) return;
            float expected = Math.Min(max, before + amount);
            creature.Heal(amount, true);
            // If Heal left health more than 0.01 short of the target, health is set directly to
            // the expected value.
            if (creature.GetHealth() + 0.01f < expected) creature.SetHealth(expected);
            ModLog.LogInfo("LEVEL UP REGEN: " + SafeName(creature) + " " + before + " -> " + creature.GetHealth() + " / " + max);
        }

        /// <summary>
        /// Only damaging hits with an attacker that passes IsAllowedTamedCreature are recorded, and
        /// the victim's entry is created on first use.
        /// </summary>
        internal static void RecordAssistDamage(Character victim, HitData hit)
        {
            if (!AwardXPForAssistDamage.Value || victim == null || hit == null || hit.GetTotalDamage() <= 0f || !hit.HaveAttacker()) return;
            Character attacker = hit.GetAttacker();
            if (!IsAllowedTamedCreature(attacker)) return;
            AssistDamageByVictim
                .GetValue(victim, _ => new AssistDamageData())
                .Contributors[attacker.GetInstanceID()] = attacker;
        }

        /// <summary>
        /// True while the network time is before the ShieldUntil stamp written by AddXP; a missing
        /// stamp reads as 0, which is always in the past.
        /// </summary>
        internal static bool IsLevelUpShieldActive(Character creature)
        {
            // Optional patches may evaluate damage while these config
            // entries are still being bound during plugin initialization.
            // A missing level-up shield is the safe fallback for those calls.
            if (creature == null || Enabled == null || !Enabled.Value) return false;
            ZNetView view = GetNView(creature);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return false;
            long until = zdo.GetLong("TamedCreatureXP.ShieldUntil", 0L);
            return until > (long)(GetNetworkTimeSeconds() * 1000d);
        }

        /// <summary>
        /// Stamp and check both go through this helper; when ZNet is missing or throws, Unity's
        /// local Time.time is used instead.
        /// </summary>
        private static double GetNetworkTimeSeconds()
        {
            try { if (ZNet.instance != null) return ZNet.instance.GetTimeSeconds(); }
            catch { }
            return Time.time;
        }

        /// <summary>
        /// Public entry point that always clears the victim's assist record, so asking twice for
        /// the same victim returns assist contributors only once.
        /// </summary>
        internal static List<Character> GetXPRecipients(Character victim, Character finalAttacker)
        {
            return GetXPRecipients(victim, finalAttacker, true);
        }

        /// <summary>
        /// Assist contributors come first, then the final attacker, each filtered by
        /// IsAllowedTamedCreature and de-duplicated by instance ID, so a creature that assisted and
        /// landed the kill appears once.
        /// </summary>
        private static List<Character> GetXPRecipients(Character victim, Character finalAttacker, bool clearAssistDamage)
        {
            List<Character> recipients = new List<Character>();
            AssistDamageData assistData;
            if (AwardXPForAssistDamage.Value && victim != null && AssistDamageByVictim.TryGetValue(victim, out assistData))
            {
                foreach (Character contributor in assistData.Contributors.Values) AddUniqueRecipient(recipients, contributor);
            }
            AddUniqueRecipient(recipients, finalAttacker);
            // Removing the entry ends tracking for this victim; hits recorded after this start a
            // new list.
            if (victim != null && clearAssistDamage) AssistDamageByVictim.Remove(victim);
            return recipients;
        }

        /// <summary>
        /// Skips creatures that are not allowed tamed creatures, including dead ones at the time of
        /// the call, and skips IDs already present with a linear scan.
        /// </summary>
        private static void AddUniqueRecipient(List<Character> recipients, Character creature)
        {
            if (!IsAllowedTamedCreature(creature)) return;
            int id = creature.GetInstanceID();
            for (int i = 0; i < recipients.Count; i++)
            {
                if (recipients[i] != null && recipients[i].GetInstanceID() == id) return;
            }
            recipients.Add(creature);
        }


        /// <summary>
        /// Looks up the victim's prefab name, with "(Clone)" removed, in a Prefab=value list; the
        /// first parseable match wins and is clamped to 0 to 100, and with no match the result is
        /// 1.
        /// </summary>
        private static float GetMultiplier(string config, Character creature)
        {
            if (creature == null) return 1f;
            // Instantiated objects carry a "(Clone)" suffix; removing it makes "Boar(Clone)" match
            // a "Boar" entry.
            string name = creature.gameObject.name.Replace("(Clone)", "").Trim();
            string[] entries = config.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                string[] pair = entry.Split(new[] { '=' }, 2);
                float value;
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), name, StringComparison.OrdinalIgnoreCase) && float.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return Math.Max(0f, Math.Min(100f, value));
            }
            return 1f;
        }

        /// <summary>
        /// A configured override wins, clamped to 0 to 100; otherwise the built-in rate for the
        /// prefab is used.
        /// </summary>
        private static float GetTamedCreatureMultiplier(Character creature)
        {
            if (creature == null) return 1f;
            string name = creature.gameObject.name.Replace("(Clone)", "").Trim();
            string[] entries = CreatureMultipliers == null ? new string[0] : CreatureMultipliers.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                string[] pair = entry.Split(new[] { '=' }, 2);
                float value;
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), name, StringComparison.OrdinalIgnoreCase) && float.TryParse(pair[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                    return Math.Max(0f, Math.Min(100f, value));
            }
            return GetDefaultTamedCreatureMultiplier(name);
        }

        /// <summary>
        /// Built-in rates: 0.6 for boss prefabs, 0.8 for tough ones, 1.25 for common ones, and 1
        /// for everything else.
        /// </summary>
        private static float GetDefaultTamedCreatureMultiplier(string prefab)
        {
            if (IsPrefabIn(prefab, "Eikthyr|gd_king|Bonemass|Dragon|GoblinKing|SeekerQueen|Fader|FrozenKing|FrozenKing_p2|FrozenKing_p3|Kall_Fimbulbringer|LordReto|Lord_Reto")) return 0.6f;
            if (IsPrefabIn(prefab, "Troll|TrollFrost|Gammeltroll|StoneGolem|Abomination|SeekerBrute|Gjall|Morgen|GoblinBrute|GoblinBruteBros|BonemawSerpent|Serpent")) return 0.8f;
            if (IsPrefabIn(prefab, "Boar|Boar_piggy|Deer|Neck|Greyling|Hare|Chicken|Hen|Wolf_cub|Lox_Calf|Asksvin_Hatchling")) return 1.25f;
            return 1f;
        }

        /// <summary>
        /// Wrapping both sides in pipes makes only whole names match, so "Troll" is found in
        /// "|Troll|TrollFrost|" but "Trol" is not, and comparison ignores case.
        /// </summary>
        private static bool IsPrefabIn(string prefab, string pipeDelimitedNames)
        {
            return !string.IsNullOrEmpty(prefab) && ("|" + pipeDelimitedNames + "|").IndexOf("|" + prefab + "|", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Resolves base XP from the main victim list first, then from the Wizardry list when that
        /// plugin was detected, and returns the fallback otherwise.
        /// </summary>
        private static int GetVictimXP(Character victim, int fallback)
        {
            if (victim == null || VictimXPValues == null) return fallback;
            string name = victim.gameObject.name.Replace("(Clone)", "").Trim();
            int parsed;
            // Keep per-victim progression predictable. Only creatures whose
            // reward was deliberately configured above use a custom XP value.
            if (TryGetXPValue(VictimXPValues.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), name, out parsed)) return parsed;
            if (WizardryDetected && WizardryVictimXPValues != null && TryGetXPValue(WizardryVictimXPValues.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), name, out parsed)) return parsed;
            // HashSet.Add returns false for a name already present, so the warning is logged only
            // the first time a prefab is seen.
            if (UnmappedVictimPrefabs.Add(name)) ModLog.LogWarning("No per-creature XP entry for victim prefab '" + name + "'; using fallback XP Per Kill=" + fallback + ". Add this prefab to the appropriate defeated-creature XP setting to configure it.");
            return fallback;
        }

        /// <summary>
        /// A matching name whose value fails to parse is skipped and the search continues; a parsed
        /// negative value is raised to 0.
        /// </summary>
        private static bool TryGetXPValue(string[] entries, string prefab, out int value)
        {
            value = 0;
            foreach (string entry in entries)
            {
                string[] pair = entry.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), prefab, StringComparison.OrdinalIgnoreCase) && int.TryParse(pair[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                {
                    value = Math.Max(0, value);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Default Wizardry victim XP list; a value of 0 makes that victim give no XP, because
        /// AddXP returns when the award is not positive.
        /// </summary>
        private static string GetDefaultWizardryXPValues()
        {
            return "Sheep_TW=5;Lamb_TW=3;GreydwarfMage_TW=18;SkeletonMage_TW=22;FenringMage_TW=45;GoblinMage_TW=35;CorruptedDvergerMage_TW=50;SummonedSeeker_TW=0";
        }

        /// <summary>
        /// Scans the plugin table of BepInEx's Chainloader by reflection: a plugin counts when its
        /// key contains "Wizardry" or its metadata name equals it, ignoring case. Any reflection
        /// failure is logged and treated as not detected.
        /// </summary>
        private static bool DetectWizardryPlugin()
        {
            try
            {
                Type chainloader = typeof(BaseUnityPlugin).Assembly.GetType("BepInEx.Bootstrap.Chainloader");
                PropertyInfo pluginInfos = chainloader == null ? null : chainloader.GetProperty("PluginInfos", BindingFlags.Public | BindingFlags.Static);
                System.Collections.IDictionary plugins = pluginInfos == null ? null : pluginInfos.GetValue(null, null) as System.Collections.IDictionary;
                if (plugins == null) return false;
                foreach (System.Collections.DictionaryEntry entry in plugins)
                {
                    string key = entry.Key == null ? string.Empty : entry.Key.ToString();
                    object info = entry.Value;
                    PropertyInfo metadataProperty = info == null ? null : info.GetType().GetProperty("Metadata");
                    object metadata = metadataProperty == null ? null : metadataProperty.GetValue(info, null);
                    PropertyInfo nameProperty = metadata == null ? null : metadata.GetType().GetProperty("Name");
                    string metadataName = nameProperty == null ? string.Empty : Convert.ToString(nameProperty.GetValue(metadata, null));
                    if (key.IndexOf("Wizardry", StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(metadataName, "Wizardry", StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception ex)
            {
                ModLog.LogDebug("Could not inspect BepInEx plugin metadata for Wizardry: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The configured victim multiplier is scaled by level, which is clamped to 1 to 3: factors
        /// 1, 1.5 and 2. A level 3 Troll with "Troll=2" gives 2 × 2 = 4.
        /// </summary>
        private static float GetVictimMultiplier(Character victim)
        {
            if (victim == null) return 1f;
            float configured = GetMultiplier(VictimMultipliers.Value, victim);
            int level = Math.Max(1, Math.Min(3, victim.GetLevel()));
            return configured * (1f + (level - 1) * 0.5f);
        }


        /// <summary>
        /// Safe to read before the language setting is bound: a null entry counts as English.
        /// </summary>
        internal static bool IsFrench { get { return FrenchInterface != null && FrenchInterface.Value; } }

        private static string Localized(string english, string french) { return IsFrench ? french : english; }

        /// <summary>
        /// Builds the hover suffix, for example " [Lv. 3 | XP 2000/3200]" below the cap or " [Lv.
        /// 6]" at it; if reading the ZDO throws, only the level part is returned.
        /// </summary>
        internal static string GetHoverDetails(Character creature)
        {
            if (creature == null) return string.Empty;
            string detail = IsFrench ? "Niv. " : "Lv. ";
            int level = Math.Max(1, creature.GetLevel());
            detail += level;
            try
            {
                ZNetView view = GetNView(creature);
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                int xp = zdo == null ? 0 : Math.Max(0, zdo.GetInt("TamedCreatureXP.XP", 0));
                int maxLevel = GetEffectiveMaxLevel();
                if (level < maxLevel) detail += " | XP " + xp + "/" + GetRequiredXP(level + 1);
            }
            catch { }
            return " [" + detail + "]";
        }

        /// <summary>
        /// Uses the configured shortcut's text, falling back to "P" when the setting is missing or
        /// its text cannot be produced.
        /// </summary>
        internal static string GetBackpackInteractionHint()
        {
            const string markerStart = "<color=#FFD34E>";
            const string markerEnd = "</color>";
            string key = "P";
            try { if (OpenBackpackKey != null) key = OpenBackpackKey.Value.ToString(); }
            catch { }
            string marker = markerStart + "[" + key + "]" + markerEnd;
            return IsFrench
                ? "Appuie sur " + marker + " pour ouvrir le sac"
                : "Press " + marker + " to open backpack";
        }

        /// <summary>
        /// Level-ups use the centre message and XP gains the top-left one; a missing HUD shows
        /// nothing, and display errors are only logged at debug level.
        /// </summary>
        internal static void ShowMessage(string text, bool levelUp)
        {
            try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(levelUp ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, text, 0, null, false, true); }
            catch (Exception ex)
            {
                ModLog.LogDebug("Could not display XP notification: " + ex.Message);
            }
        }

        /// <summary>
        /// Excludes players and dead or untamed characters, and tamed bosses too unless Bosses
        /// Allowed is set.
        /// </summary>
        internal static bool IsAllowedTamedCreature(Character creature)
        {
            if (!Enabled.Value || creature == null || creature.IsPlayer() || creature.IsDead() || !creature.IsTamed()) return false;
            return BossesAllowed.Value || !creature.IsBoss();
        }

        /// <summary>
        /// Reads the private m_nview field by reflection on every call; any failure yields null,
        /// which callers treat as no network view.
        /// </summary>
        internal static ZNetView GetNView(Character creature)
        {
            try { FieldInfo field = AccessTools.Field(typeof(Character), "m_nview"); return field == null ? null : field.GetValue(creature) as ZNetView; }
            catch { return null; }
        }

        /// <summary>
        /// Reads the private m_lastHit field the same way, returning null on failure.
        /// </summary>
        internal static HitData GetLastHit(Character creature)
        {
            try { FieldInfo field = AccessTools.Field(typeof(Character), "m_lastHit"); return field == null ? null : field.GetValue(creature) as HitData; }
            catch { return null; }
        }

        /// <summary>
        /// Prefers the hover name, fetched with name decorations suppressed, then the GameObject
        /// name, then a fixed label when both throw.
        /// </summary>
        internal static string SafeName(Character creature)
        {
            try { SuppressNameDecorations = true; string name = creature.GetHoverName(); if (!string.IsNullOrEmpty(name)) return name; }
            catch { }
            finally { SuppressNameDecorations = false; }
            try { return creature.gameObject.name; }
            catch { return "Tamed Creature"; }
        }
    }
}
