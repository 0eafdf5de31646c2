/*
 * Stores and reads one character's class progress as strings in the local player's m_customData:
 * the chosen class, per-class XP with a fractional carry, talent ranks, a 20-slot skill bar and
 * the bosses each class has killed. Every write goes through Set, which bumps Version. Tick
 * compares that counter and the player each frame and calls TalentEffects.Refresh on any change.
 * XP becomes a level through a cumulative table that is rebuilt when the XP settings change, and
 * old saved XP is migrated once per player before it is read. Talent ranks are parsed once per
 * class and cached until the local player changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // -----------------------------------------------------------------
    // Everything a character stores: class, level, XP and the skill bar.
    // Kept in Player.m_customData, which travels with the character in
    // its saved .fch file; it is never copied into your vanilla world.
    // -----------------------------------------------------------------
    public static class Progress
    {
        /// <summary>
        /// Parsed talent ranks per class Id. TalentRanks hands out these dictionaries themselves,
        /// so a caller that edits one edits the cache.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, int>> _talentCache = new Dictionary<string, Dictionary<string, int>>();
        /// <summary>
        /// Starts at -1 while Version starts at 0, so the first Tick that has a player always
        /// refreshes.
        /// </summary>
        static int _seenVersion = -1;
        static Player _seenPlayer;

        const string KClass = "ZallaRex_Class";
        const string KXp = "ZallaRex_XP_";         // ZallaRex_XP_<classId>
        const string KTalents = "ZallaRex_Talents_"; // "id:rank,id:rank"
        const string KBar = "ZallaRex_Bar_";       // ZallaRex_Bar_<classId>, 20 slots "|"-separated
        static long[] _total;  // _total[level] = EXP needed to be that level
        /// <summary>
        /// Level count the table was built for, never below 2.
        /// </summary>
        static int _tableMax;
        /// <summary>
        /// Fingerprint of the four XP settings; when it moves, BuildTable rebuilds.
        /// </summary>
        static float _tableKey;

        // Bump on anything that should repaint UI or refresh bonuses.
        public static int Version { get; private set; }
        public static void Touch() { Version++; }

        /// <summary>
        /// Null while there is no local player: Get then returns null and Set writes nothing.
        /// </summary>
        static Dictionary<string, string> Data =>
            Player.m_localPlayer != null ? Player.m_localPlayer.m_customData : null;

        static string Get(string key)
        {
            Dictionary<string, string> d = Data;
            string v;
            return (d != null && d.TryGetValue(key, out v)) ? v : null;
        }

        /// <summary>
        /// Every stored change bumps Version, so UI and talent bonuses recompute on the next Tick.
        /// </summary>
        static void Set(string key, string value)
        {
            Dictionary<string, string> d = Data;
            if (d == null) return;
            d[key] = value;
            Touch();
        }

        // ---- class and level ----
        public static ZallarexClass Current => Classes.Get(Get(KClass));

        /// <summary>
        /// Does nothing when no player is loaded. A null class is stored as an empty id.
        /// ClassSetup.OnClassChanged runs after the new id is saved, so Current already returns the
        /// new class inside it.
        /// </summary>
        public static void SetClass(ZallarexClass c)
        {
            if (Data == null) return;
            ZallarexClass before = Current;
            Set(KClass, c != null ? c.Id : "");
            // The old class's skills come off cooldown when switching.
            if (before != null)
                foreach (ZallarexSkill s in before.Skills) s.ResetCooldown();
            ClassSetup.OnClassChanged(before, c);
        }

        // Cumulative table, rebuilt whenever the settings change: _total[L]
        // is the total XP needed to reach level L.
        static void BuildTable()
        {
            // Mathf.Max keeps levels 1 and 2 in the table even when MaxLevel is set lower.
            int max = Mathf.Max(2, ZallarexConfig.MaxLevel.Value);
            // Each setting gets a different weight, so a change to any one of them moves the key.
            float key = ZallarexConfig.XpStart.Value * 7f + ZallarexConfig.XpGrowth.Value * 13f
                      + ZallarexConfig.XpSwitch.Value * 0.001f + ZallarexConfig.XpIncrease.Value;
            if (_total != null && _tableMax == max && Mathf.Approximately(_tableKey, key)) return;
            _tableMax = max;
            _tableKey = key;
            _total = new long[max + 1];
            double sum = 0;
            // _total[1] is 0 and each later entry adds the previous level's cost: if LevelCost(1)
            // were 100 and LevelCost(2) 120, levels 1 to 3 would need 0, 100 and 220.
            for (int L = 1; L <= max; L++) { _total[L] = (long)Math.Round(sum); sum += ZallarexConfig.LevelCost(L); }
        }

        public static long XpToReach(int level)
        {
            BuildTable();
            // Levels outside 1.._tableMax are clamped, so XpToReach(0) is 0 and anything past the
            // cap returns the cap's threshold.
            return _total[Mathf.Clamp(level, 1, _tableMax)];
        }

        public static long Xp(ZallarexClass c)
        {
            // Migration runs before any read, so an old-curve total is never read against the new
            // table.
            MigrateXp();
            if (c == null) return 0;
            string v = Get(KXp + c.Id);
            long x;
            // Missing or unparsable values read as 0, and negative values are raised to 0.
            return long.TryParse(v, out x) ? Math.Max(0, x) : 0;
        }

        // One-time conversion of saved class progress from the old XP curve
        // to the current one: a stored total becomes XpToReach(level) plus
        // the fraction already earned of that level's band.
        static Player _migrated;
        const string KXpVersion = "ZallaRex_XpVersion";

        static void MigrateXp()
        {
            Player p = Player.m_localPlayer;
            // Runs once per Player object; loading another character runs it again for that
            // character.
            if (p == null || p == _migrated) return;
            _migrated = p;
            Dictionary<string, string> data = p.m_customData;
            string ver;
            // A character already marked as version 2 is left alone. Otherwise the mark is written
            // at the end, even when no XP keys exist.
            if (data.TryGetValue(KXpVersion, out ver) && ver == "2") return;
            // Convert only XP keys that actually exist.
            var keys = new List<string>();
            // Keys are collected first because the loop below writes to this dictionary, and that
            // would break enumeration of its Keys. The version and carry keys spell Xp rather than
            // XP_, so they are not matched.
            foreach (string k in data.Keys)
                if (k.StartsWith(KXp)) keys.Add(k);
            foreach (string key in keys)
            {
                long stored;
                if (!long.TryParse(data[key], out stored) || stored <= 0) continue;
                double oldStep = 150;
                double rem = 0;
                int l = 1;
                // Replays the old curve. Steps start at 150 and grow 12% per level; once that
                // growth would pass 30000, the step becomes the larger of itself and 30000, plus
                // 400. A stored 200 passes the first step (rem 150, level 2, step 168) and then
                // stops, since 150 + 168 > 200.
                while (l < ZallarexConfig.MaxLevel.Value && rem + oldStep <= stored)
                { rem += oldStep; l++; oldStep = oldStep * 1.12 <= 30000 ? oldStep * 1.12 : Math.Max(oldStep, 30000) + 400; }
                // Continuing that trace, frac is (200 - 150) / 168, about 0.30. The new XP is
                // XpToReach(2) plus about 30% of LevelCost(2), floored.
                double frac = Math.Min(1.0, (stored - rem) / oldStep);
                long newXp = XpToReach(l) + (long)Math.Floor(frac * ZallarexConfig.LevelCost(l));
                data[key] = newXp.ToString(CultureInfo.InvariantCulture);
                Plugin.Log.LogInfo("Class EXP converted to the new scale: " + key + " " + stored + " -> " + newXp + " (level " + l + ")");
            }
            data[KXpVersion] = "2";
            Touch();
        }
        public static int LevelFromXp(long xp)
        {
            BuildTable();
            // Starts at level 1 and climbs while xp reaches the next threshold. With thresholds 0,
            // 100 and 220, xp 150 gives level 2, and any xp below 100, negative included, gives
            // level 1.
            int l = 1;
            while (l < _tableMax && xp >= _total[l + 1]) l++;
            return l;
        }

        public static int Level(ZallarexClass c) { return c != null ? LevelFromXp(Xp(c)) : 0; }
        public static int Level() { return Level(Current); }

        /// <summary>
        /// Ignores a missing class, amounts of zero or less, and a class already at MaxLevel. The
        /// cap is checked before adding, so the last gain is kept whole and may pass the final
        /// threshold.
        /// </summary>
        public static void AddXp(long amount)
        {
            ZallarexClass c = Current;
            if (c == null || amount <= 0) return;
            int before = Level(c);
            if (before >= ZallarexConfig.MaxLevel.Value) return;
            long total = Xp(c) + amount;
            Set(KXp + c.Id, total.ToString(CultureInfo.InvariantCulture));
            int after = Level(c);
            // Set already bumped Version; the extra Touch and OnLevelUp run only when the new
            // total crosses at least one threshold.
            if (after > before) { Touch(); OnLevelUp(c, before, after); }
        }

        // XP gained keeps its decimals: a class earns a whole XP point
        // only when its fraction adds up to one.
        const string KCarry = "ZallaRex_XpCarry_";
        public static double Carry(ZallarexClass c)
        {
            if (c == null) return 0;
            double v;
            // The stored fraction is clamped to 0..0.999, so a saved carry alone never makes a
            // whole point; missing or bad text reads as 0.
            return double.TryParse(Get(KCarry + c.Id), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? Math.Max(0, Math.Min(0.999, v)) : 0;
        }
        public static double XpExact(ZallarexClass c) { return c != null ? Xp(c) + Carry(c) : 0; }
        public static void AddXpExact(double amount)
        {
            ZallarexClass c = Current;
            if (c == null || amount <= 0 || Level(c) >= ZallarexConfig.MaxLevel.Value) return;
            double total = Carry(c) + amount;
            // The 1e-6 slack lets a sum such as 0.9999999 count as one point. A carry of 0.7 plus
            // 0.5 gives 1.2: 1 goes to AddXp and 0.2 is saved as the new carry.
            long whole = (long)Math.Floor(total + 1e-6);
            // Written with four decimals in invariant culture, so it reads back the same in any
            // locale.
            Set(KCarry + c.Id, Math.Max(0, total - whole).ToString("0.####", CultureInfo.InvariantCulture));
            if (whole > 0) AddXp(whole);
        }

        public static void SetLevel(ZallarexClass c, int level)
        {
            if (c == null) return;
            // Puts XP exactly on the level's threshold, which drops any progress into that level's
            // band; the fractional carry is left as it was.
            Set(KXp + c.Id, XpToReach(Mathf.Clamp(level, 1, ZallarexConfig.MaxLevel.Value)).ToString(CultureInfo.InvariantCulture));
            Talents.TrimToPoints(c); // never more ranks than the points this level earned
            Touch();
        }

        // ---- celebration ----
        static void OnLevelUp(ZallarexClass c, int before, int after)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Plays the level-up effect and visuals even when messages are turned off; the visuals
            // call swallows its exceptions.
            Fx.Play(p.transform.position, new[] { "fx_GP_Activation" });
            try { ZallaRex.Paladin.PalVisuals.LevelUp(p); } catch { }
            if (!ZallarexConfig.LevelUpMessages.Value) return;
            var b = new StringBuilder(string.Format("<color=#ffd56a>{0} level {1}!</color>", c.Name, after));
            // A skill is announced when its RequiredLevel is above the old level and at or below
            // the new one, so a jump from 3 to 6 lists skills for levels 4, 5 and 6. Passive and
            // talent-granted skills are left out.
            foreach (ZallarexSkill s in c.Skills)
                if (!s.IsPassive && !s.FromTalent && s.RequiredLevel > before && s.RequiredLevel <= after)
                    b.Append("\nNew ability: " + s.Name);
            // Point gains are differences between the totals at the two levels, so a multi-level
            // jump shows them summed.
            int pts = Talents.ClassPointsAtLevel(after) - Talents.ClassPointsAtLevel(before);
            if (pts > 0) b.Append(string.Format("\n+{0} {1} point{2}", pts, c.Name, pts == 1 ? "" : "s"));
            int tp = Talents.PointsAtLevel(after) - Talents.PointsAtLevel(before);
            if (tp > 0) b.Append(string.Format("\n+{0} talent point{1}", tp, tp == 1 ? "" : "s"));
            p.Message(MessageHud.MessageType.Center, b.ToString(), 0);
        }

        // ---- boss codex: which bosses this class has killed ----
        const string KBosses = "ZallaRex_Bosses_"; // ZallaRex_Bosses_<classId> = "Boss_Eikthyr,Boss_elder"
        // Returns true only the first time this class kills the boss.
        public static bool FirstBossKill(ZallarexClass c, string boss)
        {
            // With no player loaded, nothing is recorded and false is returned.
            if (c == null || string.IsNullOrEmpty(boss) || Data == null) return false;
            string key = KBosses + c.Id;
            string v = Get(key) ?? "";
            // An empty list splits into one empty entry, which never equals a non-empty boss name.
            foreach (string b in v.Split(','))
                if (b == boss) return false;
            Set(key, v.Length == 0 ? boss : v + "," + boss);
            return true;
        }
        public static List<string> BossesKilled(ZallarexClass c)
        {
            var list = new List<string>();
            if (c == null || Data == null) return list;
            // Empty entries from an empty or malformed list are skipped.
            foreach (string b in (Get(KBosses + c.Id) ?? "").Split(','))
                if (b.Length > 0) list.Add(b);
            return list;
        }

        // Drop talent ranks that belong to no pool of this class: a talent
        // removed or renamed in a newer version must not keep boosting
        // skills (OnEquipmentChanged and the tooltips read the saved ranks
        // directly, with no class around them to validate against).
        static void CheckCache()
        {
            // Clears the parsed talents only when the local player object changes, including a
            // change to or from null.
            if (_cachePlayer == Player.m_localPlayer) return;
            _cachePlayer = Player.m_localPlayer;
            _talentCache.Clear();
            Touch(); // class bonuses etc. must not reuse values computed for another character
        }
        static Player _cachePlayer;

        /// <summary>
        /// Returns the cached dictionary for the class when there is one. Otherwise it parses the
        /// saved "id:rank" list, validates it, caches it and returns it. A null class gets a fresh
        /// empty dictionary that is not cached.
        /// </summary>
        public static Dictionary<string, int> TalentRanks(ZallarexClass c)
        {
            CheckCache();
            if (c == null) return new Dictionary<string, int>();
            Dictionary<string, int> hit;
            if (_talentCache.TryGetValue(c.Id, out hit)) return hit;
            var ranks = new Dictionary<string, int>();
            string v = Get(KTalents + c.Id);
            if (!string.IsNullOrEmpty(v))
                foreach (string part in v.Split(','))
                {
                    int i = part.IndexOf(':');
                    int rank;
                    // Drops entries with no id before the colon, a non-numeric rank or a rank of 0
                    // or less; a repeated id keeps its last rank.
                    if (i > 0 && int.TryParse(part.Substring(i + 1), out rank) && rank > 0)
                        ranks[part.Substring(0, i)] = rank;
                }
            bool invalid = false;
            foreach (KeyValuePair<string, int> kv in ranks)
            {
                TalentDef td = c.GetTalent(kv.Key);
                // An unknown id or a rank above MaxRank marks the whole set invalid.
                if (td == null || kv.Value > td.MaxRank) { invalid = true; break; }
                // Talents that share a non-empty Choice are alternatives, so two ranked talents
                // from one group also make the set invalid.
                if (!string.IsNullOrEmpty(td.Choice))
                    foreach (KeyValuePair<string, int> other in ranks)
                        if (other.Key != kv.Key && other.Value > 0)
                        {
                            TalentDef od = c.GetTalent(other.Key);
                            if (od != null && od.Choice == td.Choice) { invalid = true; break; }
                        }
                // The inner break only leaves the loop over the other talents, so this break is
                // what ends the outer loop.
                if (invalid) break;
            }
            // A character saved before trees existed can hold talents stranded
            // behind rows they never had. Let those fall away regardless of
            // build version, while preserving valid choices already made in a
            // fully unlocked tree.
            if (!invalid)
            {
                bool hasStranded = false;
                var orphanTrees = new HashSet<int>();
                foreach (KeyValuePair<string, int> kv in ranks)
                {
                    TalentDef td = c.GetTalent(kv.Key);
                    if (td == null || kv.Value <= 0) continue;
                    int lowerPts = 0;
                    foreach (KeyValuePair<string, int> other in ranks)
                    {
                        TalentDef od = c.GetTalent(other.Key);
                        if (od != null && od.Tree == td.Tree && od.Tier < td.Tier) lowerPts += other.Value;
                    }
                    // A talent is stranded when the ranks in lower tiers of its tree fall short of
                    // what its tier needs. If PointsForTier gave 5 for tier 2 and only 3 ranks sat
                    // in tier 1, the tree would be marked.
                    if (lowerPts < Talents.PointsForTier(td.Tier))
                    { hasStranded = true; orphanTrees.Add(td.Tree); }
                }
                if (hasStranded)
                {
                    // Every talent in a marked tree is removed, not only the stranded ones; other
                    // trees keep their ranks.
                    Dictionary<string, int> kept = new Dictionary<string, int>();
                    foreach (KeyValuePair<string, int> kv in ranks)
                    {
                        TalentDef td = c.GetTalent(kv.Key);
                        if (td != null && !orphanTrees.Contains(td.Tree)) kept[kv.Key] = kv.Value;
                    }
                    ranks = kept;
                    StringBuilder sb = new StringBuilder();
                    foreach (KeyValuePair<string, int> kv in ranks)
                    {
                        if (sb.Length > 0) sb.Append(',');
                        sb.Append(kv.Key).Append(':').Append(kv.Value);
                    }
                    // Writing back bumps Version and makes the trimmed set the one loaded from now
                    // on.
                    Set(KTalents + c.Id, sb.ToString());
                    Plugin.Log.LogInfo("Talents: the " + c.Name + "'s rows now open by points spent; points returned from trees " + string.Join(",", new List<int>(orphanTrees)) + ".");
                    Player me = Player.m_localPlayer;
                    if (me != null) me.Message(MessageHud.MessageType.Center, "Talent rows now open by points spent in each tree: some of your talent points are back to spend", 0);
                }
            }
            // An invalid set is wiped and saved empty, which returns every point in every tree of
            // the class.
            if (invalid)
            {
                ranks.Clear();
                Set(KTalents + c.Id, "");
                Plugin.Log.LogInfo("Talents: the " + c.Name + "'s trees changed since this character's talents were saved; its points were returned.");
                Player me = Player.m_localPlayer;
                if (me != null)
                    me.Message(MessageHud.MessageType.Center, "The " + c.Name + "'s talent trees changed: your points are back to spend", 0);
            }
            // Cached even when empty, so the checks and their messages do not repeat until the
            // player changes.
            _talentCache[c.Id] = ranks;
            return ranks;
        }

        /// <summary>
        /// Zero ranks are left out of the saved text but stay in the cached copy. The cache holds a
        /// copy, so later edits to the caller's dictionary do not leak into it.
        /// </summary>
        public static void SaveTalents(ZallarexClass c, Dictionary<string, int> ranks)
        {
            if (c == null) return;
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in ranks)
                if (kv.Value > 0)
                {
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append(kv.Key).Append(':').Append(kv.Value);
                }
            // CheckCache runs before storing, so a player change cannot wipe the entry stored just
            // below. The entry is filled before Set bumps Version, so the next refresh reads the
            // new ranks.
            CheckCache();
            _talentCache[c.Id] = new Dictionary<string, int>(ranks);
            Set(KTalents + c.Id, sb.ToString());
        }

        // ---- skill bar (20 slots; slots 1-10 are the vanilla hotkeys) ----
        public static string[] Bar(ZallarexClass c)
        {
            // Always 20 entries: empty parts become null, parts past 20 are ignored, and a short
            // or missing string leaves the rest null.
            var bar = new string[20];
            string v = c != null ? Get(KBar + c.Id) : null;
            if (!string.IsNullOrEmpty(v))
            {
                string[] parts = v.Split('|');
                for (int i = 0; i < parts.Length && i < bar.Length; i++)
                    bar[i] = parts[i].Length > 0 ? parts[i] : null;
            }
            return bar;
        }

        public static void SetSlot(ZallarexClass c, int slot, string skillKey)
        {
            // Out-of-range slots and a missing class are ignored; a null key clears the slot.
            if (c == null || slot < 0 || slot >= 20) return;
            string[] bar = Bar(c);
            if (skillKey != null)
                for (int i = 0; i < bar.Length; i++)
                    if (bar[i] == skillKey) bar[i] = null; // one slot per skill
            bar[slot] = skillKey;
            // Saved as 20 "|"-separated parts with empty strings for empty slots, the form Bar
            // reads back.
            Set(KBar + c.Id, string.Join("|", Array.ConvertAll(bar, s => s ?? "")));
        }

        public static void SwapSlots(ZallarexClass c, int a, int b)
        {
            if (c == null || a == b) return;
            string[] bar = Bar(c);
            // Swaps the two entries, empty ones included, and saves the whole bar.
            string t = bar[a]; bar[a] = bar[b]; bar[b] = t;
            Set(KBar + c.Id, string.Join("|", Array.ConvertAll(bar, s => s ?? "")));
        }

        // What is in a slot right now (null if empty or the class is gone).
        public static ZallarexSkill SkillInSlot(int slot)
        {
            ZallarexClass c = Current;
            if (c == null) return null;
            string[] bar = Bar(c);
            if (slot < 0 || slot >= bar.Length || bar[slot] == null) return null;
            // The stored key is resolved through the current class's GetSkill.
            return c.GetSkill(bar[slot]);
        }

        // Called every frame: recompute bonuses whenever the character,
        // the class or a talent changed.
        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Forgetting the player here makes the next loaded character trigger a refresh.
            if (p == null) { _seenPlayer = null; return; }
            // CheckCache may bump Version itself, so it runs before the comparison and its change
            // is picked up in the same frame.
            CheckCache();
            if (p != _seenPlayer || Version != _seenVersion)
            {
                _seenPlayer = p;
                _seenVersion = Version;
                TalentEffects.Refresh(p);
            }
        }
    }
}
