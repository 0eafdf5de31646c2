/*
 * Builds, per monster prefab, the list of damage-type modifiers shown for that monster by merging
 * three sources: a text file (or text received into ServerText), the game's own damage modifiers
 * on the Character, and a built-in prefab-to-family table. Load parses the text into family and
 * monster profiles. FamilyOf picks a family, and Resistances combines everything in a fixed order
 * of precedence and caches the result per prefab name. ModifierOf, Multiplier, Category and Label
 * read or format those entries. Loading is lazy and happens once through _loaded, so a change to
 * ServerText only shows after Load runs again; Load and ApplyGameChanges both empty the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ZallaRex
{
    // Monsters: families, weaknesses, resistances and immunities (LegacyOfTheEinherjar.Monsters.txt in the config folder).
    internal static class MonsterInfo
    {
        /// <summary>
        /// Family names matching the default file's header. FamilyOf can still return a name
        /// outside this list, because a [Monster] entry's Family value is returned exactly as
        /// written.
        /// </summary>
        internal static readonly string[] Families =
        {
            "Undead", "Humanoid", "Beast", "Spirit", "Elemental", "Construct", "Forest", "Insect", "Dragon",
        };

        /// <summary>
        /// Case-insensitive lookup by prefab name. FamilyOf consults it after a [Monster] Family
        /// entry and before the faction fallback.
        /// </summary>
        static readonly Dictionary<string, string> DefaultFamily = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Skeleton","Undead" },{ "Skeleton_NoArcher","Undead" },{ "Skeleton_Poison","Undead" },{ "Skeleton_Hildir","Undead" },
            { "Draugr","Undead" },{ "Draugr_Elite","Undead" },{ "Draugr_Ranged","Undead" },{ "Bonemass","Undead" },
            { "Charred_Melee","Undead" },{ "Charred_Archer","Undead" },{ "Charred_Twitcher","Undead" },{ "Charred_Mage","Undead" },
            { "Charred_Melee_Dyrnwyn","Undead" },{ "Charred_Melee_Fader","Undead" },{ "Charred_Archer_Fader","Undead" },
            { "GoblinKing","Undead" },{ "Morgen","Undead" },{ "Morgen_NonSleeping","Undead" },
            { "Goblin","Humanoid" },{ "GoblinArcher","Humanoid" },{ "GoblinBrute","Humanoid" },{ "GoblinShaman","Humanoid" },
            { "GoblinBrute_Hildir","Humanoid" },{ "GoblinShaman_Hildir","Humanoid" },
            { "Fenring_Cultist","Humanoid" },{ "Fenring_Cultist_Hildir","Humanoid" },
            { "Dverger","Humanoid" },{ "DvergerMage","Humanoid" },{ "DvergerMageFire","Humanoid" },
            { "DvergerMageIce","Humanoid" },{ "DvergerMageSupport","Humanoid" },{ "DvergerAshlands","Humanoid" },
            { "Boar","Beast" },{ "Deer","Beast" },{ "Neck","Beast" },{ "Wolf","Beast" },{ "Wolf_cub","Beast" },
            { "Lox","Beast" },{ "Lox_Calf","Beast" },{ "Hare","Beast" },{ "Bat","Beast" },{ "Serpent","Beast" },
            { "Asksvin","Beast" },{ "Asksvin_hatchling","Beast" },{ "Volture","Beast" },{ "Bjorn","Beast" },{ "Unbjorn","Beast" },
            { "Hen","Beast" },{ "Chicken","Beast" },{ "BonemawSerpent","Beast" },{ "Fenring","Beast" },{ "Ulv","Beast" },
            { "Eikthyr","Beast" },{ "Leviathan","Beast" },{ "Fish","Beast" },
            { "Ghost","Spirit" },{ "Wraith","Spirit" },{ "FallenValkyrie","Spirit" },
            { "Surtling","Elemental" },{ "Blob","Elemental" },{ "BlobElite","Elemental" },
            { "BlobTar","Elemental" },{ "BlobLava","Elemental" },{ "StoneGolem","Elemental" },
            { "Greydwarf","Forest" },{ "Greydwarf_Elite","Forest" },{ "Greydwarf_Shaman","Forest" },{ "Greyling","Forest" },
            { "Troll","Forest" },{ "Troll_Summoned","Forest" },{ "Abomination","Forest" },{ "gd_king","Forest" },
            { "Seeker","Insect" },{ "SeekerBrute","Insect" },{ "SeekerBrood","Insect" },{ "SeekerQueen","Insect" },
            { "Tick","Insect" },{ "Leech","Insect" },{ "Leech_cave","Insect" },{ "Deathsquito","Insect" },{ "Gjall","Insect" },
            { "Hatchling","Dragon" },{ "Dragon","Dragon" },{ "Fader","Dragon" },
        };

        // Game values this mod changes itself: Moose and Seal take normal fire damage, Seal is weak to lightning.
        static readonly Dictionary<string, KeyValuePair<HitData.DamageType, HitData.DamageModifier>[]> GameChanges =
            new Dictionary<string, KeyValuePair<HitData.DamageType, HitData.DamageModifier>[]>
        {
            { "Moose", new[] { new KeyValuePair<HitData.DamageType, HitData.DamageModifier>(HitData.DamageType.Fire, HitData.DamageModifier.Normal) } },
            { "Seal",  new[] {
                new KeyValuePair<HitData.DamageType, HitData.DamageModifier>(HitData.DamageType.Fire, HitData.DamageModifier.Normal),
                new KeyValuePair<HitData.DamageType, HitData.DamageModifier>(HitData.DamageType.Lightning, HitData.DamageModifier.Weak),
            } },
        };

        /// <summary>
        /// For each entry, find resolves a prefab by name and the new modifier is written onto that
        /// prefab's Character component, so later Vanilla reads see the changed value. A missing
        /// prefab, or one without a Character, is skipped.
        /// </summary>
        internal static void ApplyGameChanges(Func<string, GameObject> find, Transform container)
        {
            foreach (KeyValuePair<string, KeyValuePair<HitData.DamageType, HitData.DamageModifier>[]> gc in GameChanges)
            {
                GameObject prefab = find(gc.Key);
                Character c = prefab != null ? prefab.GetComponent<Character>() : null;
                if (c == null) continue;
                // Only the eight damage types that have a field in the game's DamageModifiers
                // struct are handled; any other type in the table would be passed over by the
                // switch.
                foreach (KeyValuePair<HitData.DamageType, HitData.DamageModifier> m in gc.Value)
                    switch (m.Key)
                    {
                        case HitData.DamageType.Fire: c.m_damageModifiers.m_fire = m.Value; break;
                        case HitData.DamageType.Frost: c.m_damageModifiers.m_frost = m.Value; break;
                        case HitData.DamageType.Lightning: c.m_damageModifiers.m_lightning = m.Value; break;
                        case HitData.DamageType.Poison: c.m_damageModifiers.m_poison = m.Value; break;
                        case HitData.DamageType.Spirit: c.m_damageModifiers.m_spirit = m.Value; break;
                        case HitData.DamageType.Blunt: c.m_damageModifiers.m_blunt = m.Value; break;
                        case HitData.DamageType.Slash: c.m_damageModifiers.m_slash = m.Value; break;
                        case HitData.DamageType.Pierce: c.m_damageModifiers.m_pierce = m.Value; break;
                    }
            }
            _cache.Clear(); // the nameplate info follows the new damage modifiers
        }

        // ---- File ----

        private const string DefaultFile =
            "# Legacy of the Einherjar: monster families, weaknesses, resistances and immunities.\n" +
            "#\n" +
            "# [Family: Name]       values every monster in that family gets\n" +
            "# [Monster: Prefab]    one monster: its family and its exceptions (these win over everything)\n" +
            "#\n" +
            "# Values: VeryWeak (+100%), Weak (+50%), SlightlyWeak (+25%), SlightlyResistant (-25%), Resistant (-50%),\n" +
            "#         VeryResistant (-75%), Immune, Normal\n" +
            "# Damage types: Slash, Pierce, Blunt, Blood, Poison, Spirit, Fire, Frost, Lightning, Holy, Shadow, Arcane, Nature,\n" +
            "#               Chaos, Necrotic, True, Earth\n" +
            "# Families: Undead, Humanoid, Beast, Spirit, Elemental, Construct, Forest, Insect, Dragon\n" +
            "#\n" +
            "# For Slash, Pierce, Blunt, Poison, Spirit, Fire, Frost and Lightning, a monster's own Valheim values are used first\n" +
            "# (Trolls are weak to Pierce in the game already); a family value only fills in where the game's is normal.\n" +
            "# A [Monster] entry overrides the game too.\n" +
            "# Only values that aren't Normal show on the nameplate. Edit this file and restart (or reload the world) to apply.\n" +
            "\n" +
            "[Family: Undead]\n" +
            "Fire = Weak\n" +
            "Holy = Weak\n" +
            "Frost = Resistant\n" +
            "Shadow = Resistant\n" +
            "\n" +
            "# Example exception: skeletons have no blood to spill.\n" +
            "# [Monster: Skeleton]\n" +
            "# Blood = Immune\n" +
            "#\n" +
            "# Example of a modded monster joining a family:\n" +
            "# [Monster: StoneTroll]\n" +
            "# Family = Forest\n" +
            "# Pierce = Resistant\n" +
            "# Blunt = Weak\n" +
            "# Frost = Weak\n" +
            "# Nature = Weak\n";

        internal static string FilePath
        {
            // The file sits in the BepInEx config folder under a fixed name.
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "LegacyOfTheEinherjar.Monsters.txt"); }
        }

        // The local file's text; the default file is written first if there is none.
        internal static string OwnText()
        {
            // If creating or reading the file throws, the built-in default text is returned, so
            // Load still parses the default families.
            try
            {
                if (!File.Exists(FilePath)) File.WriteAllText(FilePath, DefaultFile);
                return File.ReadAllText(FilePath);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Monsters.txt: " + ex.Message); return DefaultFile; }
        }

        /// <summary>
        /// Profiles are keyed by family name here and by prefab name in MonsterMods, both compared
        /// case-insensitively. Repeated headers in the file reuse the same profile.
        /// </summary>
        static readonly Dictionary<string, Profile> FamilyMods = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Profile> MonsterMods = new Dictionary<string, Profile>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Results of Resistances, keyed by prefab name with the default case-sensitive comparer.
        /// </summary>
        static readonly Dictionary<string, List<KeyValuePair<DmgType, HitData.DamageModifier>>> _cache =
            new Dictionary<string, List<KeyValuePair<DmgType, HitData.DamageModifier>>>();
        /// <summary>
        /// Set at the start of Load, before the parse, so a failed parse is not retried on every
        /// lookup. It also keeps the lazy Load calls in FamilyOf and Resistances from reloading.
        /// </summary>
        private static bool _loaded;
        internal static string ServerText; // when set, used instead of the local file

        /// <summary>
        /// Family stays null unless the section has a Family line; Mods holds only the types that
        /// were listed.
        /// </summary>
        private sealed class Profile
        {
            public string Family;
            public readonly Dictionary<DmgType, HitData.DamageModifier> Mods = new Dictionary<DmgType, HitData.DamageModifier>();
        }

        internal static void Load()
        {
            // Clearing all three tables first means a reload fully replaces earlier data,
            // including cached lists built from it.
            _loaded = true;
            FamilyMods.Clear();
            MonsterMods.Clear();
            _cache.Clear();
            try
            {
                string text = ServerText ?? OwnText();
                Profile current = null;
                int lineNo = 0;
                // Removing carriage returns first lets files with Windows or Unix line endings
                // split into the same lines.
                foreach (string raw in text.Replace("\r", "").Split('\n'))
                {
                    lineNo++;
                    string line = raw;
                    // A '#' anywhere starts a comment, so no key or value can contain '#'.
                    int cut = line.IndexOf('#');
                    if (cut >= 0) line = line.Substring(0, cut);
                    line = line.Trim();
                    if (line.Length == 0) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        // Example: "[Monster: Skeleton]" gives what "Monster" and name "Skeleton".
                        // "[Skeleton]" has no colon, so what is empty and the header is rejected
                        // below.
                        string body = line.Substring(1, line.Length - 2).Trim();
                        int colon = body.IndexOf(':');
                        string what = colon >= 0 ? body.Substring(0, colon).Trim() : "";
                        string name = colon >= 0 ? body.Substring(colon + 1).Trim() : body;
                        Dictionary<string, Profile> table =
                            what.Equals("Family", StringComparison.OrdinalIgnoreCase) ? FamilyMods :
                            what.Equals("Monster", StringComparison.OrdinalIgnoreCase) ? MonsterMods : null;
                        // After a bad header current is null, so the key lines that follow are
                        // ignored until the next valid header.
                        if (table == null || name.Length == 0) { current = null; Plugin.Log.LogWarning("Monsters.txt line " + lineNo + ": use [Family: Name] or [Monster: PrefabName]"); continue; }
                        Profile p;
                        // A second header for the same name reopens the existing profile, and
                        // later lines overwrite earlier ones for the same damage type.
                        if (!table.TryGetValue(name, out p)) table[name] = p = new Profile();
                        current = p;
                        continue;
                    }
                    // Key lines before any header have no section and are dropped without a
                    // warning.
                    if (current == null) continue;
                    int eq = line.IndexOf('=');
                    // A line without '=' is skipped without a warning.
                    if (eq < 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    // Family is stored on [Family] sections too, but FamilyOf only reads it from
                    // MonsterMods entries.
                    if (key.Equals("Family", StringComparison.OrdinalIgnoreCase)) { current.Family = value; continue; }
                    // Bleed is accepted as another name for Blood.
                    if (string.Equals(key, "Bleed", StringComparison.OrdinalIgnoreCase)) key = "Blood";
                    DmgType t;
                    // Parsing ignores case, so "fire" and "FIRE" both map to Fire.
                    if (!Enum.TryParse(key, true, out t)) { Plugin.Log.LogWarning("Monsters.txt line " + lineNo + ": unknown damage type '" + key + "'"); continue; }
                    HitData.DamageModifier mod;
                    if (!TryParseMod(value, out mod)) { Plugin.Log.LogWarning("Monsters.txt line " + lineNo + ": unknown value '" + value + "'"); continue; }
                    current.Mods[t] = mod;
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Monsters.txt: " + ex.Message); }
        }

        /// <summary>
        /// Spaces and underscores are removed and the text is lowercased, so "Very Resistant",
        /// "very_resistant" and "VeryResistant" all match. Normal, Neutral and None are aliases, as
        /// is Resist for Resistant. Anything else falls back to a case-insensitive enum parse of
        /// the original text, which also accepts other DamageModifier names such as Ignore.
        /// </summary>
        private static bool TryParseMod(string s, out HitData.DamageModifier mod)
        {
            switch (s.Replace(" ", "").Replace("_", "").ToLowerInvariant())
            {
                case "normal": case "neutral": case "none": mod = HitData.DamageModifier.Normal; return true;
                case "veryweak": mod = HitData.DamageModifier.VeryWeak; return true;
                case "weak": mod = HitData.DamageModifier.Weak; return true;
                case "slightlyweak": mod = HitData.DamageModifier.SlightlyWeak; return true;
                case "slightlyresistant": mod = HitData.DamageModifier.SlightlyResistant; return true;
                case "resist": case "resistant": mod = HitData.DamageModifier.Resistant; return true;
                case "veryresistant": mod = HitData.DamageModifier.VeryResistant; return true;
                case "immune": mod = HitData.DamageModifier.Immune; return true;
                default: return Enum.TryParse(s, true, out mod);
            }
        }

        internal static string PrefabName(Character c)
        {
            // A null character gives an empty name, which matches no profile or cache entry made
            // from the file.
            return c != null ? Utils.GetPrefabName(c.gameObject) : "";
        }

        // A file entry wins, then the names in this mod; otherwise a monster's faction decides.
        internal static string FamilyOf(Character c)
        {
            // An empty family matches no [Family] profile, so a null character gets no family
            // values.
            if (c == null) return "";
            if (!_loaded) Load();
            string prefab = PrefabName(c);
            Profile p;
            // A [Monster] entry decides the family only if it sets Family; an entry holding only
            // exceptions falls through to the built-in table.
            if (MonsterMods.TryGetValue(prefab, out p) && !string.IsNullOrEmpty(p.Family)) return p.Family;
            string known;
            if (DefaultFamily.TryGetValue(prefab, out known)) return known;
            // Faction fallback for prefabs in neither table, for example an unlisted modded
            // monster. Factions not mapped here give an empty family.
            switch (c.m_faction)
            {
                case Character.Faction.Undead: return "Undead";
                case Character.Faction.ForestMonsters: return "Forest";
                case Character.Faction.AnimalsVeg: return "Beast";
                case Character.Faction.MountainMonsters: return "Beast";
                case Character.Faction.SeaMonsters: return "Beast";
                case Character.Faction.PlainsMonsters: return "Humanoid";
                case Character.Faction.MistlandsMonsters: return "Insect";
                case Character.Faction.Dverger: return "Humanoid";
                case Character.Faction.Demon: return "Elemental";
                default: return "";
            }
        }

        /// <summary>
        /// Only the eight types the game tracks have a real value here; every other type reads as
        /// Normal, so family values always fill those types unless a [Monster] entry sets them.
        /// </summary>
        static HitData.DamageModifier Vanilla(Character c, DmgType t)
        {
            HitData.DamageModifiers m = c.m_damageModifiers;
            switch (t)
            {
                case DmgType.Slash: return m.m_slash;
                case DmgType.Pierce: return m.m_pierce;
                case DmgType.Blunt: return m.m_blunt;
                case DmgType.Fire: return m.m_fire;
                case DmgType.Frost: return m.m_frost;
                case DmgType.Lightning: return m.m_lightning;
                case DmgType.Poison: return m.m_poison;
                case DmgType.Spirit: return m.m_spirit;
                default: return HitData.DamageModifier.Normal;
            }
        }

        // The entries for this monster, strongest weakness first down to the strongest resistance.
        // A monster's own values win, then the game's own values, then its family.
        internal static List<KeyValuePair<DmgType, HitData.DamageModifier>> Resistances(Character c)
        {
            if (!_loaded) Load();
            string prefab = PrefabName(c);
            List<KeyValuePair<DmgType, HitData.DamageModifier>> cached;
            // The cache is keyed by prefab name, so every instance of a prefab shares one list,
            // and callers receive that cached list itself.
            if (_cache.TryGetValue(prefab, out cached)) return cached;

            List<KeyValuePair<DmgType, HitData.DamageModifier>> list = new List<KeyValuePair<DmgType, HitData.DamageModifier>>();
            Profile monster; MonsterMods.TryGetValue(prefab, out monster);
            Profile family; FamilyMods.TryGetValue(FamilyOf(c), out family);
            // Each damage type is resolved on its own.
            foreach (DmgType t in (DmgType[])Enum.GetValues(typeof(DmgType)))
            {
                HitData.DamageModifier mod = HitData.DamageModifier.Normal;
                HitData.DamageModifier own;
                // Precedence example: a Troll whose game Pierce is Weak, with Forest family Pierce
                // = Resistant, ends up Weak. Adding [Monster: Troll] with Pierce = Resistant makes
                // it Resistant.
                if (monster != null && monster.Mods.TryGetValue(t, out own))
                    mod = own;
                else
                {
                    HitData.DamageModifier game = Vanilla(c, t);
                    if (game != HitData.DamageModifier.Normal) mod = game;
                    else if (family != null && family.Mods.TryGetValue(t, out own)) mod = own;
                }
                // Ignore is shown as Immune; both have a multiplier of 0.
                if (mod == HitData.DamageModifier.Ignore) mod = HitData.DamageModifier.Immune;
                // Normal results are left out, so the list holds only entries worth displaying and
                // may be empty.
                if (mod != HitData.DamageModifier.Normal)
                    list.Add(new KeyValuePair<DmgType, HitData.DamageModifier>(t, mod));
            }
            // Sorted by multiplier from highest to lowest: VeryWeak (2.0) comes first and Immune
            // (0) last. List.Sort is not stable, so the order of entries with equal multipliers is
            // not fixed.
            list.Sort(delegate (KeyValuePair<DmgType, HitData.DamageModifier> a, KeyValuePair<DmgType, HitData.DamageModifier> b) { return Multiplier(b.Value).CompareTo(Multiplier(a.Value)); });
            _cache[prefab] = list;
            return list;
        }

        /// <summary>
        /// A linear scan of the cached list; a type missing from the list was resolved to Normal,
        /// so Normal is returned for it.
        /// </summary>
        internal static HitData.DamageModifier ModifierOf(Character c, DmgType t)
        {
            if (c == null) return HitData.DamageModifier.Normal;
            foreach (KeyValuePair<DmgType, HitData.DamageModifier> p in Resistances(c))
                if (p.Key == t) return p.Value;
            return HitData.DamageModifier.Normal;
        }

        /// <summary>
        /// These factors match the percentages listed in the default file's header; Normal and any
        /// unlisted value count as 1.
        /// </summary>
        internal static float Multiplier(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.VeryWeak: return 2.0f;
                case HitData.DamageModifier.Weak: return 1.50f;
                case HitData.DamageModifier.SlightlyWeak: return 1.25f;
                case HitData.DamageModifier.SlightlyResistant: return 0.75f;
                case HitData.DamageModifier.Resistant: return 0.50f;
                case HitData.DamageModifier.VeryResistant: return 0.25f;
                case HitData.DamageModifier.Immune: case HitData.DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }

        internal static int Category(HitData.DamageModifier m)
        {
            // 1 = resistance, -1 = weakness, 2 = immune
            float mult = Multiplier(m);
            // Returns 0 for Normal (multiplier 1). Example: Weak gives 1.5, which is above 1, so
            // the result is -1.
            if (mult <= 0f) return 2;
            if (mult > 1f) return -1;
            if (mult < 1f) return 1;
            return 0;
        }

        internal static string Label(HitData.DamageModifier m)
        {
            float mult = Multiplier(m);
            if (mult <= 0f) return "Immune";
            // Example: Weak gives (1.5 - 1) * 100 = 50, shown as "+50%". Resistant gives -50,
            // shown as "-50%". Normal gives "0%", since only positive values get a '+'.
            int percent = Mathf.RoundToInt((mult - 1f) * 100f);
            return (percent > 0 ? "+" : "") + percent + "%";
        }
    }
}
