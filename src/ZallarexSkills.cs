/*
 * Adds new skill types to Valheim's skill system, runs their EXP and level-ups, and sorts the
 * skill list. Other code calls Register for each new skill, Reassign to point an item's shared
 * data at it, Manage to put a skill under Grant's EXP rules, and SkillUnlocks.Add to set level
 * bonuses. Patch, which does nothing with the system off, hooks Skills and Localization through
 * Harmony. The hooks make the new types valid, give them definitions, icons and names, create them
 * after each load, move levels saved under retired types into them, and block vanilla raising of
 * managed skills. Grant then levels those skills and passes each new level to SkillUnlocks.Check.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.UI;
using UnityEngine;

namespace ZallaRex
{
    // ZallaRex's skill system. With it on, ZallaRex's weapons use their own skills -
    // Greatswords, Battleaxes and Sledges so far - ZallaRex's EXP rules are the ones
    // in charge, and ZallaRex's skills are added to the skill list. Off, or
    // "ZallaRex skill system: off" in the config, and Valheim's skills work as they
    // always have.

    // Add a skill with Register. Give weapons their skill with
    // ZallarexSkills.Reassign.
    internal static class ZallarexSkills
    {
        /// <summary>
        /// Only this entry is read through On, which every hook and Grant checks; the entries below
        /// are only read through their Value.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> UnlockMessages;
        /// <summary>
        /// Bound to 0-10; Grant also clamps it at 0, so a negative value can never lower a skill.
        /// </summary>
        internal static ConfigEntry<float> ExpMultiplier;
        internal static ConfigEntry<float> GemsPer100, PureGemsPer100, PureGemsPer100Silver;
        internal static ConfigEntry<float> BaseEitr;

        // Swap back for Epic Loot's enchanting category window and restore after,
        // so vanilla skill types still do their vanilla jobs.
        static bool _swapped;
        /// <summary>
        /// The skill type each reassigned item had before its first Reassign, kept so it can be
        /// shown again for a while.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData.SharedData, Skills.SkillType> _original
            = new Dictionary<ItemDrop.ItemData.SharedData, Skills.SkillType>();
        /// <summary>
        /// Filled only during a swap: the type each item had just before the swap, so RestoreSkills
        /// puts back exactly that.
        /// </summary>
        static readonly Dictionary<ItemDrop.ItemData.SharedData, Skills.SkillType> _later
            = new Dictionary<ItemDrop.ItemData.SharedData, Skills.SkillType>();
        /// <summary>
        /// Looked up by reflection on first use and then reused; stays null if the method doesn't
        /// exist, and AddWord then writes into the translation table itself.
        /// </summary>
        static MethodInfo _addWord;
        static FieldInfo _translations;
        /// <summary>
        /// Every registered skill, in registration order; IsZallarex, NameOf and IsLegacy each scan
        /// it front to back.
        /// </summary>
        static readonly List<Def> _defs = new List<Def>();
        // Art for vanilla skill types, by skill.
        static readonly Dictionary<Skills.SkillType, string> _vanillaArt = new Dictionary<Skills.SkillType, string>();
        /// <summary>
        /// Puts the skill settings in one config section; the three gem settings are only bound
        /// here.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // The section name every skill setting is filed under.
            const string S = "15 - Skills";
            Enabled = cfg.Bind(S, "ZallaRex skill system", true,
                "ZallaRex's skill system: new skills (Greatswords, Battleaxes, Sledges and more as they're added), ZallaRex's EXP rules and the skill bonuses. Off = Valheim's skills as normal. Takes effect after a restart.");
            ExpMultiplier = cfg.Bind(S, "Skill EXP multiplier", 1f, new ConfigDescription("Multiplies all skill EXP ZallaRex gives (on top of the world's own skill gain setting).", new AcceptableValueRange<float>(0f, 10f)));
            UnlockMessages = cfg.Bind(S, "Show bonus unlock messages", true, "Show a message in the middle of the screen when a skill level unlocks a bonus.");
            BaseEitr = cfg.Bind(S, "Base Eitr", 25f, new ConfigDescription(
                "Eitr every player has without food or class bonuses, so anyone can use a beginner staff. 0 = Valheim's (none).",
                new AcceptableValueRange<float>(0f, 200f)));
            GemsPer100 = cfg.Bind(S, "Gems per 100 stone or ore", 6f, new ConfigDescription(
                "How many gems you find, on average, for every 100 stone or ore that drops while mining (any biome). Which gem is random (6 kinds, so the default 6 is about 1 of each kind per 100).",
                new AcceptableValueRange<float>(0f, 100f)));
            PureGemsPer100 = cfg.Bind(S, "Pure gems per 100 stone or ore", 1f, new ConfigDescription(
                "Pure gems found for every 100 stone or ore mined in the Mountains and every biome after them.",
                new AcceptableValueRange<float>(0f, 100f)));
            PureGemsPer100Silver = cfg.Bind(S, "Pure gems per 100 silver ore", 50f, new ConfigDescription(
                "Pure gems found for every 100 silver ore mined.",
                new AcceptableValueRange<float>(0f, 100f)));
        }
        /// <summary>
        /// False before Bind runs, so any hook or call made earlier acts as if the system were off.
        /// </summary>
        internal static bool On { get { return Enabled != null && Enabled.Value; } }
        internal static IReadOnlyList<Def> Defs { get { return _defs; } }
        /// <summary>
        /// Derives a fixed skill type from the id's stable hash, so the same id gives the same type
        /// on every run and every machine.
        /// </summary>
        internal static Skills.SkillType Register(string id, string name, string description,
            Skills.SkillType iconFrom, string art = null)
        {
            // Stable hash of the prefixed id; this is what makes the type the same wherever it is
            // computed.
            int h = ("ZallaRex_skill_" + id).GetStableHashCode();
            // Clearing the sign bit keeps the type positive.
            int pos = h & 0x7fffffff;
            // Values under 1000 are lifted by 1000, e.g. a hash of 500 gives type 1500.
            if (pos < 1000) pos += 1000;
            var t = (Skills.SkillType)pos;
            // Only a negative hash gives a Legacy type: the raw hash itself. For example -5 gives
            // type 2147483643 and Legacy -5; any positive hash gives Legacy 0, which means none.
            var legacy = (Skills.SkillType)(h < 0 ? h : 0);
            _defs.Add(new Def { Id = id, Name = name, Description = description, Type = t, IconFrom = iconFrom, Art = art, Legacy = legacy });
            return t;
        }
        // Skills ZallaRex has retired into another - what their levels are saved
        // under, kept but hidden from the skill list.
        static bool IsLegacy(Skills.SkillType t)
        {
            // Defs without a retired type carry Legacy 0, so without this check type 0 would match
            // them all.
            if (t == 0) return false;
            foreach (var d in _defs) if (d.Legacy == t) return true;
            return false;
        }


        /// <summary>
        /// One registered skill. IconFrom is the skill whose icon is borrowed when Art gives no
        /// sprite; Legacy is the retired type, or 0.
        /// </summary>
        internal sealed class Def
        {
            public string Id, Name, Description, Art;
            public Skills.SkillType Type, IconFrom, Legacy;
        }

        // Give an item's skill to one of ZallaRex's skills.
        internal static void Reassign(ItemDrop.ItemData.SharedData shared, Skills.SkillType t)
        {
            // Only the first reassignment of an item records its type, so _original always holds
            // what it had before any Reassign.
            if (shared == null) return;
            if (!_original.ContainsKey(shared)) _original[shared] = shared.m_skillType;
            shared.m_skillType = t;
        }

        // Show each item with the skill Valheim gave it, whatever ZallaRex
        // reassigned, while Epic Loot builds its enchanting categories window.
        static void ShowOriginalSkills()
        {
            // Guards against a second call before RestoreSkills, which would overwrite _later with
            // the original types and lose the reassigned ones.
            if (_swapped) return;
            _swapped = true;
            foreach (var kv in _original)
            {
                // The type in use now, saved so the restore can put it back.
                Skills.SkillType hid = kv.Key.m_skillType;
                kv.Key.m_skillType = kv.Value;
                _later[kv.Key] = hid;
            }

        }
        /// <summary>
        /// Runs as a Harmony finalizer, so it runs even when the window code throws; returning the
        /// exception it was given lets that exception carry on as before.
        /// </summary>
        static Exception RestoreSkills(Exception __exception)
        {
            if (_swapped)
            {
                // Puts back each item's type as it was when the swap began, then clears _later for
                // the next swap.
                foreach (var kv in _later) kv.Key.m_skillType = kv.Value;
                _later.Clear();
                _swapped = false;
            }
            return __exception;
        }

        /// <summary>
        /// Gives a skill, vanilla or not, art to use when the skin has no icon under its key.
        /// </summary>
        internal static void SetArt(Skills.SkillType t, string art) { _vanillaArt[t] = art; }
        /// <summary>
        /// Null for an empty name or when the skin lookup throws, so callers can fall through to
        /// another icon.
        /// </summary>
        static Sprite ArtOf(string art)
        {
            if (string.IsNullOrEmpty(art)) return null;
            try { return Skin.Np(art); } catch { return null; }
        }

        /// <summary>
        /// True only for a type Register returned; retired types don't count here.
        /// </summary>
        internal static bool IsZallarex(Skills.SkillType t)
        {
            foreach (var d in _defs) if (d.Type == t) return true;
            return false;
        }
        /// <summary>
        /// Registered skills get their own name directly; any other type goes through the game's
        /// localization of "$skill_" plus its lower-case enum name, or the bare enum name if no
        /// localization exists yet.
        /// </summary>
        internal static string NameOf(Skills.SkillType t)
        {
            foreach (var d in _defs) if (d.Type == t) return d.Name;
            string key = "$skill_" + t.ToString().ToLowerInvariant();
            return Localization.instance != null ? Localization.instance.Localize(key) : t.ToString();
        }

        // --- adding the skills to Valheim's skill list --------------------

        internal static void AddDefs(Skills skills)
        {
            // A def already in the list is skipped below, so running this again on the same Skills
            // adds no duplicates.
            if (!On || skills == null || skills.m_skills == null) return;
            foreach (var d in _defs)
            {
                bool has = false;
                foreach (var def in skills.m_skills)
                    if (def != null && def.m_skill == d.Type) { has = true; break; }
                if (has) continue;

                // Icon order for a new skill: its own art, else the icon of the skill named in
                // IconFrom, else none.
                Sprite icon = ArtOf(d.Art);
                if (icon == null) foreach (var def in skills.m_skills)
                        if (def != null && def.m_skill == d.IconFrom) { icon = def.m_icon; break; }
                // Each new definition starts with a step of 1.
                skills.m_skills.Add(new Skills.SkillDef
                {
                    m_skill = d.Type, m_icon = icon, m_description = d.Description, m_increseStep = 1f
                });
                // Keep a retired skill in the list (hidden later), under the
                // same art, so its old level can be moved into its new one.
                if (d.Legacy != 0)
                    skills.m_skills.Add(new Skills.SkillDef
                    {
                        m_skill = d.Legacy, m_icon = icon, m_description = d.Description, m_increseStep = 1f
                    });
            }
            // Icons from ZallaRex's skin, where a skill has its own sprite, else
            // the art set for it.
            foreach (var sd in skills.m_skills)
            {
                // Runs over every definition, vanilla ones too: a skin icon under the skill's key
                // wins, else the art set by SetArt; if neither is found the icon stays as it was.
                if (sd == null) continue;
                Sprite sp = null;
                // A type with no key passes null to the skin lookup; any failure leaves sp null.
                try { sp = Skin.SkillIcon(IconKey(sd.m_skill)); } catch { }
                string art;
                if (sp == null && _vanillaArt.TryGetValue(sd.m_skill, out art)) sp = ArtOf(art);
                if (sp != null) sd.m_icon = sp;
            }
            // Names are added after the definitions so the new skills have names at once.
            AddNames();
        }

        // The skills' names, added to the localization (again when the
        // language changes).
        internal static void AddNames() { AddNames(Localization.instance); }
        /// <summary>
        /// Keys have no "$"; the game's lookup of "$skill_&lt;type&gt;", as in NameOf, finds them.
        /// </summary>
        internal static void AddNames(Localization loc)
        {
            if (loc == null) return;
            foreach (var d in _defs)
            {
                // The enum name of a type with no named member is its number, so the key comes out
                // like "skill_1500".
                string key = "skill_" + d.Type.ToString().ToLowerInvariant();
                AddWord(loc, key, d.Name);
            }
        }
        /// <summary>
        /// Tries the game's AddWord method first; if it doesn't exist, writes straight into the
        /// m_translations dictionary. Any failure leaves the word out without an error.
        /// </summary>
        static void AddWord(Localization loc, string key, string text)
        {
            try
            {
                if (_addWord == null) _addWord = AccessTools.Method(typeof(Localization), "AddWord", new[] { typeof(string), typeof(string) });
                if (_addWord != null) { _addWord.Invoke(loc, new object[] { key, text }); return; }
                if (_translations == null) _translations = AccessTools.Field(typeof(Localization), "m_translations");
                var d = _translations?.GetValue(loc) as Dictionary<string, string>;
                if (d != null) d[key] = text;
            }
            catch { }
        }

        // --- ZallaRex's EXP ----------------------------------------------------

        static readonly HashSet<Skills.SkillType> _managed = new HashSet<Skills.SkillType>();
        /// <summary>
        /// A managed skill gets EXP only through Grant; BlockVanillaRaise drops the game's own
        /// raises for it.
        /// </summary>
        internal static void Manage(Skills.SkillType t) { _managed.Add(t); }
        internal static bool Managed(Skills.SkillType t) { return On && _managed.Contains(t); }

        /// <summary>
        /// True only while OnLevelUp is calling the game's level-up, on the thread doing it.
        /// </summary>
        internal static bool Granting { get { return _granting; } }
        /// <summary>
        /// Levels of the local player, cached for one frame only so repeated reads in a frame skip
        /// the game call.
        /// </summary>
        static readonly Dictionary<Skills.SkillType, float> _levelCache = new Dictionary<Skills.SkillType, float>();
        /// <summary>
        /// -1 matches no frame, so the first Level call always starts a fresh cache.
        /// </summary>
        static int _levelFrame = -1;

        /// <summary>
        /// The game's GetSkill method, shared by SkillOf and SkillsLoaded and found on first use.
        /// </summary>
        static MethodInfo _getSkill;
        /// <summary>
        /// The player the cache belongs to; a different player clears it even in the same frame.
        /// </summary>
        static Player _levelFor;
        /// <summary>
        /// Fetches the skill record through the game's GetSkill by reflection; null for a missing
        /// player, type 0, a missing method or any error.
        /// </summary>
        internal static Skills.Skill SkillOf(Player p, Skills.SkillType t)
        {
            if (p == null || t == 0) return null;
            try
            {
                if (_getSkill == null) _getSkill = AccessTools.Method(typeof(Skills), "GetSkill", new[] { typeof(Skills.SkillType) });
                return _getSkill?.Invoke(p.GetSkills(), new object[] { t }) as Skills.Skill;
            }
            catch { return null; }
        }
        /// <summary>
        /// Other players are read straight from the game each time; only the local player goes
        /// through the per-frame cache.
        /// </summary>
        internal static float Level(Player p, Skills.SkillType t)
        {
            if (p == null || t == 0) return 0f;
            if (p != Player.m_localPlayer) return p.GetSkillLevel(t);
            // A new frame or a new player empties the cache, so a level is never older than the
            // current frame.
            if (_levelFrame != Time.frameCount || _levelFor != p)
            {
                _levelCache.Clear(); _levelFrame = Time.frameCount; _levelFor = p;
            }
            float v;
            if (!_levelCache.TryGetValue(t, out v)) _levelCache[t] = v = p.GetSkillLevel(t);
            return v;
        }
        internal static float Level(Skills.SkillType t) { return Level(Player.m_localPlayer, t); }

        /// <summary>
        /// EXP needed to go from the whole level below to the next: floor(level + 1)^1.5 / 2 + 0.5.
        /// Level 0 needs 1, level 3 needs 4^1.5 / 2 + 0.5 = 4.5, level 99 needs 1000 / 2 + 0.5 =
        /// 500.5.
        /// </summary>
        internal static float Requirement(float level) { return Mathf.Pow(Mathf.Floor(level + 1f), 1.5f) * 0.5f + 0.5f; }

        // Raising one of ZallaRex's skills runs Valheim's level-up too. Never goes down.
        internal static void Grant(Player p, Skills.SkillType t, float amount)
        {
            // Only the local player gains, and only positive amounts; type 0 or the system off
            // gives nothing.
            if (!On || p == null || p != Player.m_localPlayer || amount <= 0f || t == 0) return;
            Skills.Skill s = SkillOf(p, t);
            // A missing record, a record with no definition, or a skill at 100 takes no EXP.
            if (s == null || s.m_info == null || s.m_level >= 100f) return;
            float mod = 1f;
            // Status effects may scale the gain through mod; if that throws, mod stays 1.
            try { p.GetSEMan().ModifyRaiseSkill(t, ref mod); } catch { }
            // Final gain is amount x multiplier x status modifier x the world's skill gain rate;
            // e.g. 2 x 1 x 1 x 1 = 2.
            float gained = amount * Mathf.Max(0f, ExpMultiplier.Value) * mod * Game.m_skillGainRate;
            if (gained <= 0f) return;

            // The level before this grant, used to tell a first level-up from later ones.
            float start = s.m_level;
            s.m_accumulator += gained;
            // Caps one grant at 100 level-ups.
            int guard = 0;
            // Spends the accumulator one level at a time. From level 0 with 0 EXP, a gain of 2
            // pays 1 for level 1 and keeps 1, which is under the 1.914 level 1 needs, so the loop
            // stops at level 1.
            while (s.m_level < 100f && s.m_accumulator >= Requirement(s.m_level) && guard++ < 100)
            {
                s.m_accumulator -= Requirement(s.m_level);
                s.m_level = Mathf.Clamp(s.m_level + 1f, 0f, 100f);
                // Runs once for each level gained, so each level is reported and checked for
                // unlocks.
                OnLevelUp(p, t, s, start);
            }
            // At the cap, leftover EXP is dropped.
            if (s.m_level >= 100f) s.m_accumulator = 0f;
        }

        /// <summary>
        /// Per thread, so a raise on another thread never sees this thread's flag.
        /// </summary>
        [ThreadStatic]
        static bool _granting;

        // The level-up itself: Valheim's OnSkillLevelup, then a level-up
        // message (in the middle of the screen for a first level) and the
        // unlock check.
        static void OnLevelUp(Player p, Skills.SkillType t, Skills.Skill s, float startLevel)
        {
            // While set, BlockVanillaRaise lets every RaiseSkill call through, including any made
            // during the game's level-up.
            _granting = true;
            try { p.OnSkillLevelup(t, s.m_level); }
            catch { }
            finally { _granting = false; }
            try
            {
                // A grant that began at level 0 shows in the middle of the screen; later ones top
                // left.
                MessageHud.MessageType mt = startLevel <= 0f ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft;
                p.Message(mt, "$msg_skillup $skill_" + t.ToString().ToLowerInvariant() + ": " + ((int)s.m_level).ToString(), 0, s.m_info.m_icon);
            }
            catch { }
            // Passes the new whole level, so only unlocks at exactly this level fire.
            SkillUnlocks.Check(p, t, (int)s.m_level);
        }

        // --- patching -----------------------------------------------------

        internal static void Patch(Harmony h)
        {
            // With the system off nothing is patched, and the game's skills run untouched.
            if (!On) return;
            // Impactful Skills does the same jobs, so warn that the two stack.
            if (Chainloader.PluginInfos.ContainsKey("SomeModder.ImpactfulSkills"))
                Plugin.Log.LogWarning("Impactful Skills is installed. ZallaRex's skill system does the same jobs, so the two will stack on the skills both change. Removing Impactful Skills is recommended.");
            // Postfix: adds the definitions and then creates the skills, as after a load.
            Hook(typeof(Skills), nameof(Skills.Awake), null, null, nameof(SkillsAwake));
            Hook(typeof(Skills), nameof(Skills.IsSkillValid), new[] { typeof(Skills.SkillType) }, null, nameof(IsValid));
            // The only prefix, and it can skip the game's RaiseSkill for managed skills.
            Hook(typeof(Skills), nameof(Skills.RaiseSkill), new[] { typeof(Skills.SkillType), typeof(float) }, nameof(BlockVanillaRaise), null);
            // Adds the names again whenever a language is set up, since that can replace the
            // translation table.
            Hook(typeof(Localization), "SetupLanguage", null, null, nameof(LanguageChanged));
            Hook(typeof(Skills), nameof(Skills.Load), null, null, nameof(SkillsLoaded));
            // Postfix on the list the skill screen shows: hides retired types and sorts it.
            Hook(typeof(Skills), "GetSkillList", null, null, nameof(HideRetired));

            // Epic Loot builds its "Enchanting Categories" window by reading
            // every item's skillType and finding its display name, so ZallaRex's
            // reassignments made those items vanish from it. Show the original
            // skill around its refresh instead (the skills themselves are
            // untouched).
            if (Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot"))
            {
                try
                {
                    // Looked up by name, so nothing is patched when that type or method isn't
                    // found.
                    var cls = AccessTools.TypeByName("EpicLoot.Magic.AutoAddEnchantableItems");
                    var m = cls != null ? AccessTools.Method(cls, "CheckAndAddAllEnchantableItems") : null;
                    if (m != null) h.Patch(m,
                        prefix: new HarmonyMethod(typeof(ZallarexSkills), nameof(ShowOriginalSkills)),
                        finalizer: new HarmonyMethod(typeof(ZallarexSkills), nameof(RestoreSkills)));
                }
                catch (Exception e) { Plugin.Log.LogWarning("Skills: Epic Loot enchanting categories: " + e.Message); }
            }

            // Patches one method, logging and skipping it if it can't be found or patched, so one
            // failure doesn't stop the other hooks; with args null the method is found by name
            // alone.
            void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null)
            {
                try
                {
                    // Null args matches by name alone; an array picks the overload with those
                    // parameters.
                    var orig = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                    if (orig == null) { Plugin.Log.LogWarning("Skills: " + t.Name + "." + method + " not found (game update?)"); return; }
                    h.Patch(orig,
                        prefix: prefix != null ? new HarmonyMethod(typeof(ZallarexSkills), prefix) : null,
                        postfix: postfix != null ? new HarmonyMethod(typeof(ZallarexSkills), postfix) : null);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Skills (" + t.Name + "." + method + "): " + e.Message); }
            }
        }

        // Retired skills and Elemental magic don't show in the skill list.
        static void HideRetired(List<Skills.Skill> __result)
        {
            // Edits the game's returned list in place.
            if (!On || __result == null) return;
            // Elemental magic and every retired type leave the shown list; their saved levels stay
            // in the skill data.
            __result.RemoveAll(s => s != null && s.m_info != null && (s.m_info.m_skill == Skills.SkillType.ElementalMagic || IsLegacy(s.m_info.m_skill)));
            // Sorted in ZallaRex's order: weapons, then defence, movement, magic
            // and the rest.
            try
            {
                // Each skill's sort key is its place in Order(); unlisted skills get 10000 plus
                // their list index. For example, two unlisted skills at places 3 and 7 get keys
                // 10003 and 10007, so they stay in their old order behind all listed ones.
                var ord = Order();
                var pairs = new List<KeyValuePair<int, Skills.Skill>>();
                for (int i = 0; i < __result.Count; i++)
                {
                    var s = __result[i];
                    int k = s != null && s.m_info != null && ord.TryGetValue(s.m_info.m_skill, out int o) ? o : 10000 + i;
                    pairs.Add(new KeyValuePair<int, Skills.Skill>(k, s));
                }
                // The keys are all different, so the sorted order is fully fixed.
                pairs.Sort((a, b) => a.Key.CompareTo(b.Key));
                __result.Clear();
                // If anything throws before this point, the list keeps the game's order; after the
                // filter it is never left half filled.
                foreach (var p in pairs) __result.Add(p.Value);
            }
            catch { }
        }

        // Icon keys in ZallaRex's skin, by skill.
        static Dictionary<Skills.SkillType, string> _iconKeys;
        /// <summary>
        /// Built once on first call. A type of 0 is skipped and a type already listed keeps its
        /// first key, so a skill never registered, or one sharing a type, doesn't change the table.
        /// </summary>
        internal static string IconKey(Skills.SkillType t)
        {
            if (_iconKeys == null)
            {
                var d = new Dictionary<Skills.SkillType, string>();
                // Keeps the first key given for a type and ignores types equal to 0.
                void Add(Skills.SkillType st, string key) { if (st != 0 && !d.ContainsKey(st)) d[st] = key; }

                // Each skill's key in the skin; a type with no key here gets null.
                Add(Skills.SkillType.Swords, "swords");
                Add(WeaponSkills.Greatswords, "greatswords");
                Add(Skills.SkillType.Knives, "knives");
                Add(Skills.SkillType.Axes, "axes");
                Add(WeaponSkills.Battleaxes, "battleaxes");
                Add(Skills.SkillType.Clubs, "clubs");
                Add(WeaponSkills.Sledges, "sledges");
                Add(Skills.SkillType.Spears, "spears");
                Add(Skills.SkillType.Polearms, "polearms");
                Add(Skills.SkillType.Unarmed, "fists");
                Add(Skills.SkillType.Bows, "bows");
                Add(Skills.SkillType.Crossbows, "crossbows");
                Add(Skills.SkillType.Blocking, "blocking");
                Add(Skills.SkillType.Dodge, "dodge");
                Add(Skills.SkillType.Run, "run");
                Add(Skills.SkillType.Jump, "jump");
                Add(Skills.SkillType.Swim, "swim");
                Add(Skills.SkillType.Sneak, "sneak");
                Add(MagicSchools.Fire, "fire");
                Add(MagicSchools.Frost, "frost");
                Add(MagicSchools.Lightning, "lightning");
                Add(MagicSchools.Arcane, "arcane");
                Add(MagicSchools.Spatial, "spatial");
                Add(MagicSchools.Holy, "holy");
                Add(MagicSchools.Spirit, "spirit");
                Add(MagicSchools.Nature, "nature");
                Add(MagicSchools.Blood, "blood");
                Add(MagicSchools.Shadow, "shadow");
                Add(MagicSchools.Necrotic, "necrotic");
                Add(MagicSchools.Summoning, "summoning");
                Add(MagicSchools.Earth, "earth");
                Add(Skills.SkillType.WoodCutting, "woodcutting");
                Add(Skills.SkillType.Pickaxes, "pickaxes");
                Add(Skills.SkillType.Fishing, "fishing");
                Add(Skills.SkillType.Farming, "farming");
                Add(Skills.SkillType.Crafting, "crafting");
                Add(CraftingSkills.Forging, "forging");
                Add(Skills.SkillType.Cooking, "cooking");
                Add(CraftingSkills.Alchemy, "alchemy");
                Add(Skills.SkillType.Ride, "riding");
                Add(UtilitySkills.AnimalHandling, "animalhandling");
                Add(UtilitySkills.Packmaster, "packmaster");
                Add(UtilitySkills.Sailing, "sailing");
                _iconKeys = d;
            }
            // Null for any type missing from the table.
            string k; return _iconKeys.TryGetValue(t, out k) ? k : null;
        }

        // The order skills show in. Skills not listed go behind the listed
        // ones, in their list order.
        static Dictionary<Skills.SkillType, int> _order;
        /// <summary>
        /// Built once and cached; each type maps to its index in the list below.
        /// </summary>
        static Dictionary<Skills.SkillType, int> Order()
        {
            // Built once; later calls return the cached table.
            if (_order != null) return _order;
            var o = new List<Skills.SkillType>
            {
                // Weapons' skills first.
                Skills.SkillType.Swords, WeaponSkills.Greatswords, Skills.SkillType.Knives,
                Skills.SkillType.Axes, WeaponSkills.Battleaxes, Skills.SkillType.Clubs, WeaponSkills.Sledges,
                Skills.SkillType.Spears, Skills.SkillType.Polearms, Skills.SkillType.Unarmed,
                Skills.SkillType.Bows, Skills.SkillType.Crossbows,
                // Defence and movement.
                Skills.SkillType.Blocking, Skills.SkillType.Dodge,
                Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Swim, Skills.SkillType.Sneak,
                // Magic (ZallaRex's own order).
                MagicSchools.Fire, MagicSchools.Frost, MagicSchools.Lightning, MagicSchools.Arcane,
                MagicSchools.Spatial, MagicSchools.Holy, MagicSchools.Spirit, MagicSchools.Nature,
                MagicSchools.Blood, MagicSchools.Shadow, MagicSchools.Necrotic, MagicSchools.Summoning,
                MagicSchools.Earth,
                // Gathering, crafting and the rest.
                Skills.SkillType.WoodCutting, Skills.SkillType.Pickaxes, Skills.SkillType.Fishing,
                Skills.SkillType.Farming, Skills.SkillType.Crafting, CraftingSkills.Forging,
                Skills.SkillType.Cooking, CraftingSkills.Alchemy, Skills.SkillType.Ride,
                UtilitySkills.AnimalHandling, UtilitySkills.Packmaster, UtilitySkills.Sailing,
            };
            var d = new Dictionary<Skills.SkillType, int>();
            // Type 0 is skipped and a repeated type keeps its first index, as in IconKey.
            for (int i = 0; i < o.Count; i++) if (o[i] != 0 && !d.ContainsKey(o[i])) d[o[i]] = i;
            return _order = d;
        }
        // After every load, get our skills and the managed ones - getting one
        // adds it - and then move anything found under a retired skill type
        // into its new one.
        static FieldInfo _skillData;

        /// <summary>
        /// Postfix on the game's load, also run from SkillsAwake. Touches every registered and
        /// managed type, except elemental magic, through GetSkill, then moves retired levels. Any
        /// error is logged and the rest is skipped.
        /// </summary>
        static void SkillsLoaded(Skills __instance)
        {
            try
            {
                if (!On || __instance == null) return;
                // Without GetSkill nothing here can run, so the method stops.
                if (_getSkill == null) _getSkill = AccessTools.Method(typeof(Skills), "GetSkill", new[] { typeof(Skills.SkillType) });
                if (_getSkill == null) return;
                var toList = new List<Skills.SkillType>();
                foreach (var d in _defs) toList.Add(d.Type);
                foreach (var t in _managed)
                    if (t != Skills.SkillType.ElementalMagic && !toList.Contains(t)) toList.Add(t);
                // Registered types first, then managed ones not already listed.
                foreach (var t in toList) _getSkill.Invoke(__instance, new object[] { t });

                // The live dictionary of skill records, read by reflection so retired entries can
                // be taken out.
                if (_skillData == null) _skillData = AccessTools.Field(typeof(Skills), "m_skillData");
                var data = _skillData?.GetValue(__instance) as Dictionary<Skills.SkillType, Skills.Skill>;
                if (data == null) return;
                foreach (var d in _defs)
                {
                    if (d.Legacy == 0) continue;
                    if (!data.TryGetValue(d.Legacy, out Skills.Skill old)) continue;
                    // The retired entry is always removed, even when its value is null or there is
                    // nothing to move it into.
                    data.Remove(d.Legacy);
                    if (old == null) continue;
                    Skills.Skill now = _getSkill.Invoke(__instance, new object[] { d.Type }) as Skills.Skill;
                    if (now == null) continue;
                    // The higher level wins, and on equal levels the larger accumulator. An old 20
                    // over a new 15 makes the new skill 20 with the old accumulator; an old 10
                    // leaves a new 15 alone.
                    if (old.m_level > now.m_level || (old.m_level == now.m_level && old.m_accumulator > now.m_accumulator))
                    {
                        now.m_level = old.m_level;
                        now.m_accumulator = old.m_accumulator;
                    }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Skills: couldn't list ZallaRex's skills: " + e.Message); }
        }

        /// <summary>
        /// Adds the definitions first, so the skills created after them already have their
        /// definitions.
        /// </summary>
        static void SkillsAwake(Skills __instance)
        {
            try { AddDefs(__instance); } catch (Exception e) { Plugin.Log.LogWarning("Skills: " + e.Message); }
            SkillsLoaded(__instance);
        }

        /// <summary>
        /// Postfix: makes registered and retired types valid where the game found them invalid; it
        /// never makes a valid type invalid.
        /// </summary>
        static void IsValid(Skills.SkillType __0, ref bool __result)
        {
            if (!__result && On && (IsZallarex(__0) || IsLegacy(__0))) __result = true;
        }

        /// <summary>
        /// Runs after each language setup and adds the names to that instance.
        /// </summary>
        static void LanguageChanged(Localization __instance)
        {
            try { AddNames(__instance); } catch { }
        }

        // Managed skills level up only through ZallaRex's own code (Grant);
        // Valheim's own raising of them is blocked.
        static bool BlockVanillaRaise(Skills.SkillType __0)
        {
            // Checked first, so a raise made during ZallaRex's own level-up always goes through.
            if (_granting) return true;
            // A Harmony prefix returning false skips the game's method, so managed skills gain
            // nothing from it.
            return !Managed(__0);
        }
    }


    /// <summary>
    /// Holds the bonuses each skill unlocks at given levels and reports them when that level is
    /// reached.
    /// </summary>
    internal static class SkillUnlocks
    {
        /// <summary>
        /// Lists by skill type, filled by Add; one type's bonuses are kept in the order they were
        /// added.
        /// </summary>
        static readonly Dictionary<Skills.SkillType, List<Unlock>> _all = new Dictionary<Skills.SkillType, List<Unlock>>();

        internal sealed class Unlock
        {
            public int Level;
            public string Name, Text;
        }

        // Bonuses a skill unlocks at a level.
        internal static void Add(Skills.SkillType t, int level, string name, string text)
        {
            // Duplicates aren't checked: adding the same level twice makes two entries, and both
            // fire.
            List<Unlock> l;
            if (!_all.TryGetValue(t, out l)) _all[t] = l = new List<Unlock>();
            l.Add(new Unlock { Level = level, Name = name, Text = text });
        }
        /// <summary>
        /// An empty sequence for a skill with no bonuses, so callers can loop without a null check.
        /// </summary>
        internal static IEnumerable<Unlock> For(Skills.SkillType t)
        {
            List<Unlock> l;
            return _all.TryGetValue(t, out l) ? (IEnumerable<Unlock>)l : Array.Empty<Unlock>();
        }

        // Called where a skill can go up: a log message and a screen message
        // for every unlock the character just reached.
        internal static void Check(Player p, Skills.SkillType t, int level)
        {
            // Bonus messages turned off or not yet bound, or no player, means nothing is shown or
            // logged.
            if (ZallarexSkills.UnlockMessages == null || !ZallarexSkills.UnlockMessages.Value || p == null) return;
            foreach (var u in For(t))
            {
                // Only exact matches fire; Grant calls this for each level it passes, so a jump of
                // several levels still reaches every bonus on the way.
                if (u.Level != level) continue;
                try
                {
                    // A gold title line with the skill name and level, then the bonus text below
                    // it.
                    p.Message(MessageHud.MessageType.Center,
                        "<color=#ffd56a>" + ZallarexSkills.NameOf(t) + " " + level + ": " + u.Name + "</color>\n" + u.Text);
                }
                catch { }
                // Logged even if the screen message failed.
                Log(ZallarexSkills.NameOf(t) + " " + level + ": " + u.Name, u.Text);
            }
        }

        /// <summary>
        /// Two separate attempts: the message log, through MessageHud's AddLog found by reflection,
        /// and a chat line. Either can fail or be missing without stopping the other.
        /// </summary>
        static void Log(string title, string text)
        {
            try
            {
                if (MessageHud.instance != null)
                {
                    if (_addLog == null) _addLog = AccessTools.Method(typeof(MessageHud), "AddLog", new[] { typeof(string) });
                    _addLog?.Invoke(MessageHud.instance, new object[] { title + "\n" + text });
                }
            }
            catch { }
            try
            {
                if (Chat.instance != null)
                    Chat.instance.AddString("<color=#ffd56a>[Skill bonus] " + title + "</color> - " + text);
            }
            catch { }
        }
        /// <summary>
        /// Found on first use and reused; if it stays null the log step does nothing.
        /// </summary>
        static MethodInfo _addLog;
    }
}
