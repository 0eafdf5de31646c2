using System.Collections.Generic;
using ZallaRex.Mage;

namespace ZallaRex
{
    /// <summary>
    /// Talent tree data for each class.
    ///
    /// Each talent is either:
    ///   * a PASSIVE — its name and description come straight from the skill it already is, so the
    ///     talent and the passive skill can never drift apart. <c>Skill</c> is set and its per-rank
    ///     wording comes from that skill.
    ///   * or a TALENT — its own name and text and stat modifiers. <c>IconItems</c> picks its art
    ///     from the game's item textures, and <c>IconSkill</c> from a skill's icon.
    ///
    /// <c>Choice</c> marks talents where taking one locks the other.
    /// </summary>
    internal static partial class TreeData
    {
        private static readonly Node[] Nodes;

        /// <summary>Display name of each class's trees, keyed by "Class:tree".</summary>
        private static readonly Dictionary<string, string> TreeNames = new Dictionary<string, string>()
        {
            ["Fighter:1"] = "Brawler",
            ["Fighter:2"] = "Berserker",
            ["Fighter:3"] = "Viking",

            ["Mage:1"] = "Frost Mage",
            ["Mage:2"] = "Fire Mage",
            ["Mage:3"] = "Lightning Mage",

            ["Medic:1"] = "Chanter",
            ["Medic:2"] = "Guardian",
            ["Medic:3"] = "Shaman",

            ["Rogue:1"] = "Skirmisher",
            ["Rogue:2"] = "Shadow",
            ["Rogue:3"] = "Valkyrie",
        };

        internal static string TreeName(string cls, int tree)
        {
            TreeNames.TryGetValue(cls + ":" + tree, out string n);
            return n;
        }

        /// <summary>
        /// Install this class's tree. Rebuild-safe: called again, a node that already exists is
        /// skipped, so nothing is added twice. Returns whether any node was added.
        /// </summary>
        internal static bool Apply(ZallarexClass c, int tree)
        {
            bool grew = false;
            foreach (Node n in Nodes)
            {
                if (n.Class != c.Id || n.Tree != tree || c.GetTalent(n.Id) != null) continue;
                TalentDef td;
                if (n.Passive)
                {
                    ZallarexSkill skill = c.GetSkill(n.Id);
                    if (skill == null) { Plugin.Log.LogWarning("Talent tree: " + c.Name + " has no passive " + n.Id); continue; }
                    td = new TalentDef(n.Id, skill.Name, skill.Description, tree, n.Row, n.Col, n.Ranks, null)
                    {
                        Describer = r => skill.DescribeAtRank(r),
                        Skill = skill,
                    };
                }
                else
                {
                    StatMod[] sm = new StatMod[n.Stats.Length];
                    for (int i = 0; i < sm.Length; i++) sm[i] = new StatMod(n.Stats[i], n.Per[i]);
                    td = new TalentDef(n.Id, n.Name, n.Text, tree, n.Row, n.Col, n.Ranks, null, sm)
                    {
                        IconItems = n.Icons,
                        IconSkill = n.IconSkill,
                    };
                }
                // These keep their own wording instead of the generic one.
                if (n.Id == "MR_Permafrost") td.Describer = BitterCold.Describe;
                if (n.Id == "MF_Ragnarok") td.Describer = Mage_Meteor.RagnarokText;
                if (n.Id == "ML_ArcWeb") td.Describer = ZallaRex.Mage.ArcTether.WebText;
                td.Parents = n.Parents;
                td.Choice = n.Choice;
                c.Talents.Add(td);
                grew = true;
            }
            return grew;
        }
    }
}
