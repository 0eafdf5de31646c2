/*
 * Implements a channelled stamina skill. The skill object reads its tuning from config and allows
 * a cast only when the local player is grounded, out of water and not in another movement ability.
 * It then hands clamped settings to the static EarthquakeController and starts its cooldown at
 * once. The controller keeps all run state in static fields and is advanced by a Harmony postfix
 * on Player.UpdateFood for the local player. Each tick fires smash animations at fixed intervals,
 * turns each into a ground impact after a delay, and grows the resulting shockwaves to hit enemies
 * and, optionally, objects. A second postfix holds the player's movement speed at zero until the
 * last impact lands.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex.Warrior
{
    public sealed class Warrior_Earthquake : WarriorSkill
    {
        public const string InternalName = "Warrior_Earthquake";

        private readonly BepInEx.Configuration.ConfigEntry<int> _quakes;
        private readonly BepInEx.Configuration.ConfigEntry<float> _interval;
        private readonly BepInEx.Configuration.ConfigEntry<float> _impactDelay;
        private readonly BepInEx.Configuration.ConfigEntry<float> _waveTime;
        private readonly BepInEx.Configuration.ConfigEntry<bool> _staggerBosses;
        private readonly BepInEx.Configuration.ConfigEntry<bool> _hitObjects;
        private readonly BepInEx.Configuration.ConfigEntry<bool> _hitBuildings;

        public Warrior_Earthquake() : base(InternalName, "Earthquake",
            "Pound the ground again and again until the earth itself shakes. Each blow sends a shockwave " +
            "rolling out around you, damaging and staggering every enemy it reaches, and felling trees and " +
            "breaking rocks if your weapon can. You stand your ground while the quake lasts.")
        {
            // Default min- and max-level tuning: per-quake damage from 100% to 200% of weapon
            // damage, radius from 10 to 25 m, stamina cost from 50 down to 35, and cooldown from
            // 120 down to 75 s.
            _definition.MinLvlValue = Cfg("MIN Lvl Damage Per Quake (Percentage)", 100f, "Damage per quake as % of your weapon's damage (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Damage Per Quake (Percentage)", 200f, "Damage per quake as % of your weapon's damage (Max Lvl)");
            _definition.MinLvlAoE = Cfg("MIN Lvl Quake Radius (m)", 10, "How far each shockwave travels, in meters (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Quake Radius (m)", 25, "How far each shockwave travels, in meters (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Stamina Cost", 50f, "Stamina cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Stamina Cost", 35f, "Stamina cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 120f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 75f, "Cooldown (Max Lvl)");

            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 20, "Required Level");

            // Execute clamps these values before use: quakes to 1–10, the interval to at least 0.3
            // s, the delay to at least 0 and the travel time to at least 0.05 s.
            _quakes = Cfg("Number Of Quakes", 3, "How many times you smash the ground.");
            _interval = Cfg("Seconds Between Quakes", 0.9f, "Time between smashes.");
            _impactDelay = Cfg("Impact Delay (s)", 0.5f, "Time from the start of each smash animation to the moment the weapon hits the ground.");
            _waveTime = Cfg("Shockwave Travel Time (s)", 0.6f, "How long each shockwave takes to reach its full radius.");
            _staggerBosses = Cfg("Stagger Bosses", false, "Whether the quakes can stagger bosses (they still take damage).");
            _hitObjects = Cfg("Hit Objects", true, "Shockwaves also hit trees, logs, rocks, ore and bushes (uses your weapon's chop/pickaxe damage and tool tier).");
            _hitBuildings = Cfg("Hit Buildings", false, "Shockwaves also damage built pieces (walls, doors, etc). Off so you don't wreck your base.");

            _definition.AnimationTime = 0f;
        }

        private int Quakes => Mathf.Clamp(_quakes.Value, 1, 10);

        public override void Execute(System.Func<bool> stopCondition)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // The 0.05 s floor on travel time keeps Tick's radius division away from zero.
            EarthquakeController.Begin(player, Quakes, Mathf.Max(0.3f, _interval.Value), Mathf.Max(0f, _impactDelay.Value), Mathf.Max(0.05f, _waveTime.Value),
                ZallarexUtils.CalculateSkillAoe(this, -1), ZallarexUtils.CalculateSkillValue(this, -1), _staggerBosses.Value, _hitObjects.Value, _hitBuildings.Value);
            // The cooldown starts at cast time, not when the quake ends.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1, false), false);
        }

        public override bool CanExecute()
        {
            Player player = Player.m_localPlayer;
            // Refuses while the earthquake, charge, whirlwind or leap controller is already
            // running.
            return player != null && player.IsOnGround() && !ZallarexUtils.InWater() && !EarthquakeController.Active && !ChargeController.Active && !WhirlwindController.Active && !LeapController.Active;
        }

        public override string GetSpecialTags() => "<color=red>Area Damage, Melee Damage, Stagger, Channeled, Long Cooldown</color>";

        public override CostType _costType => CostType.Stamina;

        public override string BuildDescription()
        {
            var sb = new StringBuilder();
            var next = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, next, "Damage Per Quake", l => ZallarexUtils.CalculateSkillValue(this, l), "%");
            AppendStat(sb, next, "Quakes", l => Quakes, "");
            // Per-quake damage times the clamped quake count, so 3 quakes at 150% show 450%.
            AppendStat(sb, next, "Total Damage", l => Quakes * ZallarexUtils.CalculateSkillValue(this, l), "%");
            AppendWeaponCalc(sb, ZallarexUtils.CalculateSkillValue(this, CurrentLevel), "Per Quake", null);
            AppendStat(sb, next, "Radius", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
            AppendStat(sb, next, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l, false), "s");
            AppendStat(sb, next, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l, false), "");
            return FinishDescription(sb, next);
        }
    }

    // Shockwaves spreading outward from where the player struck the ground. Each wave grows to its
    // full radius over _waveTime and is re-swept every frame, so anything it reaches gets hit once.
    internal static class EarthquakeController
    {
        private static readonly List<float> PendingImpacts = new List<float>();
        private static readonly List<Wave> Waves = new List<Wave>();
        /// <summary>
        /// Reflection accessor for Character's m_zanim field, used to fire the smash animation
        /// trigger.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZanimRef =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

        /// <summary>
        /// One expanding shockwave. Hit and Objects belong to each wave, so an enemy reached by
        /// three waves is hit three times.
        /// </summary>
        private sealed class Wave
        {
            public Vector3 Center;
            public float Age;
            /// <summary>
            /// Radius at the wave's last object sweep, so objects are swept in steps rather than
            /// every frame.
            /// </summary>
            public float LastObjectRadius;
            public readonly HashSet<Character> Hit = new HashSet<Character>();
            public readonly HashSet<IDestructible> Objects = new HashSet<IDestructible>();
        }

        private static bool _active, _staggerBosses, _hitObjects, _hitBuildings;
        /// <summary>
        /// _quakesLeft counts smashes not yet triggered and _impactsLeft counts impacts not yet
        /// landed. Both start at the quake count.
        /// </summary>
        private static int _quakesLeft, _impactsLeft;
        /// <summary>
        /// _clock holds the seconds since Begin and only Tick advances it; _nextSmash and the
        /// pending impact times are measured on it.
        /// </summary>
        private static float _interval, _impactDelay, _waveTime, _radius, _damagePercent, _nextSmash, _clock;

        private static string _smashAnim;

        internal static void Reset() { _active = false; _quakesLeft = 0; _impactsLeft = 0; Waves.Clear(); }

        public static bool Active => _active;

        /// <summary>
        /// Overwrites all earlier state, so a new Begin discards any quakes, impacts or waves still
        /// running. Setting _nextSmash to 0 makes the first smash fire on the first tick.
        /// </summary>
        public static void Begin(Player p, int quakes, float interval, float impactDelay, float waveTime, float radius, float damagePercent, bool staggerBosses, bool hitObjects, bool hitBuildings)
        {
            _quakesLeft = quakes; _impactsLeft = quakes; _interval = interval; _impactDelay = impactDelay; _waveTime = waveTime;
            _radius = radius; _damagePercent = damagePercent; _staggerBosses = staggerBosses; _hitObjects = hitObjects; _hitBuildings = hitBuildings;
            _clock = 0f; _nextSmash = 0f;
            PendingImpacts.Clear(); Waves.Clear();
            _smashAnim = FindSmashAnimation();
            _active = true;
        }

        /// <summary>
        /// Borrows the attack animation of the first listed sledge item that has one, adding "0"
        /// when its attack is chained. A null result means smashes play no animation, but impacts
        /// and waves still happen.
        /// </summary>
        private static string FindSmashAnimation()
        {
            foreach (string name in new[] { "SledgeIron", "SledgeStagbreaker" })
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                var atk = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack : null;
                if (atk != null && !string.IsNullOrEmpty(atk.m_attackAnimation))
                    return atk.m_attackAnimation + (atk.m_attackChainLevels > 1 ? "0" : "");
            }
            return null;
        }

        private static void Tick(Player p, float dt)
        {
            // Death ends the quake at once, and remaining impacts and waves never fire.
            if (p.IsDead()) { _active = false; return; }
            _clock += dt;

            // Example with 3 quakes, 0.9 s interval, 0.5 s delay and 0.6 s travel: smashes come at
            // about 0, 0.9 and 1.8 s and impacts at 0.5, 1.4 and 2.3 s, all quantized to frame
            // times. The last wave finishes near 2.9 s.
            if (_quakesLeft > 0 && _clock >= _nextSmash)
            {
                _quakesLeft--;
                _nextSmash = _clock + _interval;
                if (!string.IsNullOrEmpty(_smashAnim))
                    ZanimRef(p)?.SetTrigger(_smashAnim);
                PendingImpacts.Add(_clock + _impactDelay);
            }

            // A shockwave starts from the weapon hitting the ground, not from the start of the smash
            // animation, so each quake's wave is deferred by _impactDelay from its own trigger above.
            for (int i = PendingImpacts.Count - 1; i >= 0; i--)
                if (_clock >= PendingImpacts[i])
                {
                    PendingImpacts.RemoveAt(i);
                    _impactsLeft--;
                    Impact(p);
                }

            for (int i = Waves.Count - 1; i >= 0; i--)
            {
                var w = Waves[i];
                w.Age += dt;
                // Radius grows linearly with age and caps at _radius, so with 10 m and 0.6 s
                // travel a wave 0.3 s old reaches 5 m.
                float r = Mathf.Min(_radius, _radius * (w.Age / _waveTime));
                HitEnemies(p, w, r);
                // Sweep objects as the wave grows, at most once per quarter radius, with a final
                // pass at the full radius.
                if (_hitObjects && (r - w.LastObjectRadius >= _radius / 4f || r >= _radius) && r > w.LastObjectRadius)
                {
                    // With a 20 m radius, sweeps fall near 5, 10, 15 and 20 m depending on frame
                    // timing. The r > LastObjectRadius test stops a second sweep at a radius
                    // already covered.
                    w.LastObjectRadius = r;
                    // Sweeps from one meter above the wave's center, passing along the wave's own
                    // Objects set.
                    ChargeController.HitObjectsAround(p, w.Center + Vector3.up, r, _damagePercent, w.Objects, _hitBuildings, "Earthquake");
                }
                if (w.Age >= _waveTime)
                    Waves.RemoveAt(i);
            }

            // Ends only after every smash has fired, every impact has landed and every wave has
            // expired.
            if (_quakesLeft <= 0 && _impactsLeft <= 0 && Waves.Count == 0)
                _active = false;
        }

        // Starts a new wave at the player's position, with impact effects scattered in two rings around it.
        private static void Impact(Player p)
        {
            // The center is taken at impact time and stays fixed, so a wave does not follow the
            // player afterwards.
            Vector3 c = p.transform.position;

            Waves.Add(new Wave { Center = c });

            Fx.PlayFirst(c, new[] { "vfx_sledge_iron_hit", "vfx_sledge_hit", "fx_troll_groundslam", "vfx_troll_groundslam", "vfx_clubhit" });
            Fx.PlayFirst(c, new[] { "sfx_sledge_iron_hit", "sfx_sledge_hit", "sfx_troll_groundslam", "sfx_club_hit" });
            const int rings = 2;
            for (int ring = 1; ring <= rings; ring++)
            {
                // Ring radii are R × 1/2.5 and R × 2/2.5, so 4 m and 8 m for a 10 m quake, with 10
                // and 14 spots. Each spot is dropped to ground height when the zone system exists.
                float r = _radius * ring / (rings + 0.5f);
                int count = 6 + ring * 4;
                for (int i = 0; i < count; i++)
                {
                    float ang = (i + 0.5f * ring) / count * Mathf.PI * 2f;
                    Vector3 spot = c + new Vector3(Mathf.Cos(ang) * r, 0f, Mathf.Sin(ang) * r);
                    if (ZoneSystem.instance != null)
                        spot.y = ZoneSystem.instance.GetGroundHeight(spot);
                    Fx.PlayFirst(spot, new[] { "vfx_stonegolem_hit", "vfx_RockDestroyed", "vfx_rock_destroyed", "vfx_clubhit" });
                }
            }
            if (GameCamera.instance != null)
                GameCamera.instance.AddShake(c, _radius + 15f, 2f, false);
        }

        private static void HitEnemies(Player p, Wave w, float r)
        {
            foreach (Character e in Character.GetAllCharacters())
            {
                // Skips the player, the dead, anything this wave has already hit and anything
                // BaseAI does not count as the player's enemy.
                if (e == null || e == p || e.IsDead() || w.Hit.Contains(e) || !BaseAI.IsEnemy(p, e))
                    continue;
                Vector3 d = (e.transform.position - w.Center);
                // Targets more than 6 m above or below the center are ignored, and the rest are
                // measured by horizontal distance.
                if (Mathf.Abs(d.y) > 6f)
                    continue;
                d.y = 0f;
                // Adding the enemy's radius lets the wave reach large creatures as soon as it
                // touches their edge.
                if (d.magnitude > r + e.GetRadius())
                    continue;
                w.Hit.Add(e);
                // Within 0.1 m of the center there is no usable direction, so the player's facing
                // is used.
                Vector3 dir = d.sqrMagnitude > 0.01f ? d.normalized : p.transform.forward;
                // Weapon-scaled, built the same way Charge builds its hits.
                HitData hit = ChargeController.BuildWeaponHit(p, _damagePercent, dir);
                hit.m_point = e.GetCenterPoint();
                hit.m_pushForce = 30f;
                hit.m_staggerMultiplier = 2f;
                hit.m_blockable = false;
                hit.m_dodgeable = true;
                e.Damage(hit);
                // Bosses take the damage but are staggered only when Stagger Bosses is on.
                if (!e.IsBoss() || _staggerBosses)
                    e.Stagger(dir);
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class TickPatch
        {
            /// <summary>
            /// Advances the controller by the dt that UpdateFood receives, only for the local
            /// player and only while a quake is active.
            /// </summary>
            private static void Postfix(Player __instance, float dt)
            {
                if (_active && __instance == Player.m_localPlayer)
                    Tick(__instance, dt);
            }
        }

        // Holds the local player in place while quakes are still to come.
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static class RootPatch
        {
            /// <summary>
            /// The root holds only while smashes or impacts remain. Once the last impact lands, the
            /// player can move while that wave finishes.
            /// </summary>
            private static void Postfix(SEMan __instance, ref float speed)
            {
                if (_active && (_quakesLeft > 0 || _impactsLeft > 0) && SEManCharacter(__instance) == Player.m_localPlayer)
                    speed = 0f;
            }
            private static readonly AccessTools.FieldRef<SEMan, Character> SEManCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
        }
    }
}
