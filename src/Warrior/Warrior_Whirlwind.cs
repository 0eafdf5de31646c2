/*
 * Implements Whirlwind, a channeled stamina skill. Execute computes the level-scaled duration,
 * radius and damage percent, clamps the config values, passes everything to
 * WhirlwindController.Begin and starts the cooldown at once. WhirlwindController keeps all spin
 * state in static fields. A Harmony postfix on Player.UpdateFood calls Tick with its dt for the
 * local player while the spin is active. Tick re-triggers the spin animation, pins its speed,
 * deals damage every tick interval and counts the duration down to Stop. A second postfix scales
 * the local player's movement speed while active, and Reset stops a running spin from outside.
 */
using System;
using System.Text;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using ZallaRex.AnimationHelpers;
using UnityEngine;

namespace ZallaRex.Warrior
{
    public sealed class Warrior_Whirlwind : WarriorSkill
    {
        public const string InternalName = "Warrior_Whirlwind";
        /// <summary>
        /// These entries are read at each cast and copied into the controller, so edits take effect
        /// on the next spin.
        /// </summary>
        private readonly ConfigEntry<float> _tickInterval;
        private readonly ConfigEntry<float> _moveSpeed;
        private readonly ConfigEntry<float> _animRepeat;
        private readonly ConfigEntry<float> _animSpeed;
        private readonly ConfigEntry<bool> _hitObjects;
        private readonly ConfigEntry<bool> _hitBuildings;

        public Warrior_Whirlwind()
            : base(InternalName, "Whirlwind", "Spin with your weapon outstretched, striking every enemy around you again and again. You can keep moving while you spin.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Damage Per Hit (Percentage)", 35f, "Damage per spin hit as % of your weapon's damage (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Damage Per Hit (Percentage)", 60f, "Damage per spin hit as % of your weapon's damage (Max Lvl)");
            _definition.MinLvlDuration = Cfg("MIN Lvl Duration", 2f, "Spin duration in seconds (Min Lvl)");
            _definition.MaxLvlDuration = Cfg("MAX Lvl Duration", 3f, "Spin duration in seconds (Max Lvl)");
            _definition.MinLvlAoE = Cfg("MIN Lvl Spin Radius (m)", 3, "Spin radius in meters (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Spin Radius (m)", 5, "Spin radius in meters (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Stamina Cost", 30f, "Stamina cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Stamina Cost", 20f, "Stamina cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 20f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 12f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 13, "Required Level");
            _tickInterval = Cfg("Seconds Between Hits", 0.5f, "How often the spin hits everything around you.");
            _moveSpeed = Cfg("Movement Speed While Spinning (Percentage)", 80f, "Your movement speed while spinning, % of normal.");
            _animRepeat = Cfg("Spin Restart Safety Timeout (s)", 2.5f, "A new spin starts when the previous spin animation finishes. If a spin never registers as finished, start the next one after this many seconds anyway.");
            _animSpeed = Cfg("Spin Animation Speed", 2.2f, "How fast the spin animation plays while spinning (1 = normal atgeir speed).");
            _hitObjects = Cfg("Hit Objects", true, "Whirlwind also hits trees, logs, rocks, ore and bushes around you (uses your weapon's chop/pickaxe damage and tool tier).");
            _hitBuildings = Cfg("Hit Buildings", false, "Whirlwind also damages built pieces (walls, doors, etc). Off so you don't wreck your base.");
            _definition.AnimationTime = 0f;
        }

        private float HitsAt(int level)
        {
            // HitsAt is only used for the description. It floors duration divided by interval, and
            // the interval is kept at 0.1 s or more to avoid dividing by zero. For example, 3 s at
            // 0.5 s gives 6 hits and 2 s gives 4; the result is never below 1.
            return Mathf.Max(1, Mathf.FloorToInt(ZallarexUtils.CalculateSkillDuration(this, level) / Mathf.Max(0.1f, _tickInterval.Value)));
        }

