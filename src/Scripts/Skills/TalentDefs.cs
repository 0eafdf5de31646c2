/*
 * Holds the static description of a talent: its place in a tree, its rank limit, its parent links,
 * how its node is drawn, and its per-rank stat modifiers. Tooltip text is built by putting the
 * first three modifiers' values, scaled by rank, into the description.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ZallaRex
{
    public sealed class StatMod
    {
        public readonly string Stat;
        public readonly float PerRank;
        /// <summary>
        /// PerRank is multiplied by the talent's rank wherever the value is shown.
        /// </summary>
        public StatMod(string stat, float perRank) { Stat = stat; PerRank = perRank; }
    }

    public sealed class TalentDef
    {
        public readonly string Id;
        public readonly string Name;
        public readonly string Description;   // tooltip text; {0} {1} {2} filled from mods
        public readonly int Tree;
        public readonly int Tier;
        public readonly int Column;
        public readonly int MaxRank;
        public readonly string Requires;       // parent talent id, or null
        public string IconFile;
        public string[] IconItems;
        public Sprite Icon;
        public ZallarexSkill Skill;
        public Func<int, string> Describer;
        /// <summary>Further parent talent ids besides Requires.</summary>
        public string[] Parents;
        public string Choice;
        public NodeShape Shape;
        public string IconSkill;

        /// <summary>
        /// Lists Requires first and then each non-empty entry of Parents; null and empty ids are
        /// skipped.
        /// </summary>
        public IEnumerable<string> ParentIds
        {
            get
            {
                if (!string.IsNullOrEmpty(Requires)) yield return Requires;
                if (Parents != null) foreach (var p in Parents) if (!string.IsNullOrEmpty(p)) yield return p;
            }
        }
        public bool HasParents { get { foreach (var p in ParentIds) return true;  return false; } }
        /// <summary>
        /// An explicit shape wins. Otherwise a Choice marks a choice node, an IconSkill marks an
        /// ability node, and anything else is passive.
        /// </summary>
        public NodeShape ShapeOrDefault
        {
            get
            {
                if (Shape != NodeShape.Auto) return Shape;
                if (!string.IsNullOrEmpty(Choice)) return NodeShape.Choice;
                if (!string.IsNullOrEmpty(IconSkill)) return NodeShape.Ability;
                return NodeShape.Passive;
            }
        }

        public readonly List<StatMod> Mods = new List<StatMod>();

        public TalentDef(string id, string name, string description, int tree, int tier, int column, int maxRank, string requires, params StatMod[] mods)
        {
            Id = id; Name = name; Description = description; Tree = tree; Tier = tier; Column = column;
            // The rank limit is raised to at least 1.
            MaxRank = Mathf.Max(1, maxRank); Requires = requires;
            Mods.AddRange(mods);
        }

        /// <summary>
        /// A custom Describer replaces the template entirely. Rank 0 is shown with rank-1 values,
        /// and the "Next rank" line only appears for ranks from 1 to MaxRank−1.
        /// </summary>
        public string Describe(int rank)
        {
            if (Describer != null) return Describer(rank);
            var sb = new StringBuilder();
            sb.AppendLine(Fill(Description, Mathf.Max(1, rank)));
            if (rank > 0 && rank < MaxRank) sb.AppendLine("\n<color=#9a9a9a>Next rank:</color> " + Fill(Description, rank + 1));
            return sb.ToString();
        }
        private string Fill(string text, int rank)
        {
            // Signs are dropped, and the value is rounded to one decimal: PerRank −2.5 at rank 3
            // shows as "7.5". Slots for missing modifiers become empty strings.
            object a = Mods.Count > 0 ? Fmt(Mathf.Abs(Mods[0].PerRank * rank)) : "";
            object b = Mods.Count > 1 ? Fmt(Mathf.Abs(Mods[1].PerRank * rank)) : "";
            object c = Mods.Count > 2 ? Fmt(Mathf.Abs(Mods[2].PerRank * rank)) : "";
            // A template with bad placeholders is shown as raw text instead of throwing.
            try { return string.Format(text, a, b, c); } catch { return text; }
        }
        private static string Fmt(float v) { return Math.Round(v, 1).ToString(); }
    }
}
