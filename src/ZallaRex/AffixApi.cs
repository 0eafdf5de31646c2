using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaRex
{
    /// <summary>
    /// Console/admin control of the elite system: manual debugging of what each affix
    /// does, and adding affixes and infusions by name.
    /// </summary>
    public static class Api
    {
        /// <summary>
        /// Each element goes through ToString, so an enum array comes back as its member names. An
        /// empty array gives an empty result.
        /// </summary>
        private static string[] Names<T>(T[] list)
        {
            var r = new string[list.Length];
            for (int i = 0; i < list.Length; i++) r[i] = list[i].ToString();
            return r;
        }

        /// <summary>Add affixes to an elite by name, e.g. AddAffixes(monster, "Hardy", "Champion").</summary>
        public static string[] AddAffixes(Character c, params string[] names)
        {
            var list = new System.Collections.Generic.List<AffixId>();
            // A null names array adds nothing.
            if (names != null) foreach (var n in names)
                if (Enum.TryParse(n.Replace(" ", ""), true, out AffixId id)) list.Add(id);
            return Names(Affixes.Add(c, list));
        }

        public static string[] GetAffixes(Character c) => Names(Affixes.Of(c));
        public static string[] AllAffixes() => Names(Affixes.All);
        public static bool IsElite(Character c) => Affixes.IsElite(c);

        /// <summary>Add damage-type infusions by name.</summary>
        public static string[] AddInfusions(Character c, params string[] names)
        {
            var list = new List<DmgType>();
            if (names != null) foreach (var n in names)
                if (Enum.TryParse(n, true, out DmgType d)) list.Add(d);
            return Names(Affixes.AddInfusions(c, list));
        }

        public static string[] GetInfusions(Character c) => Names(Affixes.InfusionsOf(c));

        public static string[] AllowedInfusions(Character c) =>
            Names(Affixes.InfusionsAllowed(c).ToArray());
    }
}
