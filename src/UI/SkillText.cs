/*
 * Turns a skill's rich-text description into UI text. Tooltip builds one Unity rich-text string
 * with the name, a school and tag line, the rank or locked text, the description and a next-rank
 * hint. Split breaks the same description into prose, current-rank lines and next-rank lines, and
 * Tags returns the tags as plain strings. Tooltip and Split both catch exceptions from
 * BuildDescription and show the message in red instead. Strip removes the markup so that headers
 * can be matched against plain text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ZallaRex;

namespace ZallaRex.UI
{
    /// <summary>Builds parchment-safe description text from a skill.</summary>
    internal static class SkillText
    {
        /// <summary>Tooltip body: name, school/tags, rank, description, next-rank preview.</summary>
        internal static string Tooltip(ZallarexSkill s)
        {
            var sb = new StringBuilder();
            sb.Append("<size=22><color=#ffd56a>" + s.Name + "</color></size>\n");

            string tags = s.GetSpecialTags();
            string school = SchoolLabel(s);
            if (school.Length > 0)
                tags = "<color=" + SchoolColor(s.School) + ">" + school + "</color>" + (string.IsNullOrEmpty(tags) ? "" : ", " + tags);
            if (!string.IsNullOrEmpty(tags)) sb.Append("<size=14>" + tags + "</size>\n");

            int lvl = s.Level;
            // A level of zero or below means the skill is not learned, so LockedText replaces the
            // rank line.
            if (lvl <= 0) sb.Append("<color=#ff8a6a>" + s.LockedText + "</color>\n");
            else sb.Append($"<color=#bfb59e>Rank {lvl}/{s.MaxLevel}</color>\n");

            sb.Append('\n');
            string desc;
            // If the description builder throws, the tooltip still renders, using the raw
            // Description plus the error message.
            try { desc = s.BuildDescription(); }
            catch (Exception e) { desc = s.Description + "\n<color=red>" + e.Message + "</color>"; }
            // Trailing newlines are trimmed so the gap before the next-rank hint stays fixed.
            sb.Append(desc.TrimEnd());

            int next = NextRankLevel(s);
            // NextRankLevel returns 0 for unlearned or maxed skills, so the hint only appears
            // part-way through progression.
            if (next > 0) sb.Append($"\n\n<color=#9a9a9a>Next rank at level {next}</color>");

            if (!s.IsPassive) sb.Append("\n\n<size=14><color=#9a9a9a>Drag onto the hotbar to use it.</color></size>");
            return sb.ToString();
        }

        /// <summary>Level at which the next rank unlocks, or 0 if maxed.</summary>
        internal static int NextRankLevel(ZallarexSkill s)
        {
            int lvl = s.Level;
            // Unlearned and maxed skills return 0. Otherwise the unlock level for rank lvl+1 is
            // returned; for example, rank 3 of 10 asks LevelForRank for rank 4.
            if (lvl <= 0 || lvl >= s.MaxLevel) return 0;
            return ZallarexUtils.LevelForRank(s, lvl + 1);
        }

        /// <summary>Split a skill description into: non-level prose, what the current rank does, what the next rank does.</summary>
        internal static void Split(ZallarexSkill s, out string desc, out List<string> now, out List<string> next)
        {
            string full;
            // A null description becomes empty, so the split below still runs and yields empty
            // results.
            try { full = s.BuildDescription() ?? ""; }
            catch (Exception e) { full = s.Description + "\n\n<color=red>" + e.Message + "</color>"; }

            var descSb = new StringBuilder();
            now = new List<string>();
            next = new List<string>();
            // The mode only moves forward. Prose ends at the first blank line after some prose has
            // been collected. A "Next Level" or "Next Rank" header switches to mode 2 for all
            // remaining lines and is itself dropped.
            int mode = 0; // 0 = prose, 1 = current level, 2 = next level
            foreach (string raw in full.Replace("\r", "").Split('\n'))
            {
                string line = raw.TrimEnd();
                // Tests run on the markup-free text; the stored output keeps the markup from line.
                string plain = Strip(line).Trim();

                if (plain.StartsWith("Next Level", StringComparison.OrdinalIgnoreCase) ||
                    plain.StartsWith("Next Rank", StringComparison.OrdinalIgnoreCase)) { mode = 2; continue; }

                if (mode == 0)
                {
                    // Blank lines before any prose are ignored instead of ending the prose
                    // section.
                    if (plain.Length == 0) { if (descSb.Length > 0) mode = 1; }
                    else
                    {
                        // Prose lines are joined with single spaces into one paragraph.
                        if (descSb.Length > 0) descSb.Append(' ');
                        descSb.Append(line.Trim());
                    }
                }
                else if (plain.Length > 0)
                    (mode == 1 ? now : next).Add(line.Trim().Replace("<color=green>", "<color=#7fd36b>"));
            }
            desc = descSb.ToString();
        }

        /// <summary>
        /// The non-greedy pattern removes each &lt;...&gt; tag separately. Null is treated as
        /// empty.
        /// </summary>
        internal static string Strip(string s) =>
            System.Text.RegularExpressions.Regex.Replace(s ?? "", "<.*?>", "");

        /// <summary>Spell school label, or empty for non-spell skills.</summary>
        internal static string SchoolLabel(ZallarexSkill s)
        {
            if (!string.IsNullOrEmpty(s.School)) return s.School + " Spell";
            return "";
        }

        internal static string SchoolColor(string school)
        {
            // Matching is case-insensitive. Null or an unknown school falls back to #e0d6c0.
            switch ((school ?? "").ToLowerInvariant())
            {
                case "fire": return "#ffae5a";
                case "frost": return "#7ec8ff";
                case "lightning": return "#b9d4ff";
                case "arcane": return "#c9a8ff";
                case "spatial": return "#8fe3cf";
                default: return "#e0d6c0";
            }
        }

        internal static List<string> Tags(ZallarexSkill s)
        {
            var list = new List<string>();
            string school = SchoolLabel(s);
            if (school.Length > 0) list.Add(school);
            // Tags are stripped of markup, split on commas and trimmed, and empty entries are
            // skipped. For example, "<color=red>Area Damage, Melee Damage</color>" gives "Area
            // Damage" and "Melee Damage".
            foreach (string t in Strip(s.GetSpecialTags()).Split(','))
                if (t.Trim().Length > 0) list.Add(t.Trim());
            return list;
        }
    }
}
