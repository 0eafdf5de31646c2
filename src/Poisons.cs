/*
 * Turns five poison types in seven tiers into vial items with cauldron recipes, plus tipped-ammo
 * items for each vial and each ammo prefab in Coatings.Ammo, and records every prefab name in
 * lookup tables so later code can map a name back to its type and tier. Using a vial stores a
 * coating string in the equipped weapon's custom data. OnHit reads that string on each melee hit,
 * packs the poison into the HitData with Carry and counts the coating down. Tipped projectiles are
 * packed the same way in the Projectile.Setup prefix. Their strength is a tag that the crafting
 * prefix and postfix set by comparing the inventory before and after DoCrafting. Tick refreshes a
 * HUD buff for the active coating, and the lookups stay empty unless Register has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZallaRex
{
    /// <summary>
    /// The weapon-poison family. Five poison types in seven tiers; right-click a vial to coat the melee weapon in your hand. A coated weapon
    /// adds a stack of poison to the victim on every hit, and each hit spends one of the coating's hits. Vials can also be crafted together
    /// with plain arrows or bolts to tip them for good.
    /// </summary>
    internal static class Poisons
    {
        /// <summary>
        /// Order matters: Read and Write store the type as its integer index, and Recipes is
        /// indexed by (int)type, so reordering would change the meaning of saved coatings and
        /// recipes.
        /// </summary>
        internal enum P { Venom, LingeringVenom, Crippling, Weakening, Withering }
        /// <summary>
        /// Mirrors the enum order; Register walks it, and Read clamps a stored index to its last
        /// element.
        /// </summary>
        internal static readonly P[] All = { P.Venom, P.LingeringVenom, P.Crippling, P.Weakening, P.Withering };
        /// <summary>
        /// Matches the length of every per-tier table below and the outer Recipes array; Ti keeps
        /// tiers inside 1..Tiers.
        /// </summary>
        internal const int Tiers = 7;
        /// <summary>
        /// Appears only in item texts here; a per-hit extra cap travels separately through Carry.
        /// </summary>
        internal const int BaseCap = 5;              // most poison stacks one target carries
        /// <summary>
        /// Key in the weapon's m_customData that holds the coating as "type;tier;hits;strength".
        /// </summary>
        internal const string KPCoat = "zallarex_pcoat";
        /// <summary>
        /// Lingering Venom lasts twice this, 16 seconds; every other type lasts 8.
        /// </summary>
        internal const float BaseDuration = 8f;

        /// <summary>
        /// Indexed through Ti, so tier 1 is element 0: Venom III deals 25 per stack.
        /// </summary>
        private static readonly float[] VenomDmg = { 10f, 15f, 25f, 40f, 55f, 75f, 100f };   // damage per stack
        /// <summary>
        /// For example, tier 1 gives 15 over 16 seconds, against Venom's 10 over 8.
        /// </summary>
        private static readonly float[] LingerDmg = { 15f, 22f, 38f, 60f, 82f, 112f, 150f }; // the slow one: a little more in all, spread over twice as long
        private static readonly float[] HalfDmg = { 5f, 8f, 12f, 20f, 28f, 38f, 50f };       // the debuff poisons: weaker damage, plus something else
        /// <summary>
        /// Used by EffectPct for Crippling only.
        /// </summary>
        private static readonly float[] Slow = { 15f, 20f, 25f, 30f, 35f, 40f, 45f };        // % speed off, for 4s per hit (cap 70)
        private static readonly float[] Weaken = { 8f, 10f, 13f, 16f, 19f, 22f, 25f };       // % less damage dealt, for 6s per hit (cap 50)
        private static readonly float[] Wither = { 20f, 25f, 32f, 40f, 47f, 54f, 60f };      // % less healing taken, for 8s per hit (cap 90)

        /// <summary>
        /// Only Lingering Venom needs a space; the other types print as their enum name.
        /// </summary>
        internal static string TypeName(P t) => t == P.LingeringVenom ? "Lingering Venom" : t.ToString();
        /// <summary>
        /// The two venoms stand alone and the debuff types add " Poison", so Crippling tier 3
        /// becomes "Crippling Poison " plus ZallarexItems.Roman(3).
        /// </summary>
        internal static string VialName(P t, int tier) => (t == P.Venom || t == P.LingeringVenom ? TypeName(t) : TypeName(t) + " Poison") + " " + ZallarexItems.Roman(tier);
        /// <summary>
        /// Tier is appended without a separator, e.g. "ZallaRex_Poison_Venom3".
        /// </summary>
        internal static string VialPrefab(P t, int tier) => "ZallaRex_Poison_" + t + tier;
        internal static string InfusedPrefab(string ammo, P t, int tier) => "ZallaRex_PInfused_" + ammo + "_" + t + tier;
        /// <summary>
        /// No tier here: one status effect per type serves all seven tiers, and the tier travels on
        /// the hit instead.
        /// </summary>
        internal static string SEName(P t) => "ZallaRex_Poison_" + t;
        /// <summary>
        /// The hash is how hits name the effect and how HealPre finds Withering on a target.
        /// </summary>
        internal static int SEHash(P t) => SEName(t).GetStableHashCode();

        /// <summary>
        /// Drives the vial icon tint, the tipped-ammo tint and the tooltip colour.
        /// </summary>
        internal static Color ColorOf(P t) => t == P.Venom ? new Color(0.30f, 0.80f, 0.20f)
            : t == P.LingeringVenom ? new Color(0.10f, 0.42f, 0.14f)
            : t == P.Crippling ? new Color(0.90f, 0.60f, 0.12f)
            : t == P.Weakening ? new Color(0.55f, 0.57f, 0.53f)
            : new Color(0.58f, 0.30f, 0.85f);                                 // Withering

        /// <summary>
        /// Turns a 1-based tier into an array index and clamps it, so tier 0 reads element 0 and
        /// tier 9 reads element 6.
        /// </summary>
        private static int Ti(int tier) => Mathf.Clamp(tier, 1, Tiers) - 1;
        /// <summary>
        /// Crippling, Weakening and Withering all share HalfDmg.
        /// </summary>
        internal static float StackDamage(P t, int tier) => t == P.LingeringVenom ? LingerDmg[Ti(tier)] : t == P.Venom ? VenomDmg[Ti(tier)] : HalfDmg[Ti(tier)];
        internal static float Duration(P t) => t == P.LingeringVenom ? 2f * BaseDuration : BaseDuration;
        /// <summary>
        /// Venom and Lingering Venom have no side effect and give 0; Weakening IV gives 16.
        /// </summary>
        internal static float EffectPct(P t, int tier) => t == P.Withering ? Wither[Ti(tier)] : t == P.Weakening ? Weaken[Ti(tier)] : t == P.Crippling ? Slow[Ti(tier)] : 0f;
        /// <summary>
        /// Venom and Lingering fall through to 8 seconds, but their EffectPct is 0.
        /// </summary>
        internal static float EffectSeconds(P t) => t == P.Weakening ? 6f : t == P.Crippling ? 4f : 8f;
        /// <summary>
        /// Crippling 70, Weakening 50, and Withering along with the two venoms 90.
        /// </summary>
        internal static float EffectCap(P t) => t == P.Weakening ? 50f : t == P.Crippling ? 70f : 90f;
        /// <summary>
        /// Each text starts with a space because it is appended straight after a sentence in the
        /// item descriptions; Venom adds nothing.
        /// </summary>
        private static string EffectText(P t, int tier) => t == P.Venom ? "" :
            t == P.LingeringVenom ? " It works slowly: more poison in all, spread over twice as long."
            : t == P.Crippling ? $" Each hit also slows them by {EffectPct(t, tier):0}% for 4 seconds."
            : t == P.Weakening ? $" Each hit also makes them deal {EffectPct(t, tier):0}% less damage for 6 seconds."
            : $" Each hit also makes them heal {EffectPct(t, tier):0}% less for 8 seconds.";

        // some ingredients go by more than one prefab name; any of the names below will do
        private static readonly Dictionary<string, string[]> Alt = new Dictionary<string, string[]>
        {
            { "Cloudberry", new[] { "Cloudberry", "Cloudberries" } }, { "Vineberry", new[] { "Vineberry", "VineberryCluster" } },
            { "Fiddleheadfern", new[] { "Fiddleheadfern", "Fiddlehead", "FiddleheadFern" } }, { "MushroomSmokePuff", new[] { "MushroomSmokePuff", "SmokePuff" } },
            { "CharredBone", new[] { "CharredBone", "BoneCharred" } }, { "MorgenSinew", new[] { "MorgenSinew" } }
        };

        // recipes, per tier, per poison type: two ingredients, 2 of each
        private static readonly string[][][] Recipes =
        {
            new[] { new[]{ "Mushroom","NeckTail" }, new[]{ "NeckTail","Resin" }, new[]{ "Mushroom","Resin" }, new[]{ "Dandelion","NeckTail" }, new[]{ "Mushroom","Dandelion" } },
            new[] { new[]{ "Thistle","GreydwarfEye" }, new[]{ "Thistle","MushroomYellow" }, new[]{ "Thistle","Blueberries" }, new[]{ "GreydwarfEye","BoneFragments" }, new[]{ "MushroomYellow","BoneFragments" } },
            new[] { new[]{ "Ooze","Bloodbag" }, new[]{ "Ooze","Guck" }, new[]{ "Guck","Entrails" }, new[]{ "Entrails","WitheredBone" }, new[]{ "Ooze","WitheredBone" } },
            new[] { new[]{ "Ooze","WolfFang" }, new[]{ "Entrails","WolfFang" }, new[]{ "FreezeGland","Obsidian" }, new[]{ "Bloodbag","Onion" }, new[]{ "Entrails","Obsidian" } },
            new[] { new[]{ "Needle","Cloudberry" }, new[]{ "Needle","Tar" }, new[]{ "Tar","Flax" }, new[]{ "Needle","Barley" }, new[]{ "Tar","Barley" } },
            new[] { new[]{ "Bilebag","MushroomJotunPuffs" }, new[]{ "Bilebag","Sap" }, new[]{ "Sap","RoyalJelly" }, new[]{ "GiantBloodSack","MushroomMagecap" }, new[]{ "Bilebag","MushroomMagecap" } },
            new[] { new[]{ "MushroomSmokePuff","Vineberry" }, new[]{ "MushroomSmokePuff","Fiddleheadfern" }, new[]{ "MorgenSinew","Fiddleheadfern" }, new[]{ "CharredBone","Vineberry" }, new[]{ "CharredBone","MushroomSmokePuff" } }
        };

        /// <summary>
        /// Vial prefab name to type and tier; filled only by Register.
        /// </summary>
        private static readonly Dictionary<string, (P type, int tier)> _vials = new Dictionary<string, (P, int)>();
        /// <summary>
        /// Tipped-ammo prefab name to base ammo, type and tier; filled only by Register.
        /// </summary>
        private static readonly Dictionary<string, (string ammo, P type, int tier)> _infused = new Dictionary<string, (string, P, int)>();
        /// <summary>
        /// Poison type to the buff id from SkillEffects.Buff, which Tick shows or removes.
        /// </summary>
        private static readonly Dictionary<P, int> _hud = new Dictionary<P, int>();
        /// <summary>
        /// Tinted tipped-ammo icons keyed by ammo name plus type.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _ammoIcons = new Dictionary<string, Sprite>();
        /// <summary>
        /// Passed into every Carry from OnHit and ProjectilePre, where it is clamped to 0..31.
        /// </summary>
        internal static int ExtraCap = 0;

        /// <summary>
        /// Names without an entry in Alt fall back to a one-element array holding the name itself.
        /// </summary>
        private static string[] Names(string n) => Alt.TryGetValue(n, out string[] names) ? names : new[] { n };

        internal static bool IsVial(string prefab, out P t, out int tier)
        {
            // The null check comes first because Dictionary.TryGetValue throws on a null key.
            if (prefab != null && _vials.TryGetValue(prefab, out var v)) { t = v.type; tier = v.tier; return true; }
            // On a miss the outs still need values; tier 0 marks "not a vial".
            t = P.Venom; tier = 0;
            return false;
        }

        /// <summary>
        /// Same null guard as IsVial, for the same reason.
        /// </summary>
        internal static bool IsInfused(string prefab) => prefab != null && _infused.ContainsKey(prefab);

        internal static bool InfusedInfo(string prefab, out string ammo, out P t, out int tier)
        {
            if (prefab != null && _infused.TryGetValue(prefab, out var v)) { ammo = v.ammo; t = v.type; tier = v.tier; return true; }
            ammo = null; t = P.Venom; tier = 0;
            return false;
        }

        /// <summary>
        /// When skills are off nothing is registered, so IsVial and InfusedInfo always return
        /// false.
        /// </summary>
        internal static void Register()
        {
            if (!ZallarexSkills.On) return;

            foreach (var t in All)
            {
                // Local copies are what the item callbacks capture; the for loop's tier is a
                // single shared variable, so n holds each value separately.
                P pt = t;
                // One status effect per type; the icon comes from a delegate rather than a loaded
                // sprite.
                GameData.AddStatusEffect<SE_ZallaRex_Poison>(SEName(pt), TypeName(pt), () => GameData.EmbeddedIcon($"icon_poison_{pt}.png"));
                _hud[pt] = SkillEffects.Buff("pcoat_" + pt.ToString().ToLowerInvariant(), TypeName(pt), "dmg_poison");

                for (int tier = 1; tier <= Tiers; tier++)
                {
                    int n = tier;
                    string prefab = VialPrefab(pt, n);
                    // Recorded before the item is defined so the name resolves back to its type
                    // and tier.
                    _vials[prefab] = (pt, n);

                    // The callback rewrites the item data into a non-food material: the consume
                    // effect and every food value are cleared, so using the vial is left to
                    // UsePre.
                    ZallarexItems.Add(prefab, new[] { "MeadTasty", "MeadHealthMinor", "MeadStaminaMinor" }, (go, s) =>
                    {
                        s.m_name = VialName(pt, n);
                        s.m_description = "A weapon poison. Right-click it with a melee weapon equipped to poison the weapon for 10 hits. " +
                            $"Each hit adds a stack of poison that deals {StackDamage(pt, n):0} damage over {Duration(pt):0} seconds (up to {BaseCap} stacks).{EffectText(pt, n)}\n" +
                            "Craft it with 10 plain arrows or bolts to poison them for good.";
                        s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                        s.m_consumeStatusEffect = null;
                        s.m_food = 0; s.m_foodStamina = 0; s.m_foodEitr = 0; s.m_foodBurnTime = 0; s.m_foodRegen = 0;
                        s.m_maxStackSize = 20;
                        s.m_weight = 0.5f;
                        s.m_value = 0;
                        s.m_teleportable = true;
                        ZallarexItems.SwapModel(go, "zallarex_vial.obj", $"zallarex_vial_{pt}.png");

                        // An embedded icon named after the prefab wins; otherwise the existing
                        // first icon is tinted with the type colour.
                        var icon = GameData.EmbeddedIcon("icon_" + prefab + ".png");
                        if (icon != null) s.m_icons = new[] { icon };
                        else if (s.m_icons != null && s.m_icons.Length != 0) s.m_icons = new[] { ZallarexItems.TintIcon(s.m_icons[0], ColorOf(pt), 1f, false, prefab) };
                    });

                    // Recipes is indexed by tier then type: Withering II reads Recipes[1][4],
                    // MushroomYellow and BoneFragments, two of each, with alternate names from
                    // Names.
                    var needs = Recipes[n - 1][(int)pt];
                    // Cauldron recipe whose station level equals the tier.
                    ZallarexItems.AddRecipe(new ZallarexItems.RecipeDef { Item = prefab, Station = "$piece_cauldron", Level = n,
                        Needs = new[] { (Names(needs[0]), 2), (Names(needs[1]), 2) } });

                    // tipped ammo, crafted by hand: one vial and 10 plain arrows or bolts
                    foreach (string ammo in Coatings.Ammo)
                    {
                        // Captured by the callback below, which runs later.
                        string a = ammo;
                        string p = InfusedPrefab(a, pt, n);
                        // Recorded so projectiles and crafting can recognise the tipped prefab.
                        _infused[p] = (a, pt, n);
                        ZallarexItems.Add(p, new[] { a }, (go, s) =>
                        {
                            // Read before overwriting so the new name keeps the base ammo's own
                            // name.
                            string baseName = s.m_name;
                            s.m_name = TypeName(pt) + "-Tipped " + baseName + " (" + ZallarexItems.Roman(n) + ")";
                            s.m_description += "\n\nTipped with " + VialName(pt, n) + ": every hit adds a stack of poison " +
                                $"({StackDamage(pt, n):0} damage over {Duration(pt):0} seconds, up to {BaseCap} stacks).{EffectText(pt, n)}";
                            // Cached per ammo and type, so all tiers of one poison share an icon.
                            if (s.m_icons != null && s.m_icons.Length != 0) s.m_icons = new[] { AmmoIcon(a, s.m_icons[0], pt) };
                        });
                        // One vial and 10 plain ammo give 10 tipped ammo, and the null station
                        // means it is made by hand.
                        ZallarexItems.AddRecipe(new ZallarexItems.RecipeDef { Item = p, Amount = 10, Station = null,
                            Needs = new[] { (new[] { prefab }, 1), (new[] { a }, 10) } });
                    }
                }
            }
        }

        private static Sprite AmmoIcon(string ammo, Sprite baseIcon, P t)
        {
            // The tier is not part of the key; a cached entry that is null is rebuilt.
            string k = ammo + t;
            if (_ammoIcons.TryGetValue(k, out Sprite s) && s != null) return s;
            return _ammoIcons[k] = ZallarexItems.TintIcon(baseIcon, ColorOf(t), 0.35f, true, "pinfused_" + k);
        }

        // ------------------------------------------------------------------ applying
        // The poison rides on the hit: the status effect's hash, tier/stacks/extra cap packed into m_itemLevel, strength and virulence into m_skillLevel.
        internal static void Carry(HitData hit, P t, int tier, int stacks, float strength, float virulencePct, int extraCap = 0)
        {
            // Names the status effect the hit will apply.
            hit.m_statusEffectHash = SEHash(t);
            // Bits 0-3 hold the tier (1..15), bits 4-5 the stacks (1..3) and bits 6-10 the extra
            // cap (0..31): tier 5, 2 stacks and extra cap 3 pack to 5 | 32 | 192 = 229.
            hit.m_itemLevel = (short)(Mathf.Clamp(tier, 1, 15) | (Mathf.Clamp(stacks, 1, 3) << 4) | (Mathf.Clamp(extraCap, 0, 31) << 6));
            // The low three digits hold strength times 100 (at most 999, so it never spills into
            // the next field) and the thousands hold virulence: strength 1.25 with virulence 40
            // gives 40125.
            hit.m_skillLevel = Mathf.Round(Mathf.Clamp(strength, 0.1f, 9.99f) * 100f) + 1000f * Mathf.Round(Mathf.Clamp(virulencePct, 0f, 300f));
        }

        internal static void Decode(int itemLevel, float skillLevel, out int tier, out int stacks, out int extraCap, out float strength, out float virulence)
        {
            // Unpacks what Carry wrote, but clamps the tier to 1..Tiers even though Carry allows
            // up to 15.
            tier = Mathf.Clamp(itemLevel & 15, 1, Tiers);
            // A stacks field of 0 still reads as one stack.
            stacks = Mathf.Max(1, (itemLevel >> 4) & 3);
            extraCap = (itemLevel >> 6) & 31;
            // From 40125, sl % 1000 = 125 gives strength 1.25, and integer division gives
            // virulence 40, so virulence is always whole.
            int sl = Mathf.RoundToInt(skillLevel);
            strength = Mathf.Max(0.1f, (sl % 1000) / 100f);
            virulence = sl / 1000;
        }

        /// <summary>
        /// Each brew step adds 5%, and Alchemy at 100 adds 25% more: 3 steps at Alchemy 100 give 1
        /// + 0.15 + 0.25 = 1.4.
        /// </summary>
        private static float StrengthNow(float brewSteps) => 1f + 0.05f * brewSteps + (ZallarexSkills.Level(CraftingSkills.Alchemy) >= 100f ? 0.25f : 0f);
        /// <summary>
        /// Nature below 25 gives no virulence; from 25 up, the level itself is the percent.
        /// </summary>
        private static float VirulenceNow() { float n = ZallarexSkills.Level(MagicSchools.Nature); return n < 25f ? 0f : n; }

        // ------------------------------------------------------------------ coating
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// The parsed form of the KPCoat string.
        /// </summary>
        internal struct PCoat { public P Type; public int Tier, Hits; public float Strength; }

        /// <summary>
        /// A null weapon, missing key or empty value returns false, which is how Tick handles
        /// having nothing equipped.
        /// </summary>
        internal static bool Read(ItemDrop.ItemData w, out PCoat c)
        {
            c = default;
            if (w?.m_customData == null || !w.m_customData.TryGetValue(KPCoat, out string v) || string.IsNullOrEmpty(v)) return false;
            var bits = v.Split(';');
            // Fewer than four fields or an unparsable type, tier or hit count rejects the coating.
            if (bits.Length < 4 || !int.TryParse(bits[0], out int t) || !int.TryParse(bits[1], out c.Tier) || !int.TryParse(bits[2], out c.Hits)) return false;
            // A failed strength parse leaves 0, and the next line treats that as 1.
            float.TryParse(bits[3], NumberStyles.Float, CultureInfo.InvariantCulture, out c.Strength);
            if (c.Strength <= 0f) c.Strength = 1f;
            c.Type = (P)Mathf.Clamp(t, 0, All.Length - 1);
            // A coating with no hits left counts as absent.
            return c.Hits > 0;
        }
        private static void Write(ItemDrop.ItemData w, PCoat c)
        {
            if (w.m_customData == null) w.m_customData = new Dictionary<string, string>();
            // A spent coating removes its key instead of storing zero hits.
            if (c.Hits <= 0) { w.m_customData.Remove(KPCoat); return; }
            // Invariant culture keeps a decimal point that Read can parse in any locale.
            w.m_customData[KPCoat] = ((int)c.Type) + ";" + c.Tier + ";" + c.Hits + ";" + c.Strength.ToString(CultureInfo.InvariantCulture);
        }
        internal static void Clear(ItemDrop.ItemData w) { if (w != null) w.m_customData?.Remove(KPCoat); }

        // right-click a vial to coat the equipped melee weapon with it
        private static bool UsePre(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Harmony prefix: returning false skips the game's UseItem, returning true lets it
            // run.
            try
            {
                // Only the local player's vials are handled; every other item passes through to
                // the game.
                if (__instance != Me || item?.m_dropPrefab == null || !IsVial(item.m_dropPrefab.name, out P type, out int tier)) return true;
                Player p = Me;
                ItemDrop.ItemData weapon = Coatings.Coatable(p);
                // Returns false even here, so the vial is not used up when there is no weapon.
                if (weapon == null) { p.Message(MessageHud.MessageType.Center, "Equip a melee weapon to poison it."); return false; }
                float alchemy = ZallarexSkills.Level(CraftingSkills.Alchemy);
                // Alchemy 60 gives 10 + 2 = 12 hits; below 25 it stays at 10.
                int hits = 10 + (alchemy >= 25f ? Mathf.FloorToInt(alchemy / 25f) : 0);   // one more hit per 25 Alchemy
                // The vial's "zallarex_pt" tag counts as brew steps for StrengthNow.
                float strength = StrengthNow(ProfessionBonuses.Tag(item, "zallarex_pt"));
                // Any oil coating is removed first, and Write then replaces any previous poison.
                Coatings.ClearOil(weapon);
                Write(weapon, new PCoat { Type = type, Tier = tier, Hits = hits, Strength = strength });
                p.GetInventory().RemoveItem(item, 1);
                p.Message(MessageHud.MessageType.TopLeft, $"{VialName(type, tier)} on {Localization.instance.Localize(weapon.m_shared.m_name)}: {hits} hits");
                try { Fx.PlayFirst(p.transform.position + Vector3.up, "sfx_coins_placed", "sfx_gui_craftitem"); } catch { }
                // On an exception the original UseItem still runs.
                return false;   // handled
            }
            catch (Exception e) { Plugin.Log.LogWarning("Poisons: " + e.Message); return true; }
        }

        /// <summary>
        /// Shared across all knife hits; it flips on each one so every second hit carries two
        /// stacks.
        /// </summary>
        private static bool _twin;
        private static void OnHit(Character target, HitData hit)
        {
            Player p = Me;
            // Ranged hits are skipped here; tipped projectiles are handled in ProjectilePre.
            if (p == null || hit is null || hit.m_ranged) return;
            ItemDrop.ItemData weapon = Coatings.Coatable(p);
            // The hit's skill must match the weapon's, so other damage from the player never
            // spends the coating.
            if (weapon == null || hit.m_skill != weapon.m_shared.m_skillType || !Read(weapon, out PCoat c)) return;

            int stacks = 1;
            // mastered knives: every second hit carries two stacks
            if (weapon.m_shared.m_skillType == Skills.SkillType.Knives && ZallarexSkills.Level(Skills.SkillType.Knives) >= 100f)
            {
                // First hit sets true for one stack, the second sets false for two.
                _twin = !_twin;
                if (!_twin) stacks = 2;
            }
            Carry(hit, c.Type, c.Tier, stacks, c.Strength, VirulenceNow(), ExtraCap);
            // Write removes the key once this reaches 0, ending the coating.
            c.Hits--;
            Write(weapon, c);
            if (c.Hits <= 0) p.Message(MessageHud.MessageType.TopLeft, $"{VialName(c.Type, c.Tier)} has worn off your {Localization.instance.Localize(weapon.m_shared.m_name)}.");
        }
        /// <summary>
        /// Harmony binds the parameters by position, __3 and __5 being Setup's fourth and sixth
        /// arguments, the hit and the ammo item.
        /// </summary>
        private static void ProjectilePre(HitData __3, ItemDrop.ItemData __5)
        {
            try
            {
                if (__3 is null || __5?.m_dropPrefab == null || !InfusedInfo(__5.m_dropPrefab.name, out string ammo, out P t, out int tier)) return;
                // Untagged ammo gives 0 here, so its strength is 1.
                float strength = ProfessionBonuses.Tag(__5, "zallarex_inf");                  // tipped by a skilled brewer: these are poisoned better
                Carry(__3, t, tier, stacks: 1, 1f + strength, VirulenceNow(), ExtraCap);   // 1 stack per arrow or bolt
            }
            catch { }
        }

        // ---- brewing the infused ammo: a better brewed vial makes stronger ammo ----
        private sealed class Tipping { public string Vial, Ammo; public readonly Dictionary<ItemDrop.ItemData, int> Vials = new Dictionary<ItemDrop.ItemData, int>(), Made = new Dictionary<ItemDrop.ItemData, int>(); }
        /// <summary>
        /// Reflection handle on InventoryGui's private m_craftRecipe, read in CraftPre.
        /// </summary>
        private static readonly FieldInfo FCraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        /// <summary>
        /// Prefix and postfix share a snapshot through __state; a null state makes CraftPost do
        /// nothing.
        /// </summary>
        private static void CraftPre(InventoryGui __instance, out Tipping __state)
        {
            __state = null;
            try
            {
                Player p = Me;
                // Only recipes for tipped ammo are tracked.
                if (!(FCraftRecipe?.GetValue(__instance) is Recipe rec) || p == null || rec.m_item == null || !InfusedInfo(rec.m_item.gameObject.name, out string ammoPrefab, out P t, out int tier)) return;
                __state = new Tipping
                {
                    Vial = ZallarexItems.Prefab(VialPrefab(t, tier))?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name,
                    Ammo = rec.m_item.m_itemData.m_shared.m_name
                };
                // Items are matched by shared name, so every stack of the vial and of the tipped
                // ammo is snapshotted.
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                {
                    if (it.m_shared.m_name == __state.Vial) __state.Vials[it] = it.m_stack;      // vials on hand, measured before the recipe consumes one
                    else if (it.m_shared.m_name == __state.Ammo) __state.Made[it] = it.m_stack;  // tipped stacks already on hand
                }
            }
            catch { __state = null; }
        }
        private static void CraftPost(Tipping __state)
        {
            if (__state == null || Me == null) return;
            try
            {
                // Brew stays 0 unless one of the snapshotted vial stacks is gone or smaller after
                // crafting.
                float brew = 0f; var now = new HashSet<ItemDrop.ItemData>(Me.GetInventory().GetAllItems());
                foreach (var kv in __state.Vials) if (!now.Contains(kv.Key) || kv.Key.m_stack < kv.Value) brew = Mathf.Max(brew, ProfessionBonuses.Tag(kv.Key, "zallarex_pt")); // the best vial that went in
                // Brew 2 without Alchemy 100 gives 0.1; with Alchemy 100 it is at least 0.25 even
                // at brew 0.
                float gain = StrengthNow(brew) - 1f;
                if (gain <= 0f) return;
                foreach (ItemDrop.ItemData it in now)
                {
                    if (it.m_shared.m_name != __state.Ammo) continue;                            // the crafted ammo only
                    // Stacks missing from the snapshot are new and always qualify.
                    if (__state.Made.TryGetValue(it, out int had) && it.m_stack <= had) continue; // stacks that didn't grow weren't made now
                    // The tag is only ever raised, never lowered.
                    if (ProfessionBonuses.Tag(it, "zallarex_inf") < gain) ProfessionBonuses.SetTag(it, "zallarex_inf", gain);
                }
            }
            catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Tipping: " + e.Message); }
        }

        // tooltip lines: the strength of tipped ammo, or the poison a weapon is coated with
        private static void TooltipPost(ItemDrop.ItemData __0, ref string __result)
        {
            try
            {
                // Tipped ammo shows its strength bonus; a coated weapon shows its poison instead.
                if (__0?.m_dropPrefab != null && InfusedInfo(__0.m_dropPrefab.name, out string ammo, out P t, out int tier))
                {
                    // With a tag of 0.2, Venom III shows +20% and 25 × 1.2 = 30 per stack.
                    float pre = ProfessionBonuses.Tag(__0, "zallarex_inf");
                    if (pre > 0f)
                        __result += $"\n<color=#9fc7ff>Poison strength +{pre * 100f:0}%: {StackDamage(t, tier) * (1f + pre):0} per stack</color>";
                }
                else if (Read(__0, out PCoat c))
                    __result += $"\n<color=#{ColorUtility.ToHtmlStringRGB(Color.Lerp(ColorOf(c.Type), Color.white, 0.3f))}>{VialName(c.Type, c.Tier)}: {StackDamage(c.Type, c.Tier) * c.Strength:0} poison per stack, {c.Hits} hits left</color>";
            }
            catch { }
        }

        // the other half of the Withering debuff: a target it's on heals that much less
        private static void HealPre(Character __instance, ref float __0)
        {
            try
            {
                // Players, and heals of zero or less, are left unchanged.
                if (__instance == null || __instance.IsPlayer() || __0 <= 0f) return;
                SE_ZallaRex_Poison withered = __instance.GetSEMan()?.GetStatusEffect(SEHash(P.Withering)) as SE_ZallaRex_Poison;
                // An EffectNow of 40 scales the heal by 0.6.
                if (withered != null) __0 *= 1f - withered.EffectNow / 100f;
            }
            catch { }
        }

        // ---------------------------------------------------------------- HUD
        private static float _next;
        internal static void Tick()
        {
            // Throttled to four updates a second.
            if (!ZallarexSkills.On || Me == null || Time.time < _next) return;
            _next = Time.time + 0.25f;
            // Read returns false for a null weapon, so nothing equipped counts as uncoated.
            bool coated = Read(Coatings.Coatable(Me), out PCoat c);
            foreach (var kv in _hud)
            {
                // Only the buff of the coated type is shown; the others are removed if they are
                // present.
                if (coated && kv.Key == c.Type)
                {
                    var e = SkillEffects.Apply(kv.Value, 1f, 0, 999, $"{VialName(c.Type, c.Tier)}: {StackDamage(c.Type, c.Tier) * c.Strength:0} poison per stack, {c.Hits} hits left", 0f);
                    // The buff's stack count shows the hits left.
                    if (e != null) e.Stacks = c.Hits;
                }
                else if (SkillEffects.Mine(kv.Value)) SkillEffects.Remove(Me, kv.Value);
            }
        }

        // ---------------------------------------------------------------- patching
        internal static void Patch(Harmony h)
        {
            // With skills off no hooks are installed.
            if (!ZallarexSkills.On) return;
            // First priority makes the vial handling run before other UseItem prefixes.
            Hook(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) }, nameof(UsePre), null, Priority.First);
            Hook(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }, postfix: nameof(TooltipPost));
            // No argument list is given, so AccessTools picks DoCrafting by name alone.
            Hook(typeof(InventoryGui), "DoCrafting", null, nameof(CraftPre), nameof(CraftPost));
            Hook(typeof(Projectile), "Setup", null, nameof(ProjectilePre));
            Hook(typeof(Character), "Heal", new[] { typeof(float), typeof(bool) }, nameof(HealPre));
            // Melee coating runs through SkillEffects' before-hit list rather than through a patch
            // of its own.
            SkillEffects.BeforeHit.Add(OnHit);

            // Each hook is installed on its own, so a missing or failing method only loses that
            // one hook.
            void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null, int priority = Priority.Normal)
            {
                try
                {
                    MethodInfo m = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                    // A method that cannot be found is logged and skipped.
                    if (m == null) { Plugin.Log.LogWarning($"Poisons: {t.Name}.{method} not found (game update?)"); return; }
                    h.Patch(m,
                        prefix != null ? new HarmonyMethod(typeof(Poisons), prefix) { priority = priority } : null,
                        postfix != null ? new HarmonyMethod(typeof(Poisons), postfix) : null);
                }
                catch (Exception e) { Plugin.Log.LogWarning($"Poisons ({t.Name}.{method}): {e.Message}"); }
            }
        }
    }
}
