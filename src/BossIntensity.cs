/*
 * Lets the local player pick an intensity step for a boss altar and carries that choice through to
 * the boss's monster levels. Tick changes the step stored in the player's custom data, and
 * HoverLine shows it on the altar. When the player summons, UseItemPrefix or InteractPrefix checks
 * the extra cost and calls Begin. Begin records a Pending entry and sends the step over the bowl's
 * RPC. SpawnInitiated then takes the extra offerings from the inventory, while the bowl's owner
 * keeps the step (OnAsked) and turns it into a Spawn record (BeforeSpawn) that TakeSpawn matches
 * to the created boss by prefab name and distance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.UI;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// Pick how tough a boss is before offering it to its altar: more levels
    /// for more offerings, and so a higher item level on what it drops.
    ///
    /// The intensity is the player's own choice, kept per boss in their
    /// custom data. It is sent with the summoning to the altar's owner,
    /// and handed out again when the boss spawns.
    /// </summary>
    internal static class BossIntensity
    {
        internal const string Section = "22 - Boss intensity";

        /// <summary>
        /// These are set only in Bind, and Get, Set, Tick and HoverLine read MaxSteps and the other
        /// entries without a null check, so Bind has to run first.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> MaxSteps;
        internal static ConfigEntry<int> LevelsPerStep;
        internal static ConfigEntry<int> ExtraPerStep;
        internal static ConfigEntry<KeyCode> UpKey;
        internal static ConfigEntry<KeyCode> DownKey;

        /// <summary>
        /// Registered on each bowl in RegisterRpc and invoked from Begin; it carries the chosen
        /// step count.
        /// </summary>
        private const string Rpc = "ZallaRex_BossIntensity";
        /// <summary>
        /// Prefix joined with the boss prefab name in Key to form the custom-data key.
        /// </summary>
        private const string KSaved = "ZallaRex_BossIntensity_";

        /// <summary>
        /// What the summoning client has offered at one bowl, held until that bowl's
        /// spawn-initiated RPC arrives.
        /// </summary>
        private sealed class Pending
        {
            public string Item;     // the boss item's name
            public int Extra;       // how many more were offered up
            public int Steps;
            /// <summary>
            /// Time.time at Begin; SpawnInitiated ignores an entry older than 120 seconds.
            /// </summary>
            public float Time;
        }

        /// <summary>
        /// Queued on the bowl's owner just before the boss is spawned, and consumed by TakeSpawn.
        /// </summary>
        private sealed class Spawn
        {
            public string Prefab;   // the boss prefab, without "(Clone)"
            public Vector3 At;
            public int Levels;      // monster levels to add
            public int Steps;
            /// <summary>
            /// Time.time when queued; TakeSpawn drops entries older than 60 seconds.
            /// </summary>
            public float Time;
        }

        /// <summary>
        /// Accessors for private OfferingBowl fields, looked up by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<OfferingBowl, ZNetView> NView =
            AccessTools.FieldRefAccess<OfferingBowl, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<OfferingBowl, Vector3> SpawnPoint =
            AccessTools.FieldRefAccess<OfferingBowl, Vector3>("m_bossSpawnPoint");

        /// <summary>
        /// Either lookup may yield null; IsQueued and Stands treat that as not queued and as no
        /// stands.
        /// </summary>
        private static readonly MethodInfo FindStandsMethod =
            AccessTools.Method(typeof(OfferingBowl), "FindItemStands");

        private static readonly MethodInfo QueuedMethod =
            AccessTools.Method(typeof(OfferingBowl), "IsBossSpawnQueued");

        /// <summary>
        /// Keyed by bowl on the summoning client; _asked holds, on the owner, the received step and
        /// its Time.time.
        /// </summary>
        private static readonly Dictionary<OfferingBowl, Pending> _pending = new Dictionary<OfferingBowl, Pending>();
        private static readonly Dictionary<OfferingBowl, KeyValuePair<int, float>> _asked = new Dictionary<OfferingBowl, KeyValuePair<int, float>>();
        private static readonly List<Spawn> _spawns = new List<Spawn>();

        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Boss intensity", true,
                "While looking at a boss altar, + and - pick an intensity before you summon: the boss gets more levels and costs more offerings, and" +
                " drops gear of a higher item level with better rarity odds. Needs ZallaRex's monster levels (6 - Monsters) on.");
            MaxSteps = cfg.Bind(Section, "Highest intensity", 10,
                new ConfigDescription("The highest intensity you can pick.", new AcceptableValueRange<int>(0, 50)));
            LevelsPerStep = cfg.Bind(Section, "Boss levels per intensity", 5,
                new ConfigDescription("Levels each step of intensity adds to the boss.", new AcceptableValueRange<int>(0, 50)));
            ExtraPerStep = cfg.Bind(Section, "Extra offerings per intensity", 1,
                new ConfigDescription("How many more of the boss's offering each step costs" +
                    " (2 Deer Trophies for Eikthyr at intensity 0, 3 at 1, 4 at 2...).",
                    new AcceptableValueRange<int>(0, 20)));
            UpKey = cfg.Bind(Section, "Raise intensity key", KeyCode.Equals,
                "Raises the intensity while you look at a boss altar (the +/= key; keypad + works too).");
            DownKey = cfg.Bind(Section, "Lower intensity key", KeyCode.Minus,
                "Lowers the intensity while you look at a boss altar (keypad - works too).");
        }

        /// <summary>
        /// Reads false until Bind has created Enabled.
        /// </summary>
        private static bool On { get { return Enabled != null && Enabled.Value; } }

        private static bool IsBossAltar(OfferingBowl b)
        {
            return b != null && b.m_bossPrefab != null;
        }

        /// <summary>Stored per summoning player, by prefab: several altars of one boss share it.</summary>
        private static string Key(OfferingBowl b)
        {
            return b.m_bossPrefab != null ? b.m_bossPrefab.name : (b.m_name ?? "");
        }

        private static bool IsQueued(OfferingBowl b)
        {
            // Any reflection failure counts as not queued, so the patches fall back to vanilla.
            try { return QueuedMethod != null && (bool)QueuedMethod.Invoke(b, null); }
            catch { return false; }
        }

        private static List<ItemStand> Stands(OfferingBowl b)
        {
            // Always returns a list, empty on a missing method or failure, so callers can loop
            // without checks.
            try { return FindStandsMethod?.Invoke(b, null) as List<ItemStand> ?? new List<ItemStand>(); }
            catch { return new List<ItemStand>(); }
        }

        internal static int Get(OfferingBowl b)
        {
            Player p = Player.m_localPlayer;
            if (p == null || b == null) return 0;

            string raw;
            int n;
            // A missing or unparseable value reads as 0; the clamp follows the current setting,
            // e.g. a stored 12 reads as 10 when the highest intensity is 10.
            if (!p.m_customData.TryGetValue(KSaved + Key(b), out raw) || !int.TryParse(raw, out n)) return 0;
            return Mathf.Clamp(n, 0, MaxSteps.Value);
        }

        private static void Set(OfferingBowl b, int n)
        {
            Player p = Player.m_localPlayer;
            if (p == null || b == null) return;

            // Clamped before saving, so lowering from 0 stores 0 and raising past the highest
            // stores the highest.
            p.m_customData[KSaved + Key(b)] = Mathf.Clamp(n, 0, MaxSteps.Value).ToString();
        }

        /// <summary>The shared data of the offering item that gets extra.</summary>
        private static ItemDrop.ItemData.SharedData CostItem(OfferingBowl b)
        {
            // Item bowls charge their boss item; stand bowls charge the first stand's attached
            // item, or else that stand's first supported item.
            if (!b.m_useItemStands)
                return b.m_bossItem == null ? null : b.m_bossItem.m_itemData.m_shared;

            foreach (ItemStand s in Stands(b))
            {
                if (s == null) continue;
                int id = s.GetAttachedItem();
                // An id of 0 means nothing is attached.
                GameObject prefab = id != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null) return drop.m_itemData.m_shared;
                if (s.m_supportedItems != null && s.m_supportedItems.Count > 0 && s.m_supportedItems[0] != null)
                    return s.m_supportedItems[0].m_itemData.m_shared;
            }
            return null;
        }

        private static string L(string s)
        {
            return Localization.instance == null ? (s ?? "") : Localization.instance.Localize(s ?? "");
        }

        private static string KeyText(KeyCode k)
        {
            // The default keys show as + and -; any other key shows its enum name.
            return k == KeyCode.Equals ? "+" : k == KeyCode.Minus ? "-" : k.ToString();
        }

        // ---- Picking an intensity --------------------------------------

        internal static void Tick()
        {
            // GetKeyDown only reports the frame a key went down, so this has to run every frame to
            // catch presses.
            if (!On || MaxSteps.Value <= 0) return;

            Player p = Player.m_localPlayer;
            // No change while a ZallaRex window is open or the game is not taking input.
            if (p == null || ZallarexUI.AnyWindowOpen || !Caster.GameTakesInput()) return;

            var input = BepInEx.UnityInput.Current;
            bool up = (UpKey.Value != KeyCode.None && input.GetKeyDown(UpKey.Value))
                || input.GetKeyDown(KeyCode.KeypadPlus);
            bool down = (DownKey.Value != KeyCode.None && input.GetKeyDown(DownKey.Value))
                || input.GetKeyDown(KeyCode.KeypadMinus);
            if (!up && !down) return;

            GameObject hover = p.GetHoverObject();
            // Searching the parents finds the bowl when the hovered collider sits on a child
            // object.
            OfferingBowl bowl = hover != null ? hover.GetComponentInParent<OfferingBowl>() : null;
            if (!IsBossAltar(bowl)) return;

            Set(bowl, Get(bowl) + (up ? 1 : -1));
        }

        internal static string HoverLine(OfferingBowl b)
        {
            int n = Get(b);
            ItemDrop.ItemData.SharedData item = CostItem(b);
            string cost = item != null ? L(item.m_name) : "offerings";

            // Example with step 2, 5 levels and 1 offering per step: "Intensity 2: boss +10
            // levels, 2 more" plus the item's localized name.
            string text = n <= 0
                ? string.Format("Intensity 0 (up to {0})", MaxSteps.Value)
                : string.Format("Intensity {0}: boss +{1} levels, {2} more {3}", n, n * LevelsPerStep.Value, n * ExtraPerStep.Value, cost)
                    + (b.m_useItemStands ? " from your inventory" : "");

            return "\n[<color=yellow><b>" + KeyText(UpKey.Value) + " / " + KeyText(DownKey.Value) + "</b></color>] " + text;
        }

        // ---- Offering more ---------------------------------------------

        private static void Begin(OfferingBowl b, string item, int extra, int steps)
        {
            // Replaces any earlier pending offer at the same bowl.
            _pending[b] = new Pending { Item = item, Extra = extra, Steps = steps, Time = Time.time };

            ZNetView nv = NView(b);
            // OnAsked only acts where the bowl is owned, so the step is kept there.
            if (nv != null && nv.IsValid()) nv.InvokeRPC(Rpc, steps);
        }

        /// <summary>Returns false exactly when the vanilla UseItem is skipped.</summary>
        internal static bool UseItemPrefix(OfferingBowl b, Humanoid user, ItemDrop.ItemData item, ref bool result)
        {
            // Only item bowls, only the local player and only the boss's own item are handled;
            // anything else goes to vanilla untouched.
            if (!On || !IsBossAltar(b) || b.m_useItemStands || b.m_bossItem == null
                || item == null || user != Player.m_localPlayer)
                return true;
            if (item.m_shared.m_name != b.m_bossItem.m_itemData.m_shared.m_name || IsQueued(b))
                return true;

            int n = Get(b);
            int extra = n * Mathf.Max(0, ExtraPerStep.Value);
            int have = user.GetInventory().CountItems(item.m_shared.m_name, -1, true);

            // Example with a base cost of 2 at step 2 (extra 2): 1 in hand goes to vanilla, 3
            // shows the shortfall and skips vanilla, 4 proceeds.
            if (have < b.m_bossItems) return true; // vanilla answers "not enough"

            if (have < b.m_bossItems + extra)
            {
                user.Message(MessageHud.MessageType.Center,
                    string.Format("{0}: {1} {2} / {3} (intensity {4})",
                        L(b.m_incompleteOfferText), L(item.m_shared.m_name), have, b.m_bossItems + extra, n));
                // Vanilla is skipped with a true result, so nothing is taken.
                result = true;
                return false;
            }

            Begin(b, item.m_shared.m_name, extra, n);
            // Vanilla then takes the base cost; the extra is removed later in SpawnInitiated.
            return true;
        }

        /// <summary>Returns false exactly when the vanilla Interact (a stand bowl) is skipped.</summary>
        internal static bool InteractPrefix(OfferingBowl b, Humanoid user, bool hold, ref bool result)
        {
            // Hold interactions, item bowls and a spawn already queued are left to vanilla.
            if (!On || hold || !IsBossAltar(b) || !b.m_useItemStands || user != Player.m_localPlayer || IsQueued(b))
                return true;

            // Any null or empty stand lets vanilla report the incomplete offering.
            foreach (ItemStand s in Stands(b))
                if (s == null || !s.HaveAttachment()) return true; // vanilla answers

            int n = Get(b);
            int extra = n * Mathf.Max(0, ExtraPerStep.Value);
            ItemDrop.ItemData.SharedData item = CostItem(b);

            // With no extra or no known cost item, no inventory check is made.
            if (extra > 0 && item != null)
            {
                int have = user.GetInventory().CountItems(item.m_name, -1, true);
                if (have < extra)
                {
                    user.Message(MessageHud.MessageType.Center,
                        string.Format("Intensity {0} needs {1} more {2} in your inventory ({3} / {4})",
                            n, extra, L(item.m_name), have, extra));
                    // A false result with vanilla skipped leaves the stands' items in place.
                    result = false;
                    return false;
                }
            }

            // The stands hold the base cost; the extra comes from the inventory once the boss is on its way.
            Begin(b, item != null ? item.m_name : "", item != null ? extra : 0, n);
            // With no cost item the extra is recorded as 0, so SpawnInitiated takes nothing.
            return true;
        }

        /// <summary>The boss is really on its way now: only now is the extra taken too.</summary>
        internal static void SpawnInitiated(OfferingBowl b)
        {
            Pending p;
            // Removed before the checks, so one pending offer is used at most once.
            if (!_pending.TryGetValue(b, out p)) return;
            _pending.Remove(b);

            Player me = Player.m_localPlayer;
            // Nothing is taken if the spawn comes more than 120 seconds after Begin.
            if (me == null || p.Extra <= 0 || string.IsNullOrEmpty(p.Item)
                || Time.time - p.Time > 120f) return;

            me.GetInventory().RemoveItem(p.Item, p.Extra);
            me.Message(MessageHud.MessageType.TopLeft,
                string.Format("Intensity {0}: {1} more {2} offered", p.Steps, p.Extra, L(p.Item)));
        }

        internal static void RegisterRpc(OfferingBowl b)
        {
            ZNetView nv = NView(b);
            if (nv == null) return;

            // A failed registration is logged at debug level and otherwise ignored.
            try { nv.Register<int>(Rpc, (sender, steps) => OnAsked(b, steps)); }
            catch (Exception e) { Plugin.Log.LogDebug("Boss intensity: " + e.Message); }
        }

        /// <summary>On the bowl's owner: remember the steps chosen to summon this boss.</summary>
        private static void OnAsked(OfferingBowl b, int steps)
        {
            if (b == null) return;
            ZNetView nv = NView(b);
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            // The received step is clamped to the local highest intensity; a later request
            // overwrites an earlier one.
            _asked[b] = new KeyValuePair<int, float>(Mathf.Clamp(steps, 0, Mathf.Max(0, MaxSteps.Value)), Time.time);
        }

        /// <summary>Just before DelayedSpawnBoss instantiates the boss.</summary>
        internal static void BeforeSpawn(OfferingBowl b)
        {
            if (b == null || b.m_bossPrefab == null) return;

            int steps = 0;
            KeyValuePair<int, float> asked;
            // The request is removed either way, and it only counts when enabled, above 0 and no
            // older than 120 seconds.
            if (_asked.TryGetValue(b, out asked))
            {
                _asked.Remove(b);
                if (On && asked.Key > 0 && Time.time - asked.Value <= 120f) steps = asked.Key;
            }

            // A record is queued even at step 0, so TakeSpawn still matches the boss and reports 0
            // levels.
            _spawns.Add(new Spawn
            {
                Prefab = b.m_bossPrefab.name,
                At = SpawnPoint(b),
                Levels = steps * Mathf.Max(0, LevelsPerStep.Value),
                Steps = steps,
                Time = Time.time
            });
        }

        /// <summary>The monster levels to add to a boss being created.</summary>
        internal static bool TakeSpawn(Character c, out int levels)
        {
            levels = 0;
            if (c == null || _spawns.Count == 0) return false;

            string name = c.gameObject.name;
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            // "Eikthyr(Clone)" becomes "Eikthyr", to compare with the prefab name saved in
            // BeforeSpawn.
            if (clone >= 0) name = name.Substring(0, clone);
            name = name.Trim();

            // The boss starts where the altar told it to.
            for (int i = _spawns.Count - 1; i >= 0; i--)
            {
                Spawn s = _spawns[i];
                // Walking backwards keeps RemoveAt from skipping entries; stale entries are
                // dropped even when they don't match.
                if (Time.time - s.Time > 60f) { _spawns.RemoveAt(i); continue; }

                if (s.Prefab != name) continue;
                // The character must be within 30 m of the bowl's boss spawn point.
                if (Vector3.Distance(s.At, c.transform.position) > 30f) continue;

                // Each record is handed to one character only.
                _spawns.RemoveAt(i);
                if (s.Steps > 0)
                    Plugin.Log.LogInfo(string.Format("Boss intensity: {0} at intensity {1} (+{2} levels).", name, s.Steps, s.Levels));
                levels = s.Levels;
                return true;
            }
            // False when no fresh record matches this character's name and position.
            return false;
        }
    }

    // ---- Hosting the intensity picker ------------------------------

    [HarmonyPatch(typeof(OfferingBowl), "Start")]
    internal static class BossIntensityStartPatch
    {
        /// <summary>
        /// Registers the RPC on every bowl as it starts, so Begin's request has a handler.
        /// </summary>
        private static void Postfix(OfferingBowl __instance)
        {
            try { BossIntensity.RegisterRpc(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "GetHoverText")]
    internal static class BossIntensityHoverPatch
    {
        private static void Postfix(OfferingBowl __instance, ref string __result)
        {
            try
            {
                // The line is added only for boss altars, and only when some intensity can be
                // picked.
                if (BossIntensity.Enabled != null && BossIntensity.Enabled.Value
                    && BossIntensity.MaxSteps.Value > 0 && __instance.m_bossPrefab != null)
                    __result += BossIntensity.HoverLine(__instance);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
    internal static class BossIntensityUseItemPatch
    {
        /// <summary>
        /// The game's parameters are taken by position; any exception falls back to running
        /// vanilla.
        /// </summary>
        private static bool Prefix(OfferingBowl __instance, Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            try { return BossIntensity.UseItemPrefix(__instance, __0, __1, ref __result); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "Interact")]
    internal static class BossIntensityInteractPatch
    {
        private static bool Prefix(OfferingBowl __instance, Humanoid __0, bool __1, ref bool __result)
        {
            try { return BossIntensity.InteractPrefix(__instance, __0, __1, ref __result); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "RPC_BossSpawnInitiated")]
    internal static class BossIntensityInitiatedPatch
    {
        /// <summary>
        /// Runs after vanilla's spawn-initiated handler, so the extra is taken only once the
        /// summoning went through.
        /// </summary>
        private static void Postfix(OfferingBowl __instance) { try { BossIntensity.SpawnInitiated(__instance); } catch { } }
    }

    [HarmonyPatch(typeof(OfferingBowl), "DelayedSpawnBoss")]
    internal static class BossIntensitySpawnPatch
    {
        /// <summary>
        /// Runs before vanilla spawns the boss, so the Spawn record exists when the boss's
        /// character is created.
        /// </summary>
        private static void Prefix(OfferingBowl __instance) { try { BossIntensity.BeforeSpawn(__instance); } catch { } }
    }
}
