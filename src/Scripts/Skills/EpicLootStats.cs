/*
 * Adds enchantments to Epic Loot and reads their totals back, doing nothing if that plugin is not
 * loaded. Bind reads the configuration. Register then finds Epic Loot's API methods by reflection,
 * registers the rarity requirement once and builds the JSON effect definitions once. It submits
 * every definition whose type Epic Loot does not already list. Value asks Epic Loot for the summed
 * value of one effect type on the local player and caches each answer for a quarter second.
 * RankBonus turns a rank effect's sum into whole ranks and adds the loot rank bonus.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// ZallaRex's own stats as Epic Loot enchantments: they are registered through Epic Loot's API,
    /// so gear rolls them like any other Epic Loot effect, and their values are read back as
    /// the summed total over the local player's gear.
    /// </summary>
    internal static class EpicLootStats
    {
        /// <summary>
        /// These effect type ids are written into the JSON definitions and passed back to Epic Loot
        /// in Value lookups, so the two must match.
        /// </summary>
        internal const string CritChance = "ZallaRex_CritChance";
        internal const string SpellCrit = "ZallaRex_SpellCrit";
        internal const string CritDamage = "ZallaRex_CritDamage";
        internal const string SpellPower = "ZallaRex_SpellPower";
        internal const string AttackPower = "ZallaRex_AttackPower";
        internal const string TrueDamage = "ZallaRex_TrueDamage";

        /// <summary>
        /// These reflection handles are filled once by Look. Any that cannot be found stay null,
        /// and callers check for that.
        /// </summary>
        private static MethodInfo _add, _types, _total, _totalExt, _registerReq;
        private static bool _reqDone;

        internal static ConfigEntry<float> RankWeight;
        internal static ConfigEntry<string> RankRarity;
        private const string RankRequirement = "ZallaRex_RankByRarity";
        /// <summary>
        /// ParseRarity only writes indexes above 0, so index 0 keeps its 0 multiplier whatever the
        /// configuration says.
        /// </summary>
        private static readonly float[] _rarityMult = { 0f, 1f, 1f, 1.5f, 2f, 2.5f }; // index = Epic Loot rarity int
        /// <summary>
        /// The largest multiplier is used twice: Build raises the rank weight by it, and
        /// RankByRarity divides by it to turn a multiplier into a pass chance.
        /// </summary>
        private static float _maxMult = 2.5f;

        internal static void Bind(ConfigFile cfg)
        {
            RankWeight = cfg.Bind("12 - Enchantments", "Ability rank enchants: total weight", 4f,
                "How often ability rank enchants roll on Rare and Epic gear, all of them together, against Epic Loot's own enchants (each of those weighs 0.5-10, about 440 in all for a weapon). 4 = roughly 1 in 100 enchants is a rank. Split evenly between every ability. Takes effect when the game starts.");
            RankRarity = cfg.Bind("12 - Enchantments", "Ability rank enchants: chance by rarity", "Rare:1,Epic:1,Legendary:1.5,Mythic:2,Ancient:2.5",
                "Multiplies the weight above for each rarity (Magic gear never gets ranks). 2 = twice as likely as on Rare gear. Takes effect when the game starts.");
            // The multipliers are parsed here, so Bind has to run before Register builds the
            // definitions for the configured values to take effect.
            ParseRarity();
        }

        private static void ParseRarity()
        {
            var names = new[] { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
            // A null setting counts as empty. Malformed parts, unknown names and "Magic" are
            // skipped, negative values become 0, and rarities not listed keep their current
            // values. For example, "Epic:3,Foo:2" sets only index 2 to 3.
            foreach (var part in (RankRarity.Value ?? "").Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length == 2 && float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var m))
                {
                    var i = System.Array.IndexOf(names, kv[0].Trim());
                    if (i > 0) _rarityMult[i] = Mathf.Max(0f, m);
                }
            }
            // The floor of 0.0001 keeps the later division by _maxMult from dividing by zero, even
            // if every multiplier was configured to 0.
            _maxMult = 0.0001f;
            foreach (var m in _rarityMult) _maxMult = Mathf.Max(_maxMult, m);
        }

        // Epic Loot's external requirement: decides whether this item can roll the effect,
        // scaled by the item's rarity.
        private static FieldInfo _rarityField;
        /// <summary>
        /// Outside loot and augment rolls, the requirement always passes. Otherwise the rarity is
        /// read from the magic item's Rarity field, with index 1 as the default. The field is
        /// looked up once, from the first magic item's type. A failed read keeps the default, and
        /// an index out of range uses a multiplier of 1.
        /// </summary>
        private static bool RankByRarity(ItemDrop.ItemData item, object magicItem, string type, bool loot, bool augment, bool rune)
        {
            if (!loot && !augment) return true;
            var rarity = 1; // Magic
            try
            {
                if (magicItem != null)
                {
                    if (_rarityField == null) _rarityField = AccessTools.Field(magicItem.GetType(), "Rarity");
                    var val = _rarityField?.GetValue(magicItem);
                    if (val != null) rarity = System.Convert.ToInt32(val);
                }
            }
            catch { }
            var m = rarity >= 0 && rarity < _rarityMult.Length ? _rarityMult[rarity] : 1f;
            // With the default multipliers, a Mythic item (2) passes when the random value is
            // below 2/2.5 = 0.8, and Ancient (2.5) has a ratio of 1. Because Build raised the
            // weight by _maxMult, the effective weight per rarity comes out as the base weight
            // times that rarity's multiplier.
            return Random.value < m / _maxMult;
        }

        private static bool _looked;
        private static readonly Dictionary<string, string> _rankClass = new Dictionary<string, string>();
        /// <summary>
        /// This returns null for a null or unknown key, and for every key until Build has filled
        /// the map.
        /// </summary>
        internal static string ClassOfRank(string skillKey) =>
            skillKey != null && _rankClass.TryGetValue(skillKey, out var c) ? c : null;

        /// <summary>
        /// The lookup happens only once. If Epic Loot's types are absent, the handles stay null and
        /// later calls do not retry.
        /// </summary>
        private static void Look()
        {
            if (_looked) return;
            _looked = true;
            var api = AccessTools.TypeByName("EpicLoot.API");
            if (api != null)
            {
                _add = AccessTools.Method(api, "AddMagicEffect", new[] { typeof(string) });
                _types = AccessTools.Method(api, "GetAllMagicEffectTypes");
                _total = AccessTools.Method(api, "GetTotalPlayerActiveMagicEffectValue",
                    new[] { typeof(Player), typeof(string), typeof(float), typeof(ItemDrop.ItemData) });
                _registerReq = AccessTools.Method(api, "RegisterMagicEffectRequirement",
                    new[] { typeof(string), typeof(System.Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool>) });
            }
            // The extension method is kept as a fallback, which Value uses when the API's total
            // method is missing.
            var ext = AccessTools.TypeByName("EpicLoot.PlayerExtensions");
            if (ext != null)
                _totalExt = AccessTools.Method(ext, "GetTotalActiveMagicEffectValue",
                    new[] { typeof(Player), typeof(string), typeof(float), typeof(ItemDrop.ItemData) });
        }

        // Groups: weapons, and gear (armor plus the utility/trinket slots).
        private static readonly string[] Weapons = { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow" };
        private static readonly string[] Armor =
        {
            "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Trinket",
        };
        /// <summary>
        /// This list also includes Shield, which neither of the lists above has. The rank enchants
        /// use it.
        /// </summary>
        private static readonly string[] Everything = { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield", "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Trinket" };

        private static readonly List<string> _defs = new List<string>();
        private static readonly HashSet<string> _ours = new HashSet<string>();

        /// <summary>
        /// This builds one effect definition as JSON, with Type written first because ExtractType
        /// relies on that. The v array holds min/max pairs per rarity in the order of the rarities
        /// array. For CritChance at Epic (i = 2), that gives v[4] = 2 and v[5] = 4, with increment
        /// 0.5.
        /// </summary>
        private static void Def(string type, string display, string desc, string[] allowed, string[] excluded,
            float[] v, float step, float weight, string prefix, string suffix, bool noMagic = false,
            List<string> exclusive = null, string external = null)
        {
            var rarities = new[] { "Magic", "Rare", "Epic", "Legendary", "Mythic", "Ancient" };
            var sb = new StringBuilder();
            sb.Append("{\"Type\":").Append(Q(type)).Append(",\"DisplayText\":").Append(Q(display)).Append(",\"Description\":").Append(Q(desc));
            sb.Append(",\"Requirements\":{\"AllowedItemTypes\":").Append(List(allowed));
            if (exclusive != null && exclusive.Count > 0)
                sb.Append(",\"ExclusiveEffectTypes\":").Append(List(exclusive.ToArray()));
            // The external requirement is named here by its string key. Epic Loot resolves that
            // key to the delegate registered in Register.
            if (external != null)
                sb.Append(",\"ExternalRequirements\":").Append(List(new[] { external }));
            if (excluded != null) sb.Append(",\"ExcludedItemTypes\":").Append(List(excluded));
            // Fishing gear and tools are Weapon type in Valheim: these stats make no sense there.
            sb.Append(",\"ExcludedItemNames\":[\"$item_fishingrod\",\"$item_hammer\",\"$item_hoe\",\"$item_cultivator\",\"$item_graplinghook\"]");
            if (noMagic) sb.Append(",\"ExcludedRarities\":[\"Magic\"]");
            sb.Append("},\"ValuesPerRarity\":{");
            for (var i = 0; i < rarities.Length; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Q(rarities[i])).Append(":{\"MinValue\":").Append(F(v[i * 2]))
                  .Append(",\"MaxValue\":").Append(F(v[i * 2 + 1]))
                  .Append(",\"Increment\":").Append(F(step)).Append('}');
            }
            sb.Append("},\"SelectionWeight\":").Append(F(weight));
            sb.Append(",\"Prefixes\":[").Append(Q(prefix)).Append("],\"Suffixes\":[").Append(Q(suffix)).Append("]}");
            _defs.Add(sb.ToString());
            _ours.Add(type);
        }

        /// <summary>
        /// Backslashes are escaped before quotes. If the order were reversed, the backslash added
        /// for each quote would itself get doubled. A null string becomes "".
        /// </summary>
        private static string Q(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, with up to three decimals. For
        /// example, 0.5 becomes "0.5" and 4 becomes "4".
        /// </summary>
        private static string F(float f) => f.ToString("0.###", CultureInfo.InvariantCulture);
        private static string List(string[] a)
        {
            var parts = new List<string>();
            foreach (var s in a) parts.Add(Q(s));
            return "[" + string.Join(",", parts) + "]";
        }

        private static void Build()
        {
            // Register may run more than once, and this guard keeps the definitions from being
            // added to the list twice.
            if (_defs.Count > 0) return; // already built once
            // Spell crit goes on staves and gear, not on physical weapons.
            Def(CritChance, "+{0:0.#}% Crit Chance", "+X% chance for your physical hits to crit.",
                Weapons, new[] { "Staff" }, new[] { 1f, 2f, 1.5f, 3f, 2f, 4f, 3f, 5f, 4f, 6f, 5f, 7f }, 0.5f, 8f, "Keen", "Precision");
            Def(SpellCrit, "+{0:0.#}% Spell Crit Chance", "+X% chance for your spells to crit.",
                new[] { "Staff", "Helmet", "Utility", "Trinket" }, null,
                new[] { 1f, 2f, 1.5f, 3f, 2f, 4f, 3f, 5f, 4f, 6f, 5f, 7f }, 0.5f, 8f, "Focused", "Insight");
            Def(CritDamage, "+{0:0.#}% Crit Damage", "Your critical hits deal +X% more damage (hits on staggered enemies always crit).",
                new[] { "Helmet", "Utility", "Trinket", "Shoulder" }, null,
                new[] { 5f, 10f, 8f, 15f, 12f, 20f, 15f, 25f, 20f, 30f, 25f, 35f }, 1f, 6f, "Brutal", "Ruin");
            Def(SpellPower, "+{0:0} Spell Power", "+X spell power: more damage from spells of the schools of magic.",
                new[] { "Staff", "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Trinket" }, null,
                new[] { 2f, 4f, 3f, 6f, 5f, 9f, 7f, 12f, 10f, 15f, 12f, 18f }, 1f, 8f, "Arcane", "Sorcery");
            Def(AttackPower, "+{0:0} Attack Power", "+X attack power: more physical, bleed and poison damage on every weapon hit.",
                new[] { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Helmet", "Chest", "Legs", "Shoulder", "Utility", "Trinket" },
                new[] { "Staff" }, new[] { 2f, 4f, 3f, 6f, 5f, 9f, 7f, 12f, 10f, 15f, 12f, 18f }, 1f, 8f, "Mighty", "Might");
            Def(TrueDamage, "+{0:0} True Damage", "Each of your hits also deals X true damage, which nothing can reduce.",
                Weapons, new[] { "Staff" }, new[] { 1f, 1f, 1f, 2f, 2f, 3f, 3f, 5f, 4f, 6f, 5f, 8f }, 1f, 2f, "Piercing", "Truth", true);

            // Ability rank enchant per ability, weighted so the whole family lands at the configured
            // overall weight, split evenly between every ability. With the rarity requirement
            // registered, the weight is raised by the top rarity multiplier, since the requirement
            // then filters by rarity.
            var numSkills = 0;
            foreach (var c in Classes.All) numSkills += c.Skills.Count;
            bool reqRegistered = _registerReq != null;
            // Example: a weight of 4, the requirement registered, _maxMult of 2.5 and 20 abilities
            // give 4 × 2.5 / 20 = 0.5 per ability. The Max(1, …) guards against having no
            // abilities, and 0.001 is the floor.
            var weight = Mathf.Max(0.001f, (RankWeight != null ? RankWeight.Value : 4f) * (reqRegistered ? _maxMult : 1f) / Mathf.Max(1, numSkills));
            // Each class's rank types are gathered first so that every class can then list the
            // rank types of all the other classes.
            var classKeys = new Dictionary<string, List<string>>();
            foreach (var c in Classes.All)
            {
                var ks = new List<string>();
                foreach (var s in c.Skills) ks.Add(RankPrefix + s.Key);
                classKeys[c.Id] = ks;
            }
            foreach (var cls in Classes.All)
            {
                // Ranks of other classes are exclusive with this class's ranks on one item.
                var otherClass = new List<string>();
                foreach (var kv in classKeys)
                    if (kv.Key != cls.Id) otherClass.AddRange(kv.Value);
                foreach (var s in cls.Skills)
                {
                    // The map of ability key to class is filled only here, so ClassOfRank works
                    // only after Build has run.
                    _rankClass[s.Key] = cls.Id;
                    // The doubled braces leave a literal {0:0} placeholder for Epic Loot to fill.
                    // The values run 1–1 for Magic through Epic, 1–2 for Legendary and Mythic, and
                    // 2–3 for Ancient. Magic is excluded, and the requirement is attached only
                    // when it was registered.
                    Def(RankPrefix + s.Key, $"+{{0:0}} {s.Name} ({cls.Name} only)",
                        $"+X ranks to the {cls.Name} ability {s.Name}, even past its top rank. It does nothing unless you're a {cls.Name} who has learned it (shown in red when you're not a {cls.Name}).",
                        Everything, null,
                        new[] { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 2f, 1f, 2f, 2f, 3f }, 1f, weight, "Empowered", s.Name, true,
                        otherClass, reqRegistered ? RankRequirement : null);
                }
            }
        }

        /// <summary>Add our effects to Epic Loot, skipping those it already has.</summary>
        internal static void Register()
        {
            // Without the Epic Loot plugin loaded, this returns quietly and nothing is looked up.
            if (!Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot")) return;
            try
            {
                Look();
                if (_add == null) { Plugin.Log.LogWarning("Epic Loot API not found: ZallaRex's enchantments won't roll on gear."); return; }
                // _reqDone makes the registration happen once. Build checks only whether the
                // method exists, not whether registration succeeded.
                if (_registerReq != null && !_reqDone)
                {
                    _reqDone = true;
                    _registerReq.Invoke(null, new object[] { RankRequirement, (System.Func<ItemDrop.ItemData, object, string, bool, bool, bool, bool>)RankByRarity });
                }
                Build();
                var have = new HashSet<string>();
                // If listing the existing types fails, the set stays empty and every definition is
                // submitted.
                try { if (_types?.Invoke(null, null) is IEnumerable<string> all) foreach (var t in all) have.Add(t); } catch { }
                var added = 0;
                for (var i = 0; i < _defs.Count; i++)
                {
                    var type = ExtractType(_defs[i]);
                    // A definition counts as added only when AddMagicEffect returns a non-null
                    // result.
                    if (!have.Contains(type) && _add.Invoke(null, new object[] { _defs[i] }) != null) added++;
                }
                if (added > 0) Plugin.Log.LogInfo($"Epic Loot: added {added} ZallaRex enchantments.");
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Epic Loot enchantments: {e.Message}"); }
        }

        // The Type field is always the first key we write, on every def we build.
        private static string ExtractType(string json)
        {
            // The offset 8 is the length of the searched text. If that text is missing, IndexOf
            // gives -1 + 8 = 7, which fails the i >= 8 check and returns "".
            var i = json.IndexOf("\"Type\":\"", System.StringComparison.Ordinal) + 8;
            var j = json.IndexOf('"', i);
            return i >= 8 && j > i ? json.Substring(i, j - i) : "";
        }

        // Cached for a quarter second, so repeated lookups don't re-ask Epic Loot.
        private static readonly Dictionary<string, KeyValuePair<float, float>> _cache = new Dictionary<string, KeyValuePair<float, float>>();
        /// <summary>Summed enchantment value of the local player's worn gear.</summary>
        internal static float Value(string type, float scale = 1f)
        {
            var p = Player.m_localPlayer;
            // Without a local player this returns 0, and nothing is cached.
            if (p == null) return 0f;
            // The scale has to be part of the key: the same type asked with different
            // scales gives different sums.
            var key = type + "|" + scale.ToString(CultureInfo.InvariantCulture);
            // For example, a query at 10.0 seconds is answered from the cache again at 10.2 and
            // asked anew at 10.3.
            if (_cache.TryGetValue(key, out var kv) && Time.time - kv.Key < 0.25f) return kv.Value;
            var sum = 0f;
            try
            {
                Look();
                var m = _total ?? _totalExt;
                // The fourth argument passes a null item. A failed call gives 0, which is cached
                // too, so the call is retried once the entry is a quarter second old.
                if (m != null) sum = (float)m.Invoke(null, new object[] { p, type, scale, null });
            }
            catch { sum = 0f; }
            _cache[key] = new KeyValuePair<float, float>(Time.time, sum);
            return sum;
        }

        /// <summary>
        /// This prefix plus an ability key forms the rank effect type used by Build, ClassOfRank's
        /// callers and RankBonus.
        /// </summary>
        internal const string RankPrefix = "ZallaRex_Rank_";

        /// <summary>Enchantment ranks plus loot rank bonus toward one ability.</summary>
        internal static int RankBonus(string skillKey)
        {
            if (string.IsNullOrEmpty(skillKey)) return 0;
            // The enchant sum is rounded and clamped at 0 before the loot bonus is added. For
            // example, 1.6 rounds to 2, and -0.4 becomes 0.
            return Mathf.Max(0, Mathf.RoundToInt(Value(RankPrefix + skillKey))) + ZallarexLoot.RankBonus(skillKey);
        }
    }
}
