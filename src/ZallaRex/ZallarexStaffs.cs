using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>Beginner staffs for the three elemental schools' apprentices.</summary>
    internal static class ZallarexStaffs
    {
        /// <summary>
        /// Bolt heals reach 6 m from where the bolt lands.
        /// </summary>
        internal const float BoltRadius = 6f;              // healing when a bolt lands
        /// <summary>
        /// Pulse heals reach 20 m from the one holding the staff.
        /// </summary>
        internal const float PulseRadius = 20f;            // and when the staff pulses at its own feet

        internal const float BoltEitr = 8f;
        internal const float PulseEitr = 12f;
        /// <summary>
        /// A Nature bolt of 22 at quality 1 is spread over these 6 s.
        /// </summary>
        internal const float HotSeconds = 6f;              // "over time" splits the amount over this

        internal static void Register()
        {
            // When the skills are off, no staffs, healers or summons are registered at all.
            if (!ZallarexSkills.On) return;
            Beginner(Gems.Element.Fire, "ZallaRex_StaffFire", "StaffFireball", "Fire", "fire",
                "A charred staff with a fire crystal caged in blackened iron. Its bolt bursts on impact and sets foes burning. Made for those who take up the Fire school early.",
                new Color(1f, 0.42f, 0.12f) * 1.6f);
            Beginner(Gems.Element.Frost, "ZallaRex_StaffFrost", "StaffFireball", "Frost", "frost",
                "A frost-rimed staff with a blue ice crystal caged in iron. Its shards chill and slow what they strike. Made for those who take up the Frost school early.",
                new Color(0.45f, 0.8f, 1f) * 1.6f);
            Beginner(Gems.Element.Lightning, "ZallaRex_StaffLightning", "StaffFireball", "Lightning", "lightning",
                "A dark staff bound in copper, a storm crystal held between two curved horns. It hurls a crackling ball of lightning that calls a bolt down from the sky on whatever it hits, harder than fire or frost but leaving nothing behind. Made for those who take up the Lightning school early.",
                new Color(1f, 0.88f, 0.35f) * 0.6f);
            // Healers needs SkillEffects set up first, for the bloom's id.
            Healers();
            ZallarexSummons.Register();
        }

        /// <summary>A level-1 beginner staff: a real staff (it plays the cast animation), weaker than a fire or
        /// frost staff but the school's own damage, with no parry. It is made with the school's gem.</summary>
        private static void Beginner(Gems.Element gem, string prefab, string from, string school, string file, string desc, Color glow,
            string fallback = null, Color? boltColor = null)
        {
            ZallarexItems.Add(prefab, fallback == null ? new[] { from } : new[] { from, fallback }, (go, s) =>
            {
                s.m_name = $"Beginner's {school} Staff";
                s.m_description = desc;
                var dmg = new HitData.DamageTypes { m_blunt = 6f };
                var dmgQ = new HitData.DamageTypes { m_blunt = 2f };
                switch (gem)
                {
                    case Gems.Element.Fire:      dmg.m_fire = 14f;      dmgQ.m_fire = 6f;      break;
                    case Gems.Element.Frost:     dmg.m_frost = 14f;     dmgQ.m_frost = 6f;     break;
                    case Gems.Element.Lightning: dmg.m_lightning = 17.5f; dmgQ.m_lightning = 7.5f; break;
                    // Any element other than the three listed deals spirit.
                    default:                     dmg.m_spirit = 14f;    dmgQ.m_spirit = 6f;    break;   // any other school deals spirit
                }
                // the damage is per projectile, so it is split over the pellets the source attack throws:
                // the whole volley hits like one bolt
                int pellets = 1;
                if (s.m_attack != null) pellets = Mathf.Max(1, s.m_attack.m_projectiles) * Mathf.Max(1, s.m_attack.m_projectileBursts);
                // The volley is scaled back to one bolt's worth. With 4 projectiles in 1 burst,
                // fire 14 becomes 3.5 per pellet and blunt 6 becomes 1.5, so all four together
                // still deal 14 fire and 6 blunt. A single pellet is left unscaled.
                if (pellets > 1) { dmg.Modify(1f / pellets); dmgQ.Modify(1f / pellets); }
                s.m_damages = dmg; s.m_damagesPerLevel = dmgQ;
                s.m_maxQuality = 4; s.m_maxDurability = 100; s.m_durabilityPerLevel = 50; s.m_weight = 2;
                // Each chained assignment clears both the base value and the per-level value.
                s.m_blockPower = s.m_blockPowerPerLevel = 0; s.m_deflectionForce = s.m_deflectionForcePerLevel = 0; // no parry
                s.m_timedBlockBonus = 1f;
                s.m_value = 0;
                if (s.m_attack != null)
                {
                    // The attack is cloned before it is changed, so the edits land on this staff's
                    // own attack.
                    s.m_attack = s.m_attack.Clone();
                    // When the source attack charges Eitr on every burst, the cost is split across
                    // the bursts so a full shot still costs BoltEitr. For example, 2 bursts are
                    // charged 4 each, 8 in total.
                    s.m_attack.m_attackEitr = s.m_attack.m_perBurstResourceUsage ? BoltEitr / Mathf.Max(1, s.m_attack.m_projectileBursts) : BoltEitr;
                    s.m_attack.m_projectileAccuracyMin = s.m_attack.m_projectileAccuracy;   // a fixed spread, not one that tightens
                    if (gem == Gems.Element.Frost)
                    {
                        // The frost shard has no spread and always flies at 35.
                        s.m_attack.m_projectileAccuracy = 0f;
                        s.m_attack.m_projectileAccuracyMin = 0f;
                        s.m_attack.m_projectileVel = 35f;
                        s.m_attack.m_projectileVelMin = 35f;
                    }
                }
                if (s.m_secondaryAttack != null)
                {
                    s.m_secondaryAttack = s.m_secondaryAttack.Clone();
                    s.m_secondaryAttack.m_attackEitr = BoltEitr;
                }
                ZallarexItems.SwapMainModel(go, "zallarex_staff_" + file + ".obj", "zallarex_staff_" + file + ".png", "zallarex_staff_" + file + "_emission.png", glow);
                StaffIcon(s, prefab);
                // the lightning and frost staffs show none of the source staff's fire
                if (gem == Gems.Element.Lightning || gem == Gems.Element.Frost)
                {
                    HideHeldFx(go);                              // no pellets or flash on the staff itself
                    // The start and trigger effects are emptied so the source staff's fire shows
                    // nowhere on the cast.
                    if (s.m_attack != null) { s.m_attack.m_startEffect = new EffectList(); s.m_attack.m_triggerEffect = new EffectList(); }
                }
                // a coloured copy of the bolt and its hit effects, so what flies and what it bursts in
                // are the school's
                if (boltColor != null && s.m_attack != null)
                {
                    Color bc = boltColor.Value;
                    // false keeps the bolt's hit effects, recoloured, and gives it at least a
                    // small splash.
                    var bolt = ColouredBolt(s.m_attack.m_attackProjectile, go.transform.parent, "ZallaRex_" + school + "Bolt", bc, false);
                    if (bolt != null) s.m_attack.m_attackProjectile = bolt;
                    RecolorAttack(s.m_attack, go.transform.parent, school, bc);
                    RecolorFx(go, bc, false);
                }
            });
            BeginnerRecipe(prefab, gem);
        }

        /// <summary>Sets the staff's icon from its embedded image, if there is one.</summary>
        internal static void StaffIcon(ItemDrop.ItemData.SharedData s, string prefab)
        {
            var icon = GameData.EmbeddedIcon("icon_" + prefab + ".png");
            if (icon != null) s.m_icons = new[] { icon };
        }

        /// <summary>The recipe alone, for a staff registered elsewhere.</summary>
        internal static void BeginnerRecipeFor(string prefab, Gems.Element gem) => BeginnerRecipe(prefab, gem);

        private static void BeginnerRecipe(string prefab, Gems.Element gem)
        {
            // Each count array has one entry per quality, 1 to 4, to match m_maxQuality 4. A
            // quality 1 staff needs 10 Wood, 8 Resin, 4 LeatherScraps and 2 gems.
            ZallarexItems.AddRecipe(new ZallarexItems.RecipeDef
            {
                Item = prefab, Station = "$piece_workbench", Level = 1,
                ByQuality = new[] {
                    (new[] { "Wood" }, new[] { 10, 5, 0, 0 }),
                    (new[] { "Resin" }, new[] { 8, 4, 0, 0 }),                        // the grip is bound with resin
                    (new[] { "LeatherScraps" }, new[] { 4, 0, 0, 0 }),                // and wrapped in leather
                    (new[] { Gems.Prefab(gem, false) }, new[] { 2, 1, 2, 3 }),         // every school's staff is set with its gem
                    (new[] { "FineWood" }, new[] { 0, 0, 5, 0 }),
                    (new[] { "Bronze" }, new[] { 0, 0, 0, 2 }),
                }
            });
        }

        // ---- Healing staffs ---------------------------------------------------------------
        internal sealed class HealStaff
        {
            public string Prefab, Bolt, School;
            public Gems.Element GemEl;
            public float[] BoltHeal, PulseHeal;       // quality 1-4
            public bool OverTime;                      // Nature's bolt heals over time
            public Color Color;                        // of its bolt, its model's glow, and its heal burst
            /// <summary>
            /// Any school other than "Holy" scales with Nature.
            /// </summary>
            public Skills.SkillType Skill => School == "Holy" ? MagicSchools.Holy : MagicSchools.Nature;   // the school that scales its heal
        }
        internal static readonly Dictionary<string, HealStaff> HealStaffs = new Dictionary<string, HealStaff>();
        /// <summary>
        /// Keyed by the bolt prefab name, because the hit patch only has the projectile to go on.
        /// </summary>
        internal static readonly Dictionary<string, HealStaff> HealBolts = new Dictionary<string, HealStaff>();   // bolt prefab name (sans (Clone)) -> staff
        internal static readonly Color HolyGold = new Color(1f, 0.9f, 0.55f);
        internal static readonly Color NatureGreen = new Color(0.45f, 1f, 0.35f);
        private static int _bloom;

        /// <summary>The two healing staffs. The bolt comes off the staff like a fireball but heals whoever
        /// it lands near, the pulse heals around the one holding the staff. The bolt flies faster than the
        /// fireball and with about a third of its gravity. Called once SkillEffects.Init has run, for the
        /// bloom's id.</summary>
        private static void Healers()
        {
            // The bloom's id must exist before any Nature heal is applied. HealArea passes it to
            // every heal-over-time.
            _bloom = SkillEffects.HotType("staffbloom", "Nature's Bloom", "dmg_nature");
            Healer(new HealStaff { Prefab = "ZallaRex_StaffHoly", Bolt = "ZallaRex_HolyBolt", School = "Holy", GemEl = Gems.Element.Holy,
                    BoltHeal = new[] { 15f, 20f, 25f, 30f }, PulseHeal = new[] { 10f, 13f, 16f, 20f }, Color = HolyGold }, "holy",
                "A white ash staff crowned with a golden sunburst. Made for healers who take up the Holy school early.",
                "holy bolt", "heals");
            Healer(new HealStaff { Prefab = "ZallaRex_StaffNature", Bolt = "ZallaRex_NatureBolt", School = "Nature", GemEl = Gems.Element.Nature,
                    BoltHeal = new[] { 22f, 30f, 37f, 45f }, PulseHeal = new[] { 15f, 20f, 24f, 30f }, OverTime = true, Color = NatureGreen }, "nature",
                "A living staff of gnarled wood and vines, roots wrapped around a green seed. Made for healers who take up the Nature school early.",
                "seed bolt", $"heals over {HotSeconds:0} seconds");
        }

        private static void Healer(HealStaff h, string file, string flavour, string boltName, string heals)
        {
            // Both maps are filled before the item is built, so the Setup and OnHit patches can
            // find the staff.
            HealStaffs[h.Prefab] = h; HealBolts[h.Bolt] = h;
            ZallarexItems.Add(h.Prefab, new[] { "StaffFireball" }, (go, s) =>
            {
                s.m_name = $"Beginner's {h.School} Staff";
                // For the Holy staff this reads 15 health, up to 30 at quality 4, for 8 Eitr.
                s.m_description = flavour + "\n\n" +
                    $"<color=#ffd56a>Attack:</color> a {boltName} that {heals} everyone friendly within {BoltRadius:0} m of where it lands: {h.BoltHeal[0]:0} health, up to {h.BoltHeal[3]:0} at quality 4, for {BoltEitr:0} Eitr. It doesn't hurt enemies.\n" +
                    $"<color=#ffd56a>Secondary attack:</color> a pulse that {heals} everyone friendly within {PulseRadius:0} m of you: {h.PulseHeal[0]:0} health, up to {h.PulseHeal[3]:0} at quality 4, for {PulseEitr:0} Eitr.";
                s.m_damages = new HitData.DamageTypes();                         // no damage
                s.m_damagesPerLevel = new HitData.DamageTypes();
                s.m_attackForce = 0f;
                s.m_skillType = h.Skill;                                         // the school's skill
                s.m_maxQuality = 4; s.m_maxDurability = 100; s.m_durabilityPerLevel = 50; s.m_weight = 2;
                s.m_blockPower = s.m_blockPowerPerLevel = 0; s.m_deflectionForce = s.m_deflectionForcePerLevel = 0;
                s.m_timedBlockBonus = 1f;
                s.m_value = 0;
                // With no source attack, the staff keeps the source's attacks. It also gets no new
                // model, icon or hidden effects, since everything below is skipped.
                if (s.m_attack == null) return;
                s.m_attack = s.m_attack.Clone();
                s.m_attack.m_attackEitr = BoltEitr;
                s.m_attack.m_projectiles = 1; s.m_attack.m_projectileBursts = 1;            // one bolt a shot
                s.m_attack.m_projectileAccuracyMin = s.m_attack.m_projectileAccuracy;    // a fixed spread, not one that tightens
                // The velocity is raised by 1.6 and the minimum is set to the same value, so every
                // bolt flies at exactly this speed.
                s.m_attack.m_projectileVel *= 1.6f; s.m_attack.m_projectileVelMin = s.m_attack.m_projectileVel;   // a faster bolt than the fireball
                var bolt = ColouredBolt(s.m_attack.m_attackProjectile, go.transform.parent, h.Bolt, h.Color);
                if (bolt != null) s.m_attack.m_attackProjectile = bolt;
                s.m_attack.m_startEffect = new EffectList(); s.m_attack.m_triggerEffect = new EffectList();
                // The pulse is cloned after the bolt settings, so it shares the cast setup. It
                // then drops the projectile and costs 12 Eitr instead of 8.
                var pulse = s.m_attack.Clone();
                pulse.m_attackType = Attack.AttackType.None;                    // no bolt, just the pulse
                pulse.m_attackProjectile = null;
                pulse.m_attackEitr = PulseEitr;
                s.m_secondaryAttack = pulse;
                // The model's glow is dimmed to 0.6 of the school colour.
                ZallarexItems.SwapMainModel(go, "zallarex_staff_" + file + ".obj", "zallarex_staff_" + file + ".png", "zallarex_staff_" + file + "_emission.png", h.Color * 0.6f);
                StaffIcon(s, h.Prefab);
                HideHeldFx(go);                                                  // the source staff's fire shouldn't show on ours
            });
            BeginnerRecipe(h.Prefab, h.GemEl);
        }

        /// <summary>A coloured copy of the source bolt, to fly in place of it. A healing bolt loses its hit
        /// effects and splash, falls more slowly, and shows a glowing orb instead of its own look; any other
        /// keeps its hit effects, recoloured, and at least a small splash.</summary>
        private static GameObject ColouredBolt(GameObject src, Transform parent, string name, Color c, bool healing = true)
        {
            // A null here leaves the caller on the source bolt, because callers only swap when a
            // bolt comes back.
            if (src == null || parent == null) return null;
            var go = UnityEngine.Object.Instantiate(src, parent, false);
            go.name = name;
            var p = go.GetComponent<Projectile>();
            if (p != null)
            {
                p.m_spawnOnHit = null;               // nothing spawns where it lands
                // A healing bolt's gravity is multiplied by 0.35, about a third, and it has no
                // splash, because the heal is applied by the hit patch instead.
                if (healing) { p.m_hitEffects = new EffectList(); p.m_aoe = 0f; p.m_gravity *= 0.35f; }
                else { p.m_hitEffects = RecolorEffects(p.m_hitEffects, parent, name, c); if (p.m_aoe < 0.1f) p.m_aoe = 2f; }    // a small splash
            }
            if (healing)
            {
                HideHeldFx(go);
                // This runs before the orb component exists, and the orb builds its quad and light
                // in its own Start. The orb therefore stays visible while the source bolt's look
                // is hidden.
                foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            }
            else RecolorFx(go, c, true);
            if (healing) go.AddComponent<ZallarexOrbFx>().Color = c;   // a glowing orb in the staff's colour
            ZallarexItems.AddExtraPrefab(go);
            return go;
        }

        /// <summary>Turns off the particles and lights the parent prefab puts on the object: child
        /// particle systems are disabled, the object's own stops emitting and showing.</summary>
        internal static void HideHeldFx(GameObject go)
        {
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // A child particle system's whole object can be switched off. The root's cannot,
                // since that would deactivate the staff or bolt itself.
                if (ps.gameObject != go) { ps.gameObject.SetActive(false); continue; }
                var emission = ps.emission;
                emission.enabled = false;                                            // a burst fires once on waking, so it stops emitting rather than disable
                var renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.enabled = false;
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        }

        /// <summary>Recolours the particles, lights and materials of an object. The materials are copied
        /// first, since they are shared with everything else that uses them; unless allRenderers is set,
        /// only particle, trail and line renderers are touched.</summary>
        private static void RecolorFx(GameObject go, Color c, bool allRenderers)
        {
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(c);
                var col = ps.colorOverLifetime;
                col.enabled = false;                                     // the source's own colour fade would undo the tint
            }
            foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = c;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (!allRenderers && !(r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var m = new Material(mats[i]);
                    foreach (string col in new[] { "_Color", "_TintColor" })
                        if (m.HasProperty(col)) m.SetColor(col, new Color(c.r, c.g, c.b, m.GetColor(col).a));
                    // Emission is doubled: a glow of (1, 0.42, 0.12) becomes (2, 0.84, 0.24).
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", c * 2f);
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
        }

        /// <summary>A copy of an effect list with each effect's prefab swapped for a recoloured copy, made
        /// once per prefab and tag, since the originals are shared.</summary>
        private static EffectList RecolorEffects(EffectList list, Transform parent, string tag, Color c)
        {
            // A null or empty list comes back as the same object, not a copy.
            if (list?.m_effectPrefabs == null || list.m_effectPrefabs.Length == 0) return list;
            var result = new EffectList { m_effectPrefabs = new EffectList.EffectData[list.m_effectPrefabs.Length] };
            for (int i = 0; i < list.m_effectPrefabs.Length; i++)
            {
                var src = list.m_effectPrefabs[i];
                // A null entry stays null at the same index in the result.
                if (src == null) continue;
                // MemberwiseClone is protected, so it is reached through reflection. The copy is
                // shallow: every field except the prefab swapped below still points at what the
                // source entry holds.
                var e = (EffectList.EffectData)MClone.Invoke(src, null);
                if (src.m_prefab != null)
                {
                    // For example, a hit prefab used by the frost bolt gets the tag
                    // "ZallaRex_FrostBolt", while the same prefab in the frost attack's effects
                    // gets "Frost". These make two separate copies.
                    string id = src.m_prefab.name + "_ZallaRex" + tag;
                    // The cache is keyed by prefab and tag only, not by colour, so the first
                    // colour a tag is made with is the one reused after that. The null check also
                    // catches a copy Unity has since destroyed.
                    if (!_fxCopies.TryGetValue(id, out var copy) || copy == null)
                    {
                        copy = UnityEngine.Object.Instantiate(src.m_prefab, parent, false);
                        copy.name = id;
                        RecolorFx(copy, c, true);
                        // Only copies with a ZNetView are registered as extra prefabs.
                        if (copy.GetComponent<ZNetView>() != null) ZallarexItems.AddExtraPrefab(copy);
                        _fxCopies[id] = copy;
                    }
                    e.m_prefab = copy;
                }
                result.m_effectPrefabs[i] = e;
            }
            return result;
        }
        private static readonly Dictionary<string, GameObject> _fxCopies = new Dictionary<string, GameObject>();
        private static readonly MethodInfo MClone = AccessTools.Method(typeof(object), "MemberwiseClone");

        private static void RecolorAttack(Attack a, Transform parent, string tag, Color c)
        {
            a.m_startEffect = RecolorEffects(a.m_startEffect, parent, tag, c);
            a.m_triggerEffect = RecolorEffects(a.m_triggerEffect, parent, tag, c);
            a.m_trailStartEffect = RecolorEffects(a.m_trailStartEffect, parent, tag, c);
            a.m_burstEffect = RecolorEffects(a.m_burstEffect, parent, tag, c);
            a.m_hitEffect = RecolorEffects(a.m_hitEffect, parent, tag, c);
            a.m_hitTerrainEffect = RecolorEffects(a.m_hitTerrainEffect, parent, tag, c);
        }

        internal static bool IsFriendly(Character c) => c != null && !c.IsDead() && (c is Player || c.IsTamed());

        /// <summary>Heal every friendly character (the caster, tamed creatures, other players) within the
        /// radius, with the glowing pulse. The staff's school skill scales the amount, and Nature's heals
        /// over time.</summary>
        internal static void HealArea(HealStaff h, Vector3 pos, float radius, float amount)
        {
            // A zero or negative amount heals no one and shows no burst.
            if (amount <= 0f) return;
            // This loops over a copy, so anything that changes the live character list during a
            // heal cannot break the loop.
            foreach (var c in new List<Character>(Character.GetAllCharacters()))
                if (IsFriendly(c) && Vector3.Distance(c.transform.position, pos) <= radius)
                {
                    float a = MagicSchools.HealAmount(h.Skill, c, amount);
                    if (h.OverTime) SkillEffects.Hot(c, _bloom, a, HotSeconds);
                    else c.Heal(a);
                }
            // The burst scales with the radius: about 1.7 for a 6 m bolt and about 5.7 for a 20 m
            // pulse.
            Paladin.PalVisuals.Burst(pos, radius / 3.5f, h.Color);
        }

        /// <summary>
        /// Quality is clamped to the table, so 0 reads the first entry and 6 reads the last of
        /// four. An empty table would throw.
        /// </summary>
        internal static float Q(float[] a, int quality) => a[Mathf.Clamp(quality, 1, a.Length) - 1];
    }

    /// <summary>The healing bolt's look, a glowing ball of the staff's school.</summary>
    internal sealed class ZallarexOrbFx : MonoBehaviour
    {
        public Color Color = Color.white;
        private void Start()
        {
            try
            {
                // If building the look fails, a warning is logged and the bolt flies on without
                // the orb.
                var ball = Paladin.PalVisuals.Quad("ZallaRex_Orb", Paladin.PalVisuals.TintedGlowMaterial("pal_mote.png", Color * 0.8f), transform);
                ball.transform.localScale = Vector3.one * 0.75f;
                ball.AddComponent<Paladin.Billboard>();
                var light = new GameObject("ZallaRex_OrbLight"); light.transform.SetParent(transform, false);
                Paladin.PalVisuals.AddLight(light, 4.5f, 0.8f).color = Color;
                gameObject.AddComponent<Paladin.Motes>().Init(0.35f, 12, 0.5f, 0.15f, false, true, Color);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Healing bolt look: " + e.Message); }
        }
    }

    /// <summary>Marks a healing staff's bolt, with its quality, until it lands: it carries no damage, so
    /// its hit is intercepted rather than dealt.</summary>
    internal sealed class ZallarexHealBolt : MonoBehaviour
    {
        public int Quality = 1;
    }

    /// <summary>Sets up each projectile by the staff that fired it: the frost staff's shard flies
    /// straight, the lightning staff's ball is dressed, and a healing staff's bolt is marked with the
    /// staff's quality.</summary>
    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class HealBoltSetupPatch
    {
        private static void Postfix(Projectile __instance, ItemDrop.ItemData __4)
        {
            // Each staff is matched by its drop prefab's name. The returns keep a frost or
            // lightning bolt from also being marked as a healing bolt.
            if (__4?.m_dropPrefab != null && __4.m_dropPrefab.name == "ZallaRex_StaffFrost")
            { __instance.m_gravity = 0f; __instance.m_drag = 0f; return; }      // straight along the aim
            if (__4?.m_dropPrefab != null && __4.m_dropPrefab.name == "ZallaRex_StaffLightning")
            { LightningStaffBolt.Dress(__instance); return; }
            if (__4?.m_dropPrefab == null || !ZallarexStaffs.HealStaffs.ContainsKey(__4.m_dropPrefab.name)) return;
            // A marker already on the object is reused rather than a second one added.
            var bolt = __instance.gameObject.GetComponent<ZallarexHealBolt>() ?? __instance.gameObject.AddComponent<ZallarexHealBolt>();
            bolt.Quality = __4.m_quality;
        }
    }

    /// <summary>The lightning staff's ball: no splash, nothing spawned on hit, no gravity or drag, a life
    /// long enough to cover the staff's range, and a lightning orb in place of its own look, shown to the
    /// other players too.</summary>
    internal sealed class LightningStaffBolt : MonoBehaviour
    {
        internal static void Dress(Projectile p)
        {
            try
            {
                p.m_aoe = 0f;
                p.m_spawnOnHit = null;
                // no random spawns on hit either
                try
                {
                    // The field is looked up by name and cleared only if it is a list. The inner
                    // try keeps a failure here from skipping the gravity, drag and life settings
                    // below.
                    if (AccessTools.Field(typeof(Projectile), "m_randomSpawnOnHit")?.GetValue(p) is System.Collections.IList rs) rs.Clear();
                }
                catch { }
                p.m_gravity = 0f;
                p.m_drag = 0f;
                float speed = FVel(p).magnitude;
                float range = Balance.StaffRange?.Value ?? 0f;
                // The life is only ever lengthened, never cut. With a range of 40 m and a speed of
                // 20, the ball lives at least 2.25 s. A speed of 1 or less, or no range setting,
                // leaves the life as it was.
                if (speed > 1f && range > 0f) p.m_ttl = Mathf.Max(p.m_ttl, range / speed + 0.25f);
                // Physics are reset on every call, but the marker, orb and network message are
                // added only once per bolt.
                if (p.GetComponent<LightningStaffBolt>() != null) return;
                p.gameObject.AddComponent<LightningStaffBolt>();
                Look(p.gameObject);
                var zdo = p.GetComponent<ZNetView>()?.GetZDO();
                if (zdo != null)
                {
                    var pkg = new ZPackage();
                    // The leading id tells the receiver what the package holds. The ZDO id lets
                    // the other clients find their copy of this same bolt.
                    pkg.Write(33);
                    pkg.Write(zdo.m_uid);
                    ZallaRex.Paladin.PalVisuals.SendPackage(pkg);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Lightning staff bolt: " + e.Message); }
        }

        private static void Look(UnityEngine.GameObject bolt)
        {
            // A bolt that already carries an orb, from Dress or from a remote call, is left alone
            // so it never gets two.
            if (bolt.GetComponentInChildren<Mage.LightningOrb>() != null) return;
            foreach (var r in bolt.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            var orb = Mage.LightningOrb.Create(bolt.transform.position);
            // The orb is made at the bolt's position and keeps that world position when it is
            // parented to the bolt.
            orb.transform.SetParent(bolt.transform, true);
        }

        /// <summary>The bolt on the other player's screen: the sender's Dress sends the bolt's ZDO id and
        /// the orb is put onto the instance that comes to this client under it.</summary>
        internal static void Remote(ZDOID id)
        {
            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(FindAndDress(id));
        }

        private static System.Collections.IEnumerator FindAndDress(ZDOID id)
        {
            float t = 0f;
            // The networked copy may not have arrived yet, so each frame polls for it for up to
            // 1.5 s. If it never shows up, no orb is added and nothing is logged.
            while (t < 1.5f)
            {
                var inst = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                if (inst != null)
                {
                    try { Look(inst); } catch { }
                    yield break;
                }
                yield return null;
                t += Time.deltaTime;
            }
        }

        /// <summary>The bolt's strike, once a bolt: sends where the target stands and its centre, so the
        /// strike is drawn for the players.</summary>
        internal void Strike(Character c)
        {
            if (!enabled || c == null) return;
            // The component's enabled flag is used as a once-only flag: one strike per bolt,
            // however many colliders it touches.
            enabled = false;
            var strike = new ZPackage();
            strike.Write(34);
            strike.Write(c.transform.position);
            strike.Write(c.GetCenterPoint());   // the bolt ends at the body
            Paladin.PalVisuals.SendPackage(strike);
        }

        /// <summary>The strike: a forked line from the sky down to the body, the lightning hit's burst at
        /// the feet, and thunder there.</summary>
        internal static void DrawStrike(UnityEngine.Vector3 feet, UnityEngine.Vector3 center)
        {
            try
            {
                // The line starts 14 m above the target's feet and ends at its centre point.
                Mage.ChainBolt.Draw(new List<UnityEngine.Vector3> { feet + UnityEngine.Vector3.up * 14f, center });
                Mage.MageFx.Impact("StaffLightning", feet + UnityEngine.Vector3.up * 0.5f);
                Mage.MageFx.ThunderSound(feet);
            }
            catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Lightning staff strike: " + e.Message); }
        }
        internal static readonly AccessTools.FieldRef<Projectile, Vector3> FVel =
            AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");
    }

    /// <summary>A lightning staff's bolt strikes the first living character it hits, other than the one
    /// who cast it.</summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class LightningStaffStrikePatch
    {
        private static readonly AccessTools.FieldRef<Projectile, Character> FOwner =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        private static void Prefix(Projectile __instance, UnityEngine.Collider __0)
        {
            try
            {
                var lb = __instance != null ? __instance.GetComponent<LightningStaffBolt>() : null;
                // After a strike, the disabled component makes every later hit skip this.
                if (lb == null || !lb.enabled || __0 == null) return;
                var c = __0.GetComponentInParent<Character>();
                // The caster and the dead are passed over, so the strike goes to the first other
                // living character.
                if (c == null || c == FOwner(__instance) || c.IsDead()) return;
                lb.Strike(c);
            }
            catch { }
        }
    }

    /// <summary>The healing staffs' bolts heal whoever they land near instead of hurting anything.
    /// They carry no damage, so they're caught before they hit.</summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class HealBoltHitPatch
    {
        private static readonly AccessTools.FieldRef<Projectile, Character> FOwner =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

        private static bool Prefix(Projectile __instance, UnityEngine.Collider __0, Vector3 __1)
        {
            var healBolt = __instance.GetComponent<ZallarexHealBolt>();
            // Returning true lets the game's own OnHit run for every other projectile.
            if (healBolt == null) return true;                                         // not one of ours
            try
            {
                var c = __0 != null ? __0.GetComponentInParent<Character>() : null;
                // Returning false skips the game's OnHit, so the bolt is neither destroyed nor
                // marked spent. It keeps flying past the one who cast it.
                if (c != null && c == FOwner(__instance)) return false;          // spent on the caster: pass through
                if (healBolt.enabled)
                {
                    // The marker doubles as a once-only flag. OnHit can fire again before the bolt
                    // is gone, and each later hit skips the heal.
                    healBolt.enabled = false;                                          // heal once per bolt, not every frame until it is destroyed
                    // Spawned copies carry "(Clone)" in their name. It is stripped so the name
                    // matches the keys in HealBolts, which are the bolt prefab names.
                    string name = __instance.gameObject.name.Replace("(Clone)", "").Trim();
                    if (ZallarexStaffs.HealBolts.TryGetValue(name, out var hs))
                        ZallarexStaffs.HealArea(hs, __1, ZallarexStaffs.BoltRadius, ZallarexStaffs.Q(hs.BoltHeal, healBolt.Quality));
                }
                var netZ = __instance.GetComponent<ZNetView>();
                // Only the owner of the networked bolt destroys it. On other clients the hit only
                // heals and turns the marker off.
                if (netZ != null && netZ.IsValid() && netZ.IsOwner()) ZNetScene.instance.Destroy(__instance.gameObject);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Healing bolt: " + e.Message); }
            // The original OnHit never runs for a healing bolt, even when the code above throws. A
            // healing bolt's hit never deals damage.
            return false;
        }
    }
}
