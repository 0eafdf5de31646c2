using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ZallaRex
{
    internal static class ClassTree
    {
        private static int _ranks;
        /// <summary>Leftover talents are laid out this many to a row.</summary>
        private const int PerRow = 3;

        /// <summary>Default ranks per talent, from the config (3 if the config isn't there); read once.</summary>
        internal static int Ranks
        {
            get => _ranks > 0 ? _ranks : (_ranks = ZallarexConfig.ClassTreeRanks != null ? Mathf.Max(1, ZallarexConfig.ClassTreeRanks.Value) : 3);
        }

        /// <summary>Build the talent trees of every class.</summary>
        internal static void BuildAll() { foreach (var c in Classes.All) Build(c); }
        private static void Build(ZallarexClass c)
        {
            if (c == null) return;
            c.TreeNames[3] = c.Name;
            TreeData.Apply(c, 3);

            // Trees 0-2 take their names from the tree data when it has one.
            for (int i = 0; i < 3; i++)
                if (TreeData.Apply(c, i) && !string.IsNullOrEmpty(TreeData.TreeName(c.Id, i))) c.TreeNames[i] = TreeData.TreeName(c.Id, i);
            Leftovers(c);
        }

        /// <summary>Passive skills that no talent covers get talents of their own in tree 3, in tiers after its last one.</summary>
        private static void Leftovers(ZallarexClass c)
        {
            var extra = new List<ZallarexSkill>();
            foreach (var s in c.Skills)
                if (s.IsPassive && c.GetTalent(s.Key) == null)
                    extra.Add(s);
            if (extra.Count == 0) return;
            // Order by the level they come in at, then the order the class defines them in.
            var order = new Dictionary<ZallarexSkill, int>();
            for (int i = 0; i < extra.Count; i++) order[extra[i]] = i;
            extra.Sort((a, b) => a.RequiredLevel != b.RequiredLevel ? a.RequiredLevel.CompareTo(b.RequiredLevel) : order[a].CompareTo(order[b]));

            int tier = 0;
            foreach (var t in c.Talents) if (t.Tree == 3) tier = Mathf.Max(tier, t.Tier);
            for (int i = 0; i < extra.Count; i++)
            {
                var s = extra[i];
                var t = new TalentDef(s.Key, s.Name, s.Description, 3, tier + i / PerRow + 1, 2 + i % PerRow, Ranks, null, System.Array.Empty<StatMod>()) { Describer = r => s.DescribeAtRank(r), Skill = s };
                c.Talents.Add(t);
            }
        }

        /// <summary>How many ranks a skill can be raised to: its talent's MaxRank, or Ranks when it has no talent.</summary>
        internal static int RanksOf(ZallarexSkill? s) => s?.Owner?.GetTalent(s.Key) is TalentDef t ? t.MaxRank : Ranks;
        /// <summary>How many ranks of this skill are put in.</summary>
        internal static int Rank(ZallarexSkill? s) => s?.Owner == null || Progress.Current != s.Owner ? 0 : Mathf.Min(RanksOf(s), Talents.SavedRank(s.Owner, s.Key));
        internal static int Rank(ZallarexClass? c, string id) => c == null ? 0 : Mathf.Min(c.GetTalent(id) is TalentDef t ? t.MaxRank : Ranks, Talents.SavedRank(c, id));
    }
}
