using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// Talent rules and point accounting. Talents are bought with the points earned as the class levels,
    /// plus a separate class-tree pool tied to the same level.
    /// Ranks are saved per class,
    /// so a respec puts your points back and lets you spend them differently.
    /// </summary>
    public static class Talents
    {
        /// <summary>
        /// Cache of summed stat bonuses, rebuilt by Stat whenever Progress.Version moves on.
        /// </summary>
        private static readonly Dictionary<string, float> _stats = new Dictionary<string, float>();
        /// <summary>
        /// Starts at -1 so the first Stat call always builds the cache.
        /// </summary>
        private static int _statsVersion = -1;

        /// <summary>How many spec trees every class has.</summary>
        public static int TreeCount = 3;

        /// <summary>Tree index of every class's own talent tab.</summary>
        public const int ClassTree = 3;

        /// <summary>Icon for a talent. Some talents share the art of another one.</summary>
        internal static Sprite ArtIcon(TalentDef t)
        {
            return t != null ? GameData.EmbeddedIcon("talent_" + ArtName(t.Id) + ".png") : null;
        }

        private static string ArtName(string id)
        {
            if (id == "MR_Permafrost") return "MR_BitterCold";
            if (id == "MR_IceVeins") return "MR_FrostArmor";
            // Chain Ignition uses its own art when the icon exists, otherwise Burning Soul's.
            if (id == "MF_ChainIgnition" && GameData.EmbeddedIcon("talent_MF_ChainIgnition.png") == null) return "MF_BurningSoul";
            return id;
        }

        /// <summary>
        /// A talent placed in the class's own tab: it spends class-tree points.
        /// </summary>
        public static bool InClassTree(ZallarexClass c, string id)
        {
            var t = c?.GetTalent(id);
            return t != null && t.Tree == ClassTree;
        }

        /// <summary>Class-tree points awarded at a given class level.</summary>
        public static int ClassPointsAtLevel(int level)
        {
            // Counts from level 0, unlike PointsAtLevel: at 2 points per level, level 4 gives 8
            // class-tree points. Negative levels and rates give 0.
            return Mathf.Max(0, level) * Mathf.Max(0, ZallarexConfig.ClassTreePointsPerLevel.Value);
        }

        /// <summary>Class-tree points the player is owed right now.</summary>
        public static int ClassTotalPoints(ZallarexClass c)
        {
            return ClassPointsAtLevel(Progress.Level(c));
        }

        /// <summary>Class-tree points spent, counting the open draft.</summary>
        public static int ClassSpent(ZallarexClass c)
        {
            return Sum(c, Shown(c), true);
        }

        /// <summary>Class-tree points spent in the saved ranks.</summary>
        public static int SavedClassSpent(ZallarexClass c)
        {
            return Sum(c, Progress.TalentRanks(c), true);
        }

        /// <summary>Points earned at a given level, counted from the talent start level.</summary>
        public static int PointsAtLevel(int level)
        {
            // With a start level of 10 and 1 point per level, level 10 gives 1 point, level 14
            // gives 5, and level 9 or below gives 0.
            return Mathf.Max(0, level - ZallarexConfig.TalentStartLevel.Value + 1) * Mathf.Max(0, ZallarexConfig.PointsPerLevel.Value);
        }

        /// <summary>Points the player is owed right now.</summary>
        public static int TotalPoints(ZallarexClass c)
        {
            return PointsAtLevel(Progress.Level(c));
        }

        /// <summary>Points earned by the free-respec level.</summary>
        public static int FreePoints { get { return PointsAtLevel(ZallarexConfig.FreeRespecLevel.Value); } }

        /// <summary>Class-tree points earned by the free-respec level.</summary>
        public static int FreeClassPoints { get { return ClassPointsAtLevel(ZallarexConfig.FreeRespecLevel.Value); } }

        /// <summary>Coin cost of resetting a class's talents. Free up to the free-respec level, a configured cost per point after.</summary>
        public static int ResetCost(ZallarexClass c)
        {
            return ResetCost(c, ResetPart.All);
        }

        /// <summary>Cost of resetting one part. The trees and the class tree each charge for their own points.</summary>
        public static int ResetCost(ZallarexClass c, ResetPart part)
        {
            // Anything up to and including the free-respec level costs nothing, whatever is spent.
            if (Progress.Level(c) <= ZallarexConfig.FreeRespecLevel.Value) return 0;
            // Priced from the saved ranks only, so fresh picks in the draft are never billed. With
            // 11 free points and 15 saved, 4 points are billable.
            int spec = Mathf.Max(0, SavedSpent(c) - FreePoints);
            int cls = Mathf.Max(0, SavedClassSpent(c) - FreeClassPoints);
            int billable = part == ResetPart.SpecTrees ? spec : part == ResetPart.ClassTree ? cls : spec + cls;
            return billable * Mathf.Max(0, ZallarexConfig.RespecCostPerPoint.Value);
        }

        /// <summary>Points currently held in one part's trees.</summary>
        public static int SavedIn(ZallarexClass c, ResetPart part)
        {
            return part == ResetPart.ClassTree ? SavedClassSpent(c)
                 : part == ResetPart.SpecTrees ? SavedSpent(c)
                 : SavedSpent(c) + SavedClassSpent(c);
        }

        /// <summary>Resets every trained and freshly-picked point in the class's trees.</summary>
        public static bool TryReset(ZallarexClass c, out string message)
        {
            return TryReset(c, ResetPart.All, out message);
        }

        /// <summary>Resets one part of the class's trees, both committed ranks and fresh picks.</summary>
        public static bool TryReset(ZallarexClass c, ResetPart part, out string message)
        {
            Player p = Player.m_localPlayer;
            if (c == null || p == null) { message = ""; return false; }
            if (!ZallarexConfig.FreeRespec.Value) { message = "Talent resets are turned off"; return false; }

            // A reset with only fresh picks still goes through, and costs whatever the saved ranks
            // are billed at.
            bool any = SavedIn(c, part) != 0 || HasPending(c);
            if (!any) { message = "No talent points spent"; return false; }

            int cost = ResetCost(c, part);
            if (cost > 0)
            {
                Inventory inv = p.GetInventory();
                int have = inv.CountItems(CoinName);
                if (have < cost)
                {
                    message = $"Resetting costs {cost} coins (you have {have})";
                    return false;
                }
                // The coins are taken before the reset and are not given back if the reset fails.
                inv.RemoveItem(CoinName, cost);
            }

            Reset(c, part);
            string what = part == ResetPart.ClassTree ? c.Name + " talents" : part == ResetPart.SpecTrees ? "Spec talents" : "Talents";
            message = cost > 0 ? $"{what} reset for {cost} coins" : what + " reset";
            return true;
        }

        public enum ResetPart { SpecTrees, ClassTree, All }

        private static Dictionary<string, int> _draft;
        private static string _draftClass;
        private static Player _draftPlayer;
        private static bool _building;

        internal const string CoinName = "$item_coins";

        /// <summary>
        /// The open draft: the ranks the player has picked but not submitted, as a copy of the saved ranks.
        /// Picks that were never submitted are thrown away when the class or the player changes.
        /// </summary>
        private static Dictionary<string, int> Draft(ZallarexClass c, bool create)
        {
            // A draft from another class or another local player is dropped before use. A null
            // class also drops any draft.
            if (_draft != null && (_draftClass != c?.Id || _draftPlayer != Player.m_localPlayer)) _draft = null;
            if (_draft == null && create && c != null)
            {
                // A copy, so picks never touch the saved ranks until Submit.
                _draft = new Dictionary<string, int>(Progress.TalentRanks(c));
                _draftClass = c.Id;
                _draftPlayer = Player.m_localPlayer;
            }
            return _draft;
        }

        /// <summary>Ranks as the tree shows them: the open draft if there is one, otherwise the saved ranks.</summary>
        public static Dictionary<string, int> Shown(ZallarexClass c)
        {
            return Draft(c, false) ?? Progress.TalentRanks(c);
        }

        public static int Rank(ZallarexClass c, string id)
        {
            return Shown(c).TryGetValue(id, out int r) ? r : 0;
        }

        public static int SavedRank(ZallarexClass c, string id)
        {
            return Progress.TalentRanks(c).TryGetValue(id, out int r) ? r : 0;
        }

        public static int Spent(ZallarexClass c)
        {
            return Sum(c, Shown(c), false);
        }

        public static int SavedSpent(ZallarexClass c)
        {
            return Sum(c, Progress.TalentRanks(c), false);
        }

        /// <summary>Points in the open draft that haven't been submitted yet.</summary>
        public static int PendingCount(ZallarexClass c)
        {
            if (Draft(c, false) == null) return 0;
            // Never negative: CanUnlearn refuses to go below a saved rank, so a draft only adds on
            // top of the saved ranks.
            return Spent(c) + ClassSpent(c) - SavedSpent(c) - SavedClassSpent(c);
        }

        public static bool HasPending(ZallarexClass c)
        {
            return PendingCount(c) > 0;
        }

        private static int Sum(ZallarexClass c, Dictionary<string, int> ranks, bool classTree)
        {
            int sum = 0;
            foreach (var kv in ranks)
            {
                // Ids the class no longer defines are skipped, so stale saved ranks cost nothing.
                if (c?.GetTalent(kv.Key) != null && InClassTree(c, kv.Key) == classTree) sum += kv.Value;
            }
            return sum;
        }

        /// <summary>Points spent in a character tree, optionally only on rows above a tier.</summary>
        public static int SpentInTree(ZallarexClass c, int tree, int belowTier = int.MaxValue,
                                      Dictionary<string, int> ranks = null)
        {
            ranks = ranks ?? Shown(c);
            int sum = 0;
            foreach (var t in c.Talents)
            {
                // Only rows with a tier below belowTier count, that is the rows above it. The
                // default counts the whole tree.
                if (t.Tree == tree && t.Tier < belowTier && ranks.TryGetValue(t.Id, out int r)) sum += r;
            }
            return sum;
        }

        /// <summary>Points that have to be in a tree above a row before it opens.</summary>
        public static int PointsForTier(int tier)
        {
            // Falls back to 5 per tier when the setting is missing. Tier 3 at 5 per tier needs 10
            // points; tiers 1 and below need none.
            int per = Mathf.Max(0, ZallarexConfig.PointsPerTier != null ? ZallarexConfig.PointsPerTier.Value : 5);
            return tier <= 1 ? 0 : (tier - 1) * per;
        }

        public static bool TierOpen(ZallarexClass c, int tier, int tree, Dictionary<string, int> ranks = null)
        {
            return SpentInTree(c, tree, tier, ranks) >= PointsForTier(tier);
        }

        public static string TierNeed(ZallarexClass c, int tier, int tree)
        {
            int need = PointsForTier(tier);
            int have = SpentInTree(c, tree, tier);
            return $"This row opens with {need} points in the rows above it ({have} spent)";
        }

        /// <summary>The entry point: a talent with no parents opens from the top.</summary>
        public static bool ParentsMet(ZallarexClass c, TalentDef t, Dictionary<string, int> ranks = null)
        {
            if (!t.HasParents) return true;
            ranks = ranks ?? Shown(c);
            foreach (string pid in t.ParentIds)
            {
                var p = c.GetTalent(pid);
                // A parent id the class doesn't define counts as met, so the talent stays
                // reachable.
                if (p == null) return true;
                // Parents are alternatives: any one at full rank is enough.
                if (ranks.TryGetValue(p.Id, out int r) && r >= p.MaxRank) return true;
            }
            return false;
        }

        /// <summary>
        /// The other talent in a choice group this one conflicts with, or null. Choices are per-tree: the
        /// same group name in another tree is unrelated.
        /// </summary>
        public static TalentDef ChoiceTaken(ZallarexClass c, TalentDef t, Dictionary<string, int> ranks = null)
        {
            if (string.IsNullOrEmpty(t.Choice)) return null;
            ranks = ranks ?? Shown(c);
            foreach (var other in c.Talents)
            {
                if (other != t && other.Tree == t.Tree && other.Choice == t.Choice
                    && ranks.TryGetValue(other.Id, out int r) && r > 0) return other;
            }
            return null;
        }

        public static bool CanLearn(ZallarexClass c, TalentDef t, out string reason)
        {
            reason = null;
            // The checks run in this order, so the reason shown is the first one that fails.
            if (Rank(c, t.Id) >= t.MaxRank) { reason = "Fully learned"; return false; }
            // The class tree and the spec trees draw on separate pools.
            if (t.Tree == Talents.ClassTree)
            {
                if (ClassSpent(c) >= ClassTotalPoints(c)) { reason = "No " + c.Name + " points left"; return false; }
            }
            else if (Spent(c) >= TotalPoints(c)) { reason = "No talent points left"; return false; }
            if (!TierOpen(c, t.Tier, t.Tree))
            {
                reason = $"Needs {PointsForTier(t.Tier)} points in the rows above it ({SpentInTree(c, t.Tree, t.Tier)} spent)";
                return false;
            }
            if (!ParentsMet(c, t))
            {
                var names = new List<string>();
                foreach (string pid in t.ParentIds)
                {
                    var p = c.GetTalent(pid);
                    if (p != null) names.Add(p.Name);
                }
                reason = names.Count == 1 ? "Needs " + names[0] + " at full rank" : "Needs one of these at full rank: " + string.Join(", ", names);
                return false;
            }
            var taken = ChoiceTaken(c, t);
            if (taken != null) { reason = "You chose " + taken.Name + " instead"; return false; }
            return true;
        }

        public static bool CanUnlearn(ZallarexClass c, TalentDef t, out string reason)
        {
            reason = null;
            // A working copy: the trial decrement must not touch the draft.
            var ranks = new Dictionary<string, int>(Shown(c));
            // No rank to take back gives false with a null reason.
            if (!ranks.TryGetValue(t.Id, out int r) || r <= 0) return false;
            // Committed ranks are the point of submitting; taking them back needs a reset.
            if (r <= SavedRank(c, t.Id)) { reason = "Submitted points can only be removed with a Reset"; return false; }
            ranks[t.Id] = r - 1;
            // Taking back a point can't leave anything above it: not a parent at full rank, not a tier that
            // loses the points it was counting on.
            foreach (var other in c.Talents)
            {
                if (other.Tree != t.Tree || !ranks.TryGetValue(other.Id, out int orank) || orank <= 0) continue;
                bool isParent = false;
                foreach (string pid in other.ParentIds) { if (pid == t.Id) isParent = true; }
                if (isParent && !ParentsMet(c, other, ranks)) { reason = other.Name + " needs it"; return false; }
                // Only rows below this talent can lose their opening; rows at or above its tier
                // don't count its points.
                if (other.Tier > t.Tier && !TierOpen(c, other.Tier, t.Tree, ranks))
                {
                    reason = $"{other.Name}'s row needs {PointsForTier(other.Tier)} points above it";
                    return false;
                }
            }
            return true;
        }

        public static void Learn(ZallarexClass c, TalentDef t)
        {
            if (!CanLearn(c, t, out _)) return;
            var d = Draft(c, true);
            // The draft is created only after CanLearn passes, so a refused pick leaves no empty
            // draft behind.
            d[t.Id] = (d.TryGetValue(t.Id, out int r) ? r : 0) + 1;
            Progress.Touch();
        }

        public static void Unlearn(ZallarexClass c, TalentDef t)
        {
            if (!CanUnlearn(c, t, out _)) return;
            var d = Draft(c, true);
            // The key is always there: CanUnlearn only passes for a rank above the saved one,
            // which exists only in a draft. A rank taken down to 0 stays in the dictionary.
            d[t.Id] = d[t.Id] - 1;
            Progress.Touch();
        }

        /// <summary>Commits the open draft.</summary>
        public static void Submit(ZallarexClass c)
        {
            var d = Draft(c, false);
            if (d == null) return;
            // The draft is cleared before saving, so Shown falls back to the saved ranks from then
            // on.
            _draft = null;
            Progress.SaveTalents(c, d);
        }

        /// <summary>Throws away picks that were never submitted.</summary>
        public static void DiscardPending()
        {
            if (_draft == null) return;
            _draft = null;
            Progress.Touch();
        }

        /// <summary>Takes back every point.</summary>
        public static void ResetAll(ZallarexClass c)
        {
            _draft = null;
            Progress.SaveTalents(c, new Dictionary<string, int>());
        }

        /// <summary>Takes back every saved point in one part of the trees, both committed and fresh ones.</summary>
        public static void Reset(ZallarexClass c, ResetPart part)
        {
            if (part == ResetPart.All) { ResetAll(c); return; }
            var kept = new Dictionary<string, int>();
            foreach (var kv in Progress.TalentRanks(c))
            {
                // An id the class doesn't define is not in the class tree: a spec reset drops it,
                // a class-tree reset keeps it.
                bool inClass = InClassTree(c, kv.Key);
                if (part == ResetPart.SpecTrees ? inClass : !inClass) kept[kv.Key] = kv.Value;
            }
            // Dropping the draft also throws away unsubmitted picks in the part that was kept.
            _draft = null;
            Progress.SaveTalents(c, kept);
        }

        /// <summary>Resets the class when its saved points exceed what its level gives.</summary>
        public static void TrimToPoints(ZallarexClass c)
        {
            _draft = null;
            // The draft is always dropped. If either pool is overspent, both are cleared, not just
            // the one that is over.
            if (SavedSpent(c) > TotalPoints(c) || SavedClassSpent(c) > ClassTotalPoints(c)) ResetAll(c);
        }

        /// <summary>Summed bonus of a stat from talents, passives, gear and primary stats.</summary>
        public static float Stat(string key)
        {
            // The guard stops a nested Stat call from starting a rebuild of its own; such a call
            // reads whatever the cache holds at that moment.
            if (!_building && _statsVersion != Progress.Version)
            {
                _building = true;
                try
                {
                    // Record the version before computing so a mid-compute change is caught next call.
                    int v = Progress.Version;
                    int level = Progress.Level();
                    _stats.Clear();
                    var c = Progress.Current;
                    if (c != null)
                    {
                        // Saved ranks only: draft picks add nothing until submitted.
                        var ranks = Progress.TalentRanks(c);
                        foreach (var t in c.Talents)
                        {
                            if (!ranks.TryGetValue(t.Id, out int r) || r <= 0) continue;
                            // Saved ranks above the talent's maximum count as the maximum.
                            r = Mathf.Min(r, t.MaxRank);
                            foreach (var mod in t.Mods)
                            {
                                _stats[mod.Stat] = (_stats.TryGetValue(mod.Stat, out float v0) ? v0 : 0f) + mod.PerRank * r;
                            }
                        }
                        // Passive skills that add a flat bonus to a stat key.
                        foreach (var s in c.Skills)
                        {
                            if (!(s is IStatPassive p) || string.IsNullOrEmpty(p.StatKey)) continue;
                            float bonus = p.CurrentBonus;
                            if (bonus != 0f) _stats[p.StatKey] = (_stats.TryGetValue(p.StatKey, out float o) ? o : 0f) + bonus;
                        }
                        ZallarexLoot.AddEquipped(_stats);
                        // Arcane Brilliance adds intellect.
                        int abInt = Mage.SE_ZallaRex_ArcaneBrilliance.IntellectOf(Player.m_localPlayer);
                        if (abInt > 0) _stats["int"] = (_stats.TryGetValue("int", out float bi) ? bi : 0f) + abInt;
                        // Conviction turns the Crusade strength stat into a Strength percent.
                        float conv = Paladin.PalConviction.StrengthPercent(_stats.TryGetValue("crusadestr", out float cs) ? cs : 0f);
                        if (conv > 0f) _stats["strpct"] = (_stats.TryGetValue("strpct", out float cp) ? cp : 0f) + conv;
                        // Primary stats are added last and see every bonus summed above.
                        PrimaryStats.AddTo(_stats, c, level);
                    }
                    _statsVersion = v;
                }
                finally { _building = false; }
            }
            return _stats.TryGetValue(key, out float r2) ? r2 : 0f;
        }

        /// <summary>Bonus to a stat for one skill: base, then every school it belongs to, then everything.</summary>
        public static float SkillPct(string skillId, string stat)
        {
            float total = Stat("skill:" + skillId + ":" + stat) + Stat("skill:*:" + stat);
            string school = Classes.SchoolOf(skillId);
            // School names are lowercased to match the stat keys.
            if (school.Length > 0) total += Stat("school:" + school.ToLowerInvariant() + ":" + stat);
            // Stats hold percents, so 15 for the skill plus 5 for all skills gives 0.20.
            return total / 100f;
        }
    }
}