        public override void Execute(Func<bool> stopCondition)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Clamps: tick interval at least 0.1 s; movement percent 0 to 200, turned into a
            // multiplier (80 becomes 0.8); restart timeout at least 0.15 s; animation speed 0.5 to
            // 5.
            WhirlwindController.Begin(player,
                ZallarexUtils.CalculateSkillDuration(this, -1),
                ZallarexUtils.CalculateSkillAoe(this, -1),
                ZallarexUtils.CalculateSkillValue(this, -1),
                Mathf.Max(0.1f, _tickInterval.Value),
                Mathf.Clamp(_moveSpeed.Value, 0f, 200f) / 100f,
                Mathf.Max(0.15f, _animRepeat.Value),
                Mathf.Clamp(_animSpeed.Value, 0.5f, 5f),
                _hitObjects.Value, _hitBuildings.Value);

            // The cooldown starts when the spin begins, not when it ends.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1));
        }

        public override bool CanExecute()
        {
            // The cast is blocked while this or the charge, leap or earthquake controller is
            // active, and in water. Unlike Ground Slam, there is no ground requirement.
            return Player.m_localPlayer != null && !WhirlwindController.Active && !ChargeController.Active && !LeapController.Active && !EarthquakeController.Active && !ZallarexUtils.InWater();
        }

        public override string GetSpecialTags()
        {
            return "<color=red>Area Damage, Melee Damage, Channeled, Can Move</color>";
        }

        public override CostType _costType => CostType.Stamina;

        public override string BuildDescription()
        {
            var sb = new StringBuilder();
            var wpn = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, wpn, "Damage Per Hit", l => ZallarexUtils.CalculateSkillValue(this, l), "%");
            AppendStat(sb, wpn, "Hits", l => HitsAt(l), "");
            // Total damage is hits times per-hit percent; for example, 6 hits at 60% shows 360%.
            AppendStat(sb, wpn, "Total Damage", l => HitsAt(l) * ZallarexUtils.CalculateSkillValue(this, l), "%");
            AppendWeaponCalc(sb, ZallarexUtils.CalculateSkillValue(this, CurrentLevel), "Per Hit");
            AppendStat(sb, wpn, "Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            AppendStat(sb, wpn, "Radius", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
            AppendStat(sb, wpn, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
            AppendStat(sb, wpn, "Stamina Cost", l => ZallarexUtils.CalculateSkillManacost(this, l), "");
            return FinishDescription(sb, wpn);
        }
    }

    /// <summary>Keeps you spinning: re-trigger the spin when the animation ends, tick damage around you,
    /// and pin the spin animation speed while it plays.</summary>
    internal static class WhirlwindController
    {
        /// <summary>
        /// This reused set is cleared before each object sweep, so nothing carries over from one
        /// tick to the next.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<IDestructible> TickObjects = new System.Collections.Generic.HashSet<IDestructible>();
        private static bool _active;
        private static float _timeLeft;
        private static float _tickTimer;
        private static bool _firstSpin;
        private static float _radius;
        private static float _damagePercent;
        private static float _tickInterval;
        private static float _moveMult;
        private static float _animRepeat;
        private static float _animSpeed;
        /// <summary>
        /// _sinceTrigger is the time since the spin animation was last triggered. _spinStarted
        /// records whether InAttack has been seen since then.
        /// </summary>
        private static float _sinceTrigger;
        private static bool _spinStarted;
        private static bool _hitObjects;
        private static bool _hitBuildings;
        private static string _anim;
        /// <summary>
        /// The speed property is looked up by reflection on the animator's runtime type and cached.
        /// </summary>
        private static PropertyInfo _speedProp;

        /// <summary>
        /// These field refs read Character's m_zanim and m_animator. m_animator is typed only as
        /// Behaviour, so its speed is set through the reflected property.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> ZanimRef =
            AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
        private static readonly AccessTools.FieldRef<Character, Behaviour> AnimatorRef =
            AccessTools.FieldRefAccess<Character, Behaviour>("m_animator");

        public static bool Active => _active;

