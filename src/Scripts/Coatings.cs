/*
 * Registers a weapon oil for each element and tier 1–6, brewed at the cauldron. It also registers
 * an infused copy of every listed arrow and bolt for each oil, then hooks game methods through
 * Harmony so these items work. Using an oil with a melee weapon equipped writes a coating string
 * into the weapon's custom data. Each later melee hit adds the element's damage and counts the
 * remaining hits down, while Tick shows the coating as a HUD buff. Infused ammunition has its
 * element damage built into the item. A crafting prefix and postfix copy the oil's brewing bonus
 * onto the crafted ammunition as a tag, which projectile setup adds on top. Register fills the
 * lookup tables that IsOil and InfusedInfo read, Patch installs the hooks, and both return at once
 * when ZallarexSkills.On is false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// Weapon oils and ammunition infusion. Alchemy makes oils last longer and strike harder.
    /// </summary>
    internal static class Coatings
    {
        // The plain arrows and bolts that can be infused.
        internal static readonly string[] Ammo =
        {
            "ArrowWood", "ArrowFlint", "ArrowBronze", "ArrowIron", "ArrowObsidian",
            "ArrowNeedle", "ArrowCarapace", "ArrowCharred", "ArrowBloodGold",
            "BoltBone", "BoltIron", "BoltBlackmetal", "BoltCarapace", "BoltCharred"
        };

        /// <summary>
        /// Applied in Damage to lightning only, so lightning tier 4 deals 27 × 1.25 = 33.75.
        /// </summary>
        const float LightningMult = 1.25f;
        /// <summary>
        /// Base damage indexed by tier minus one, so tier 3 gives 20.
        /// </summary>
        internal static readonly int[] TierDamage = { 8, 13, 20, 27, 36, 48 };
        /// <summary>
        /// Per tier, the binder prefabs a recipe accepts as alternatives; tier 6 takes any of three
        /// names, and every recipe needs 3 of the binder.
        /// </summary>
        static readonly string[][] Binders =
        {
            new[] { "Resin" }, new[] { "Guck" }, new[] { "Crystal" }, new[] { "Tar" },
            new[] { "Sap" }, new[] { "CharcoalResin", "CharredResin", "Charredresin" }
        };
        /// <summary>
        /// Gems needed per tier; tiers 4–6 repeat the counts of tiers 1–3 but pass true as the
        /// second argument to Gems.Prefab.
        /// </summary>
        static readonly int[] GemCount = { 1, 2, 4, 1, 2, 4 };

        /// <summary>
        /// Key of the coating in a weapon's custom data; Write stores the element as its integer
        /// value and the strength in invariant culture, and Read parses the same four fields.
        /// </summary>
        internal const string KCoat = "zallarex_coat";       // element;tier;hits;strength
        /// <summary>
        /// Tag on ammunition stacks holding the extra damage fraction from a brewed oil; CraftPost
        /// sets it, and ProjectilePre and TooltipPost read it.
        /// </summary>
        internal const string KInfused = "zallarex_inf";

        /// <summary>
        /// Oil prefab name to element and tier, filled only by Register; before that, IsOil finds
        /// nothing.
        /// </summary>
        static readonly Dictionary<string, (Gems.Element, int)> _oils = new Dictionary<string, (Gems.Element, int)>();
        /// <summary>
        /// Infused prefab name to its plain ammunition, element and tier, filled by Register.
        /// </summary>
        static readonly Dictionary<string, (string, Gems.Element, int)> _infused = new Dictionary<string, (string, Gems.Element, int)>();
        /// <summary>
        /// One HUD buff handle per element, created in Register and refreshed or removed by Tick.
        /// </summary>
        static readonly Dictionary<Gems.Element, int> _hud = new Dictionary<Gems.Element, int>();

        /// <summary>
        /// Uses the enum name, so fire tier 3 gives "ZallaRex_FireOil3".
        /// </summary>
        internal static string OilPrefab(Gems.Element e, int tier) => $"ZallaRex_{e}Oil{tier}";
        internal static string OilName(Gems.Element e, int tier)
            => $"{e} Oil {ZallarexItems.Roman(tier)}";
        /// <summary>
        /// For example, iron arrows with frost tier 2 give "ZallaRex_Infused_ArrowIron_Frost2".
        /// </summary>
        internal static string InfusedPrefab(string ammo, Gems.Element e, int tier) => $"ZallaRex_Infused_{ammo}_{e}{tier}";

        /// <summary>
        /// On a miss the outputs are fire and tier 0, so callers must check the return value before
        /// using them.
        /// </summary>
        internal static bool IsOil(string prefab, out Gems.Element e, out int tier)
        {
            if (prefab != null && _oils.TryGetValue(prefab, out var t)) { e = t.Item1; tier = t.Item2; return true; }
            e = Gems.Element.Fire; tier = 0; return false;
        }
        internal static bool IsInfused(string prefab) => prefab != null && _infused.ContainsKey(prefab);
        /// <summary>
        /// Same pattern as IsOil: the outputs are meaningful only when it returns true.
        /// </summary>
        internal static bool InfusedInfo(string prefab, out string ammo, out Gems.Element e, out int tier)
        {
            if (prefab != null && _infused.TryGetValue(prefab, out var t)) { ammo = t.Item1; e = t.Item2; tier = t.Item3; return true; }
            ammo = null; e = Gems.Element.Fire; tier = 0; return false;
        }

        /// <summary>
        /// The tier is clamped to 1..6 before indexing, so tier 0 reads as tier 1 (8 damage)
        /// instead of throwing.
        /// </summary>
        internal static float Damage(Gems.Element e, int tier)
            => TierDamage[Mathf.Clamp(tier, 1, 6) - 1] * (e == Gems.Element.Lightning ? LightningMult : 1f);

        /// <summary>
        /// Any element other than the four named falls through to "holy".
        /// </summary>
        static string What(Gems.Element e) => e == Gems.Element.Fire ? "fire" : e == Gems.Element.Frost ? "frost"
            : e == Gems.Element.Lightning ? "lightning" : e == Gems.Element.Spirit ? "spirit" : "holy";
        static string Effect(Gems.Element e) => e == Gems.Element.Fire ? "It sets them burning, like a fire weapon."
            : e == Gems.Element.Frost ? "It chills and slows them, like a frost weapon."
            : e == Gems.Element.Lightning ? "Lightning has no lingering effect, so it strikes harder."
            : e == Gems.Element.Spirit ? "Most undead are weak to spirit damage."
            : "Undead are weak to holy damage.";

        /// <summary>Adds damage of an element: the element's own lane, or the plain lane for holy.</summary>
        internal static void Add(HitData.DamageTypes d, Gems.Element e, float amount, out HitData.DamageTypes result, Character target = null)
        {
            // The sum is returned only through result, so callers pass the same field both as d
            // and as the out argument.
            switch (e)
            {
                case Gems.Element.Fire: d.m_fire += amount; break;
                case Gems.Element.Frost: d.m_frost += amount; break;
                case Gems.Element.Lightning: d.m_lightning += amount; break;
                case Gems.Element.Spirit: d.m_spirit += amount; break;
                // Holy goes into the plain damage lane and is scaled by Holy.Scaled only when a
                // target is given; infused ammunition is built without one, so its stored holy
                // damage is flat.
                default: d.m_damage += target != null ? Holy.Scaled(target, amount) : amount; break;
            }
            result = d;
        }

        internal static void Register()
        {
            if (!ZallarexSkills.On) return;
            foreach (Gems.Element e in Gems.All)
            {
                // Keys are lowercased, giving for example "coat_fire" and "dmg_fire".
                _hud[e] = SkillEffects.Buff($"coat_{e.ToString().ToLowerInvariant()}", OilNameShort(e), "dmg_" + e.ToString().ToLowerInvariant());
                for (int t = 1; t <= 6; t++)
                {
                    // The callbacks below run later, so they capture per-iteration copies; the for
                    // variable t is a single variable that would read 7 by then.
                    Gems.Element el = e; int tier = t;
                    // The oil bottle, the way the cauldron makes it.
                    string prefab = OilPrefab(el, tier);
                    _oils[prefab] = (el, tier);
                    ZallarexItems.Add(prefab, new[] { "MeadTasty", "MeadHealthMinor", "MeadStaminaMinor" }, (go, s) =>
                    {
                        float d = Damage(el, tier);
                        s.m_name = OilName(el, tier);
                        s.m_description = $"A weapon oil. Right-click it with a melee weapon equipped to coat the weapon: your next 10 hits deal +{d:0} {What(el)} damage. {Effect(el)}\n" +
                                          "Craft it with 10 plain arrows or bolts to infuse them for good.";
                        s.m_itemType = ItemDrop.ItemData.ItemType.Material;
                        // Clearing the consume effect and the food values and making it a Material
                        // keeps the bottle from acting as food or a potion; UsePre handles
                        // applying it.
                        s.m_consumeStatusEffect = null;
                        s.m_food = 0f; s.m_foodStamina = 0f; s.m_foodEitr = 0f; s.m_foodBurnTime = 0f; s.m_foodRegen = 0f;
                        s.m_maxStackSize = 20;
                        s.m_weight = 0.5f; s.m_value = 0; s.m_teleportable = true;
                        // Lower tiers blend more toward white: tier 1 blends by 0.2 and tier 6
                        // keeps the pure element color.
                        Color c = Color.Lerp(Gems.ColorOf(el), Color.white, (6 - tier) * 0.04f);
                        ZallarexItems.SwapModel(go, "zallarex_flask.obj", $"zallarex_flask_{el}.png");
                        // An embedded icon is preferred; otherwise OilIcon tints the base icon,
                        // but it caches one icon per element, so every tier without an embedded
                        // icon shares the first tint made.
                        Sprite sprite = GameData.EmbeddedIcon("icon_" + prefab + ".png");
                        if (sprite != null) s.m_icons = new[] { sprite };
                        else if (s.m_icons != null && s.m_icons.Length > 0) s.m_icons = new[] { OilIcon(s.m_icons[0], el, c) };
                    });
                    // Tiers 4 and up pass true as the second argument of Gems.Prefab.
                    bool lightning = tier >= 4;
                    // For example, tier 5 needs 3 Sap and 2 gems at a level 5 cauldron.
                    ZallarexItems.AddRecipe(new ZallarexItems.RecipeDef
                    {
                        Item = prefab,
                        Needs = new[] { (Binders[tier - 1], 3), (new[] { Gems.Prefab(el, lightning) }, GemCount[tier - 1]) },
                        Station = "$piece_cauldron",
                        Level = tier
                    });

                    // Infused ammunition: one oil and ten arrows or bolts make ten.
                    foreach (string a in Ammo)
                    {
                        // Copied so each callback keeps its own ammunition name.
                        string ammo = a;
                        string ip = InfusedPrefab(ammo, el, tier);
                        _infused[ip] = (ammo, el, tier);
                        // Built from the plain ammunition, whose name, description, damage and
                        // icon the callback extends.
                        ZallarexItems.Add(ip, new[] { ammo }, (go, s) =>
                        {
                            float d = Damage(el, tier);
                            // The original name is kept first so the new name wraps it, for
                            // example "Fire-Infused <name> (II)".
                            string baseName = s.m_name;
                            s.m_name = $"{el}-Infused {baseName} ({ZallarexItems.Roman(tier)})";
                            s.m_description += $"\n\nInfused with {OilName(el, tier)}: +{d:0} {What(el)} damage.";
                            // Builds the flat element damage into the ammunition itself; the
                            // brewing bonus is added per shot by ProjectilePre.
                            Add(s.m_damages, el, d, out s.m_damages);
                            if (s.m_icons != null && s.m_icons.Length > 0) s.m_icons = new[] { AmmoIcon(ammo, s.m_icons[0], el) };
                        });
                        // One oil plus 10 ammunition make 10; with no station it is a hand recipe,
                        // and RecipesPost hides it while the player is at a station.
                        ZallarexItems.AddRecipe(new ZallarexItems.RecipeDef
                        {
                            Item = ip, Amount = 10, Station = null,
                            Needs = new[] { (new[] { prefab }, 1), (new[] { ammo }, 10) }
                        });
                    }
                }
            }
        }

        static string OilNameShort(Gems.Element e) => $"{e} Oil";

        static Sprite OilIcon(Sprite baseIcon, Gems.Element e, Color c)
        {
            // The Unity null check also treats a destroyed sprite as missing, so it is rebuilt.
            if (_oilIcons.TryGetValue(e, out var s) && s != null) return s;
            return _oilIcons[e] = ZallarexItems.TintIcon(baseIcon, c, 1f, false, "oil_" + e);
        }

        static Sprite AmmoIcon(string ammo, Sprite baseIcon, Gems.Element e)
        {
            // For example "ArrowIronFire"; all tiers of one ammunition and element share an icon.
            string key = ammo + e;
            if (_ammoIcons.TryGetValue(key, out var s) && s != null) return s;
            return _ammoIcons[key] = ZallarexItems.TintIcon(baseIcon, Gems.ColorOf(e), 0.35f, true, "infused_" + key);
        }
        static readonly Dictionary<Gems.Element, Sprite> _oilIcons = new Dictionary<Gems.Element, Sprite>();
        static readonly Dictionary<string, Sprite> _ammoIcons = new Dictionary<string, Sprite>();

        static Player Me => Player.m_localPlayer;

        static bool IsMelee(ItemDrop.ItemData w)
        {
            // An item without a drop prefab never counts as a melee weapon.
            if (w?.m_shared == null || w.m_dropPrefab == null) return false;
            var sk = w.m_shared.m_skillType;
            // Skill types from WeaponSkills count as melee alongside the listed vanilla skills.
            return Melee.Contains(sk) || sk == WeaponSkills.Greatswords || sk == WeaponSkills.Battleaxes || sk == WeaponSkills.Sledges;
        }
        static readonly HashSet<Skills.SkillType> Melee = new HashSet<Skills.SkillType>
        {
            Skills.SkillType.Swords, Skills.SkillType.Knives, Skills.SkillType.Clubs, Skills.SkillType.Polearms,
            Skills.SkillType.Spears, Skills.SkillType.Axes, Skills.SkillType.Unarmed
        };

        internal static ItemDrop.ItemData Coatable(Player p) => p == null ? null : CoatableWeapon(p);
        internal static void ClearOil(ItemDrop.ItemData w) { w?.m_customData?.Remove(KCoat); }

        static ItemDrop.ItemData CoatableWeapon(Player p)
        {
            var w = p.GetCurrentWeapon();
            // The equipped weapon must also be in the player's inventory, or nothing is coatable.
            return w != null && IsMelee(w) && p.GetInventory().ContainsItem(w) ? w : null;
        }

        // element;tier;hits;strength
        internal struct Coat { public Gems.Element Element; public int Tier; public int Hits; public float Strength; }

        /// <summary>
        /// For example, "2;3;7;1.15" reads as element 2, tier 3, 7 hits and strength 1.15; it
        /// returns false once the hits reach zero.
        /// </summary>
        internal static bool Read(ItemDrop.ItemData w, out Coat c)
        {
            c = default;
            if (w?.m_customData == null || !w.m_customData.TryGetValue(KCoat, out string raw) || string.IsNullOrEmpty(raw)) return false;
            var f = raw.Split(';');
            // With fewer than four fields or an unparsable integer it returns false, and c may
            // hold partly filled values.
            if (f.Length < 4 || !int.TryParse(f[0], out int e) || !int.TryParse(f[1], out c.Tier) || !int.TryParse(f[2], out c.Hits)) return false;
            float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out c.Strength);
            // A missing, unparsable or non-positive strength falls back to 1.
            if (c.Strength <= 0f) c.Strength = 1f;
            // Out-of-range element numbers are clamped to 0..4 instead of failing.
            c.Element = (Gems.Element)Mathf.Clamp(e, 0, 4);
            return c.Hits > 0;
        }
        static void Write(ItemDrop.ItemData w, Coat c)
        {
            if (w.m_customData == null) w.m_customData = new Dictionary<string, string>();
            // A spent coating removes the key, so Read then returns false.
            if (c.Hits <= 0) { w.m_customData.Remove(KCoat); return; }
            // Invariant culture keeps the decimal point matching what Read parses.
            w.m_customData[KCoat] = $"{(int)c.Element};{c.Tier};{c.Hits};{c.Strength.ToString(CultureInfo.InvariantCulture)}";
        }
        /// <summary>
        /// Prefix on Humanoid.UseItem, where __1 is the used item. Returning true lets the game use
        /// the item normally, and returning false skips that. Other characters and items that are
        /// not oils pass through.
        /// </summary>
        static bool UsePre(Humanoid __instance, ItemDrop.ItemData __1)
        {
            try
            {
                if (__instance != Me || __1?.m_dropPrefab == null || !IsOil(__1.m_dropPrefab.name, out Gems.Element e, out int tier)) return true;
                Player p = Me;
                ItemDrop.ItemData w = CoatableWeapon(p);
                if (w == null)
                {
                    p.Message(MessageHud.MessageType.Center, "Equip a melee weapon to coat it.");
                    // Returning false without removing anything keeps the oil when no weapon can
                    // take it.
                    return false;
                }
                // Alchemist: 10 strikes at the bottom, one more per 25 Alchemist, and the oil's
                // brewing steps add to its strength.
                float alchemy = ZallarexSkills.Level(CraftingSkills.Alchemy);
                // For example, Alchemy 60 gives 10 + 2 = 12 hits, and below 25 it stays at 10.
                int hits = 10 + (alchemy >= 25f ? Mathf.FloorToInt(alchemy / 25f) : 0);
                // For example, 3 brewing steps at Alchemy 100 give 1 + 0.15 + 0.25 = 1.4.
                float strength = 1f + Bonus(ProfessionBonuses.Tag(__1, ProfessionBonuses.KBrewed));
                Poisons.Clear(w);   // an oil replaces any poison on the blade
                Write(w, new Coat { Element = e, Tier = tier, Hits = hits, Strength = strength });
                // Removes one bottle only after the coating has been written.
                p.GetInventory().RemoveItem(__1, 1);
                p.Message(MessageHud.MessageType.TopLeft, $"{OilName(e, tier)} on {Localization.instance.Localize(w.m_shared.m_name)}: {hits} hits");
                // A failing sound effect is ignored so it cannot undo the coating.
                try { Fx.PlayFirst(p.transform.position + Vector3.up, "sfx_coins_placed", "sfx_gui_craftitem"); } catch { }
                return false;   // the bottle isn't slathered on you
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Coatings: " + ex.Message); return true; }
        }

        // An improved product: 0.05 per brewing step the Alchemist gave it, plus the +25% bonus
        // at 100 Alchemist.
        static float Bonus(float brewSteps) => 0.05f * brewSteps + (ZallarexSkills.Level(CraftingSkills.Alchemy) >= 100f ? 0.25f : 0f);

        /// <summary>Notes the oil and ammunition stacks before a batch of infused ammunition is
        /// crafted, so the result can be found afterwards.</summary>
        static void CraftPre(InventoryGui __instance, out Infusing __state)
        {
            // A null state makes CraftPost do nothing.
            __state = null;
            try
            {
                Player p = Me;
                // Reads the GUI's private selected recipe through the cached field.
                Recipe r = FCraftRecipe?.GetValue(__instance) as Recipe;
                // Only recipes whose product is infused ammunition from this class are tracked.
                if (p == null || r?.m_item == null || !InfusedInfo(r.m_item.gameObject.name, out var ammo, out var e, out int tier)) return;
                // The oil and the ammunition are found by their display names.
                __state = new Infusing { Oil = OilPrefab(e, tier), Ammo = r.m_item.m_itemData.m_shared.m_name };
                string oilName = ZallarexItems.Prefab(__state.Oil)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
                foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems())
                {
                    // Stack sizes are recorded per item object so CraftPost can tell which stacks
                    // shrank or grew.
                    if (it.m_shared.m_name == oilName) __state.Oils[it] = it.m_stack;
                    else if (it.m_shared.m_name == __state.Ammo) __state.Made[it] = it.m_stack;
                }
            }
            catch { __state = null; }
        }
        static void CraftPost(Infusing __state)
        {
            if (__state == null || Me == null) return;
            try
            {
                // The oil stack that was short is the one that was used to make this batch.
                float steps = 0f;
                // A set of the current items, so oils that were used up entirely can be detected
                // as absent.
                var inv = new HashSet<ItemDrop.ItemData>(Me.GetInventory().GetAllItems());
                // Any oil stack that vanished or shrank counts as used, and the highest brewing
                // tag among them wins.
                foreach (var kv in __state.Oils)
                    if (!inv.Contains(kv.Key) || kv.Key.m_stack < kv.Value)
                        steps = Mathf.Max(steps, ProfessionBonuses.Tag(kv.Key, ProfessionBonuses.KBrewed));
                float bonus = Bonus(steps);
                // Without brewing steps and below Alchemy 100 the bonus is 0, and no tag is set.
                if (bonus <= 0f) return;
                foreach (ItemDrop.ItemData it in inv)
                {
                    // A stack that is new or grew, for example from 20 to 30, gets the tag, but
                    // only when this raises its value.
                    if (it.m_shared.m_name != __state.Ammo) continue;
                    // The bigger stack, and the strongest oil used, if the stacks ever merge.
                    if ((!__state.Made.TryGetValue(it, out int before) || it.m_stack > before)
                        && ProfessionBonuses.Tag(it, KInfused) < bonus)
                        ProfessionBonuses.SetTag(it, KInfused, bonus);
                }
            }
            catch (Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Infusing: " + ex.Message); }
        }

        /// <summary>Infused ammunition is crafted by hand, not at a crafting station.</summary>
        static void RecipesPost(Player __instance, ref List<Recipe> __0)
        {
            try
            {
                // Infused recipes are removed only when the player stands at a crafting station,
                // so they show up only in hand crafting.
                if (__0 == null || __instance != Me || Me.GetCurrentCraftingStation() == null) return;
                // Poison-infused ammunition from Poisons is hidden the same way.
                __0.RemoveAll(r => r?.m_item != null && (IsInfused(r.m_item.gameObject.name) || Poisons.IsInfused(r.m_item.gameObject.name)));
            }
            catch { }
        }

        // ------------------------------------------------------------ infused arrows

        /// <summary>Adds the infusion strength bonus to the shot's damage when it is set up.</summary>
        static void ProjectilePre(HitData __3, ItemDrop.ItemData __5)
        {
            try
            {
                // __3 is the shot's hit data and __5 the ammunition item.
                if (__3 == null || __5?.m_dropPrefab == null || !InfusedInfo(__5.m_dropPrefab.name, out _, out Gems.Element e, out int tier)) return;
                float extra = ProfessionBonuses.Tag(__5, KInfused);
                // Only the bonus fraction is added here, because the base damage is already in the
                // item: fire tier 2 with a 0.4 tag adds 13 × 0.4 = 5.2.
                if (extra > 0f) Add(__3.m_damage, e, Damage(e, tier) * extra, out __3.m_damage);
            }
            catch { }
        }

        /// <summary>Marks holy-infused arrows at the end of Setup.</summary>
        static void ProjectilePost(Projectile __instance, ItemDrop.ItemData __5)
        {
            try
            {
                if (__instance == null || __5?.m_dropPrefab == null || !InfusedInfo(__5.m_dropPrefab.name, out _, out Gems.Element e, out _)) return;
                // Only holy ammunition is marked, for Holy to handle when it lands.
                if (e == Gems.Element.Holy) Holy.MarkArrow(__instance);
            }
            catch { }
        }

        static void ArrowHitPre(Projectile __instance)
        {
            // Pairs with ArrowHitDone around Projectile.OnHit.
            try { Holy.ArrowHitting(__instance); } catch { }
        }
        /// <summary>
        /// As a finalizer it runs even when OnHit throws, so ArrowDone always follows ArrowHitting;
        /// returning the exception unchanged lets it propagate.
        /// </summary>
        static Exception ArrowHitDone(Exception __exception) { Holy.ArrowDone(); return __exception; }

        /// <summary>Lets a holy arrow adjust the hit before the character takes it.</summary>
        static void HolyArrowDamagePre(Character __instance, HitData __0)
        {
            // Runs as a prefix on Character.Damage, before the hit is applied.
            try { Holy.OnArrowHit(__instance, __0); } catch { }
        }

        // ------------------------------------------------------------ oiling weapons

        static bool _twin;   // knives at 100: every second strike deals double oil damage

        /// <summary>
        /// Called through SkillEffects.BeforeHit. Ranged hits and hits whose skill differs from the
        /// equipped weapon's skill are ignored.
        /// </summary>
        static void OnHit(Character target, HitData hit)
        {
            Player p = Me;
            if (p == null || hit == null || hit.m_ranged) return;
            ItemDrop.ItemData w = CoatableWeapon(p);
            if (w == null || hit.m_skill != w.m_shared.m_skillType || !Read(w, out Coat c)) return;
            // For example, frost tier 3 at strength 1.2 deals 20 × 1.2 = 24.
            float dmg = Damage(c.Element, c.Tier) * c.Strength;
            if (w.m_shared.m_skillType == Skills.SkillType.Knives && ZallarexSkills.Level(Skills.SkillType.Knives) >= 100f)
            {
                // The toggle is one static flag shared by all knife hits, so every second such
                // hit, on any target, doubles the oil damage.
                _twin = !_twin;
                if (!_twin) dmg *= 2f;
            }
            // The target is passed so holy damage is scaled against it.
            Add(hit.m_damage, c.Element, dmg, out hit.m_damage, target);
            c.Hits--;
            // When the hits reach zero, Write removes the coating entry.
            Write(w, c);
            if (c.Hits <= 0)
                p.Message(MessageHud.MessageType.TopLeft, OilName(c.Element, c.Tier) + " has worn off your " + Localization.instance.Localize(w.m_shared.m_name) + ".");
        }

        /// <summary>
        /// Next time Tick may do its work.
        /// </summary>
        static float _next;
        internal static void Tick()
        {
            // Throttled to once every 0.25 seconds.
            if (!ZallarexSkills.On || Me == null || Time.time < _next) return;
            _next = Time.time + 0.25f;
            // Read copes with a null weapon, so no coatable weapon means no coating.
            bool coated = Read(CoatableWeapon(Me), out Coat c);
            foreach (var kv in _hud)
            {
                if (coated && kv.Key == c.Element)
                {
                    // Refreshes the buff of the coated element, and Stacks mirrors the remaining
                    // hits.
                    var se = SkillEffects.Apply(kv.Value, 1f, 0, 999, $"{OilName(c.Element, c.Tier)}: +{Damage(c.Element, c.Tier) * c.Strength:0} {What(c.Element)} damage, {c.Hits} hits left");
                    if (se != null) se.Stacks = c.Hits;
                }
                else if (SkillEffects.Mine(kv.Value)) { SkillEffects.Remove(Me, kv.Value); }
            }
        }

        /// <summary>
        /// Postfix on ItemData.GetTooltip, where __0 is the item and __result the tooltip text.
        /// </summary>
        static void TooltipPost(ItemDrop.ItemData __0, ref string __result)
        {
            try
            {
                if (__0?.m_dropPrefab != null && InfusedInfo(__0.m_dropPrefab.name, out _, out Gems.Element e, out int tier))
                {
                    float extra = ProfessionBonuses.Tag(__0, KInfused);
                    // Shows the total: a 0.25 tag on fire tier 4 shows 27 × 1.25 = "+34".
                    if (extra > 0f) __result += $"\n<color=#9fc7ff>Infusion strength +{extra * 100f:0}%: +{Damage(e, tier) * (1f + extra):0} {What(e)} damage in all</color>";
                    // Infused ammunition returns here and never shows a coating line.
                    return;
                }
                if (!Read(__0, out Coat c)) return;
                Color col = Gems.ColorOf(c.Element);
                __result += $"\n<color=#{ColorUtility.ToHtmlStringRGB(col)}>{OilName(c.Element, c.Tier)}: +{Damage(c.Element, c.Tier) * c.Strength:0} {What(c.Element)} damage, {c.Hits} hits left</color>";
            }
            catch { }
        }

        /// <summary>
        /// Each hook is looked up and applied only if found, but any exception stops the remaining
        /// hooks.
        /// </summary>
        internal static void Patch(Harmony h)
        {
            if (!ZallarexSkills.On) return;
            try
            {
                var useItem = AccessTools.Method(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) });
                // Priority.First lets the oil be consumed before other prefixes see the use.
                if (useItem != null) h.Patch(useItem, prefix: new HarmonyMethod(typeof(Coatings), nameof(UsePre)) { priority = Priority.First });
                else Plugin.Log.LogWarning("Coatings: Humanoid.UseItem not found (game update?)");

                // Shows the coating and the infusion strength in the item tooltip.
                var tip = AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) });
                if (tip != null) h.Patch(tip, postfix: new HarmonyMethod(typeof(Coatings), nameof(TooltipPost)));

                // Carries the oil's brewing bonus over to the ammunition it infuses.
                var doCraft = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
                // The prefix's state object is passed to the postfix of the same craft.
                if (doCraft != null) h.Patch(doCraft, prefix: new HarmonyMethod(typeof(Coatings), nameof(CraftPre)), postfix: new HarmonyMethod(typeof(Coatings), nameof(CraftPost)));

                var recipes = AccessTools.Method(typeof(Player), "GetAvailableRecipes");
                if (recipes != null) h.Patch(recipes, postfix: new HarmonyMethod(typeof(Coatings), nameof(RecipesPost)));

                var setup = AccessTools.Method(typeof(Projectile), "Setup");
                if (setup != null) h.Patch(setup, prefix: new HarmonyMethod(typeof(Coatings), nameof(ProjectilePre)), postfix: new HarmonyMethod(typeof(Coatings), nameof(ProjectilePost)));
                else Plugin.Log.LogWarning("Coatings: Projectile.Setup not found (game update?)");

                // Brackets the arrow's hit so a holy arrow is handled while it lands.
                var arrowHit = AccessTools.Method(typeof(Projectile), "OnHit");
                if (arrowHit != null) h.Patch(arrowHit, prefix: new HarmonyMethod(typeof(Coatings), nameof(ArrowHitPre)), finalizer: new HarmonyMethod(typeof(Coatings), nameof(ArrowHitDone)));

                var dmg = AccessTools.Method(typeof(Character), "Damage");
                // Also runs first, so the holy arrow adjusts the hit before other prefixes.
                if (dmg != null) h.Patch(dmg, prefix: new HarmonyMethod(typeof(Coatings), nameof(HolyArrowDamagePre)) { priority = Priority.First });
            }
            catch (Exception e) { Plugin.Log.LogWarning("Coatings: " + e.Message); }

            // Added outside the try, so oil hits work even if patching failed; each call to Patch
            // adds the handler again.
            SkillEffects.BeforeHit.Add(OnHit);
        }

        /// <summary>Everything needed to finish off a batch of infused arrows.</summary>
        sealed class Infusing
        {
            /// <summary>
            /// Used to look up the oil's display name in CraftPre.
            /// </summary>
            public string Oil;  // prefab name of the oil flavour of this arrow
            public string Ammo; // display name of the arrow, to find the ones it made
            /// <summary>
            /// Oil stacks and their sizes before crafting, keyed by item object.
            /// </summary>
            public readonly Dictionary<ItemDrop.ItemData, int> Oils = new Dictionary<ItemDrop.ItemData, int>();
            /// <summary>
            /// Ammunition stacks and their sizes before crafting; stacks absent here count as newly
            /// made.
            /// </summary>
            public readonly Dictionary<ItemDrop.ItemData, int> Made = new Dictionary<ItemDrop.ItemData, int>();
        }

        /// <summary>
        /// Resolved once, when the class is first used; if the field is missing, CraftPre tracks
        /// nothing.
        /// </summary>
        static readonly FieldInfo FCraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
    }
}