        /// <summary>
        /// Begin overwrites every state field, so a second call while active restarts the spin with
        /// the new values.
        /// </summary>
        public static void Begin(Player p, float duration, float radius, float damagePercent, float tickInterval, float moveMult, float animRepeat, float animSpeed, bool hitObjects, bool hitBuildings)
        {
            _hitObjects = hitObjects;
            _hitBuildings = hitBuildings;
            _animSpeed = animSpeed;
            _sinceTrigger = 0f;
            _spinStarted = false;
            _timeLeft = duration;
            _radius = radius;
            _damagePercent = damagePercent;
            _tickInterval = tickInterval;
            _moveMult = moveMult;
            _animRepeat = animRepeat;
            // The first damage tick comes after 0.15 s instead of a full interval.
            _tickTimer = 0.15f;
            // _firstSpin forces the animation trigger on the first Tick, before any attack has
            // been seen.
            _firstSpin = true;
            _anim = FindSpinAnimation();
            _active = true;
            WeaponTrails.Start(p);
            if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"Whirlwind start: anim '{_anim}', {duration:0.#}s, {radius:0.#} m");
        }

        /// <summary>Reuse an atgeir's secondary attack animation if one is found, else a default.</summary>
        private static string FindSpinAnimation()
        {
            // The three atgeir prefabs are tried in order, and the first secondary attack with an
            // animation name wins. Otherwise the fixed name below is used.
            foreach (string prefab in new[] { "AtgeirIron", "AtgeirBronze", "AtgeirBlackmetal" })
            {
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                // The result is null when ObjectDB is not ready or the prefab has no ItemDrop.
                Attack a = go != null ? go.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack : null;
                if (a != null && !string.IsNullOrEmpty(a.m_attackAnimation)) return a.m_attackAnimation;
            }
            return "atgeir_secondary";
        }

        private static void SetAnimSpeed(Player p, float speed)
        {
            var animator = AnimatorRef(p);
            if (animator == null) return;
            // If the property is not found, _speedProp stays null, the set is skipped and the
            // lookup runs again on the next call.
            if (_speedProp == null) _speedProp = animator.GetType().GetProperty("speed");
            _speedProp?.SetValue(animator, speed, null);
        }

        internal static void Reset()
        {
            // Reset does nothing when no spin is running, so the animator speed is left alone
            // then.
            if (_active) Stop();
        }

        private static void Stop()
        {
            _active = false;
            WeaponTrails.Stop();
            Player p = Player.m_localPlayer;
            // Animator speed is put back to 1 so later animations play at normal speed.
            if (p != null) SetAnimSpeed(p, 1f);
        }

        private static void Tick(Player p, float dt)
        {
            // Death or entering water ends the spin at once, and no further hits or triggers
            // happen in that call.
            if (p.IsDead() || ZallarexUtils.InWater())
            {
                Stop();
                return;
            }

            _sinceTrigger += dt;
            bool attacking = p.InAttack();
            if (attacking) _spinStarted = true;

            // next loop when the previous spin animation finished (attack flag dropped) — with a safety timeout
            bool finished = _spinStarted && !attacking;
            bool timedOut = _sinceTrigger > _animRepeat;
            if (_firstSpin || finished || timedOut)
            {
                _sinceTrigger = 0f;
                _spinStarted = false;
                _firstSpin = false;
                ZanimRef(p)?.SetTrigger(_anim);
                PlaySwingSound(p);
            }

            // pin the animation speed while spinning
            if (p.InAttack()) SetAnimSpeed(p, _animSpeed);

            _tickTimer -= dt;
            if (_tickTimer <= 0f)
            {
                // Adding the interval, rather than resetting the timer, carries any overshoot
                // forward. For example, a timer at -0.05 becomes 0.45 with a 0.5 s interval.
                _tickTimer += _tickInterval;
                HitAround(p);
                if (_hitObjects)
                {
                    TickObjects.Clear();
                    // Objects are searched from a point 1 m above the player's feet, with the same
                    // radius and damage percent as enemies.
                    ChargeController.HitObjectsAround(p, p.transform.position + Vector3.up, _radius, _damagePercent, TickObjects, _hitBuildings, "Whirlwind");
                }
            }

            // The duration is counted down after the hits, so a tick due on the last frame still
            // lands.
            _timeLeft -= dt;
            if (_timeLeft <= 0f) Stop();
        }

        /// <summary>Play the current weapon's attack effects, falling back to an atgeir's secondary attack
        /// effects, then to a generic swing sound.</summary>
        private static void PlaySwingSound(Player p)
        {
            Transform tr = p.transform;
            ItemDrop.ItemData wpn = p.GetCurrentWeapon();
            // The current weapon's primary attack effects are tried first, and the secondary only
            // if the primary played nothing.
            if (wpn != null && (PlayAttackEffects(wpn.m_shared.m_attack, tr) || PlayAttackEffects(wpn.m_shared.m_secondaryAttack, tr))) return;
            foreach (string prefab in new[] { "AtgeirIron", "AtgeirBronze" })
            {
                GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
                ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop != null && PlayAttackEffects(drop.m_itemData.m_shared.m_secondaryAttack, tr)) return;
            }
            // This generic swing is used when no weapon or atgeir prefab provides attack effects.
            Fx.PlayFirst(tr.position, "sfx_battleaxe_swing_wosh", "sfx_atgeir_swing", "sfx_sword_swing", "sfx_axe_swing");
        }

        private static bool PlayAttackEffects(Attack a, Transform t)
        {
            if (a == null) return false;
            bool played = false;
            // Both the trail start and start effects are played. The method returns true if either
            // list had effects.
            foreach (var list in new[] { a.m_trailStartEffect, a.m_startEffect })
            {
                if (list != null && list.HasEffects())
                {
                    // The effect is created at the player with scale 1 and the player's transform
                    // as parent.
                    list.Create(t.position, t.rotation, t, 1f, -1);
                    played = true;
                }
            }
            return played;
        }

        private static void HitAround(Player p)
        {
            Vector3 center = p.transform.position;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == p || c.IsDead() || !BaseAI.IsEnemy(p, c)) continue;
                Vector3 delta = c.transform.position - center;
                // The vertical band here is 2.5 m, tighter than Ground Slam's 3 m.
                if (Mathf.Abs(delta.y) > 2.5f) continue;
                delta.y = 0f;
                if (delta.magnitude > _radius + c.GetRadius()) continue;

                Vector3 dir = delta.sqrMagnitude > 0.01f ? delta.normalized : p.transform.forward;
                HitData hit = ChargeController.BuildWeaponHit(p, _damagePercent, dir);
                hit.m_point = c.GetCenterPoint();
                // Each tick gives only a light push of 15 and half stagger, and unlike Ground Slam
                // no explicit Stagger is called.
                hit.m_pushForce = 15f;
                hit.m_staggerMultiplier = 0.5f;
                hit.m_blockable = true;
                hit.m_dodgeable = true;
                c.Damage(hit);
                Fx.PlayFirst(hit.m_point, "vfx_HitSparks", "vfx_clubhit");
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateFood")]
        private static class TickPatch
        {
            private static void Postfix(Player __instance, float dt)
            {
                // UpdateFood serves as the update hook that supplies dt. Only the local player's
                // call drives the spin.
                if (_active && __instance == Player.m_localPlayer) Tick(__instance, dt);
            }
        }

        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static class SpeedPatch
        {
            private static readonly AccessTools.FieldRef<SEMan, Character> SEManCharacter =
                AccessTools.FieldRefAccess<SEMan, Character>("m_character");
            private static void Postfix(SEMan __instance, ref float speed)
            {
                // Only the local player's movement speed is scaled; for example, 80% multiplies
                // the final speed by 0.8.
                if (_active && SEManCharacter(__instance) == Player.m_localPlayer) speed *= _moveMult;
            }
        }
    }
}
