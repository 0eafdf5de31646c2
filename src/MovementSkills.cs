/*
 * Grows the local player's Run, Swim, Sneak, Jump, Dodge and Blocking skills and applies their
 * effects. Tick must run every frame: it compares positions between frames to pay Run and Swim,
 * rewrites swim and crouch speed, and pays a point when a dodge starts near an enemy. Patch
 * attaches Harmony prefixes and postfixes that pay experience from blocks, jumps, sneaking and
 * perfect dodges and scale the values the game reads. Several patches share state: the largest
 * dodged damage in _avoided and the point already paid in _dodgeGaveOne are both consumed and
 * reset by PerfectDodgePost. Register and Patch do nothing when ZallarexSkills.On is false.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    // Jump, Sneak, Run, Swim, Dodge and Blocking: experience comes from the per-frame movement tick and from Harmony patches
    // that read state the game already exposes; the effects are applied where the game reads the matching value.
    internal static class MovementSkills
    {
        /// <summary>
        /// Blocking is the game's own skill type, while the other five are cast from plain
        /// integers.
        /// </summary>
        internal const Skills.SkillType Jump = (Skills.SkillType)100;
        internal const Skills.SkillType Sneak = (Skills.SkillType)101;
        internal const Skills.SkillType Run = (Skills.SkillType)102;
        internal const Skills.SkillType Swim = (Skills.SkillType)103;
        internal static Skills.SkillType Blocking => Skills.SkillType.Blocking;
        internal const Skills.SkillType Dodge = (Skills.SkillType)108;

        // Effects. Each mod gets its own list, multiplied into the vanilla value at the point the game reads it
        internal static readonly List<Func<float>> RunSpeed = [];
        internal static readonly List<Func<float>> SwimSpeed = [];
        internal static readonly List<Func<float>> DodgeCost = [];
        internal static readonly List<Func<float>> JumpCost = [];
        internal static readonly List<Func<float>> SwimCost = [];
        internal static readonly List<Func<float>> Noise = [];
        /// <summary>
        /// Fired by Tick on every dodge start, whether or not an enemy was near.
        /// </summary>
        internal static readonly List<Action> DodgeStarted = [];
        /// <summary>
        /// Fired by PerfectDodgePost once per counted perfect dodge, after any experience is
        /// granted.
        /// </summary>
        internal static readonly List<Action> PerfectDodged = [];
        /// <summary>
        /// Listeners get the parry flag, the hit, the attacker and the damage stopped, clamped at
        /// zero.
        /// </summary>
        internal static readonly List<Action<bool, HitData, Character, float>> Blocked = [];
        /// <summary>
        /// Listeners get the fall damage left after the Jump reduction, and only when it is above
        /// zero.
        /// </summary>
        internal static readonly List<Action<float>> FallDamaged = [];
        // Multiplied onto the game's own block power
        internal static readonly List<Func<float>> BlockPower = [];

        /// <summary>
        /// Hands each of the six skills to ZallarexSkills.Manage.
        /// </summary>
        internal static void Register()
        {
            if (!ZallarexSkills.On) return;

            foreach (Skills.SkillType t in new[] { Blocking, Dodge, Run, Jump, Swim, Sneak }) ZallarexSkills.Manage(t);
        }

        /// <summary>
        /// Captured from the player when Tick first sees him. The value -1 means not captured yet,
        /// and the speed rewrites in Tick skip until a positive base exists.
        /// </summary>
        static float _baseSwim = -1f, _baseCrouch = -1f;

        /// <summary>
        /// Product of every callback, so an empty list gives 1 and callbacks returning 1.1 and 0.9
        /// give 0.99. A callback that throws is skipped and leaves the product as it was.
        /// </summary>
        static float Mult(List<Func<float>> list)
        {
            float m = 1f;
            foreach (Func<float> f in list) { try { m *= f(); } catch { } }
            return m;
        }

        /// <summary>
        /// Each listener's exception is swallowed, so one failing listener does not stop the rest.
        /// </summary>
        static void Fire(List<Action> list)
        {
            foreach (Action a in list) { try { a(); } catch { } }
        }

        // ---------------------------------------------------------------- per-frame: distance skills

        static float _runTime, _runDist, _runIdle;
        /// <summary>
        /// The time fields hold the part of a second not yet paid, the distance fields sum
        /// horizontal metres, and the idle fields count seconds since the last qualifying movement.
        /// </summary>
        static float _swimTime, _swimDist, _swimIdle;
        static Vector3 _lastPos;
        /// <summary>
        /// The player the accumulated state belongs to. Tick resets everything when the local
        /// player differs from it.
        /// </summary>
        static Player _for;

        static Player Me => Player.m_localPlayer;
        static float Lvl(Skills.SkillType t) => ZallarexSkills.Level(Me, t);
        /// <summary>
        /// Gives 0 when there is no local player, so every effect that uses it falls back to the
        /// unskilled value.
        /// </summary>
        static float Factor(Skills.SkillType t) => Me ? Me.GetSkillFactor(t) : 0f;

        // SEMan -> Character, so the SEMan patches only act for the local player
        static readonly FieldInfo FSemChar = AccessTools.Field(typeof(SEMan), "m_character");
        /// <summary>
        /// Reads the private m_character field by reflection. The result is false when the field
        /// was not found or the read throws.
        /// </summary>
        static bool IsMine(SEMan sem)
        {
            try { return sem != null && Me && FSemChar?.GetValue(sem) == Me; }
            catch { return false; }
        }

        // enemy characters within range, optionally only those not alerted
        static int Enemies(Player p, float range, bool unawareOnly)
        {
            // If anything throws, the count gathered so far is returned.
            int n = 0;
            try
            {
                Vector3 here = p.transform.position;
                foreach (BaseAI ai in BaseAI.GetAllInstances())
                {
                    if (ai == null) continue;
                    Character c = ai.GetComponent<Character>();
                    if (c == null || c.IsDead() || c.IsTamed() || c.IsPlayer()) continue;
                    // Distance to the creature's edge rather than its centre, so large creatures
                    // count sooner.
                    if (Vector3.Distance(here, c.transform.position) - c.GetRadius() > range) continue;
                    if (!BaseAI.IsEnemy(p, c)) continue;
                    if (unawareOnly && ai.IsAlerted()) continue;
                    n++;
                }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Clearing _for on death makes the next live player recapture base speeds and start from
        /// zeroed accumulators.
        /// </summary>
        internal static void Tick()
        {
            if (!ZallarexSkills.On) return;
            Player p = Me;
            if (p == null || p.IsDead()) { _for = null; return; }
            if (p != _for)
            {
                _for = p;
                // Tick overwrites these fields every frame, so capturing them only once per player
                // keeps the bonus from compounding on its own result.
                _baseSwim = p.m_swimSpeed;
                _baseCrouch = p.m_crouchSpeed;
                _runDist = _runTime = _swimDist = _swimTime = 0f;
                _lastPos = p.transform.position;
            }

            float dt = Time.deltaTime;
            Vector3 now = p.transform.position;
            Vector3 step = now - _lastPos;
            // Vertical change is dropped, so falling or climbing alone earns nothing.
            step.y = 0f;
            float horiz = step.magnitude;
            _lastPos = now;
            // A 30 m jump in one frame counts as 0 m.
            if (horiz > 20f) horiz = 0f;            // teleports are not movement

            // swim and crouch speed grow with the skills
            if (_baseSwim > 0f) p.m_swimSpeed = (_baseSwim + 0.02f * Lvl(Swim)) * Mult(SwimSpeed);
            // With base crouch 2, walk 4 and Sneak factor 0.5 this gives 3. At factor 1 crouching
            // matches walking, and Max keeps a walk speed below crouch from lowering it.
            if (_baseCrouch > 0f) p.m_crouchSpeed = _baseCrouch + Mathf.Max(0f, p.m_walkSpeed - _baseCrouch) * Factor(Sneak);

            // running -- only on solid ground, not swimming: one point per second, plus a distance pay once the run stops
            if (p.IsRunning() && !p.IsSwimming() && p.IsOnGround() && horiz > 0.5f * dt)
            {
                // At least 0.5 m/s is needed. Any qualifying frame clears the idle timer, so
                // pauses under half a second keep the run going.
                _runIdle = 0f; _runTime += dt; _runDist += horiz;
                // The loop pays each whole second and carries the rest: a 2.3 s frame pays 2
                // points and keeps 0.3.
                while (_runTime >= 1f) { _runTime -= 1f; ZallarexSkills.Grant(p, Run, 1f); }
            }
            else if (_runDist > 0f)
            {
                // After half a second without running, the whole distance pays a quarter point per
                // metre, so a 40 m run adds 10 points.
                if ((_runIdle += dt) > 0.5f) { ZallarexSkills.Grant(p, Run, _runDist / 4f); _runDist = 0f; _runTime = 0f; }
            }

            // Swimming needs only 0.3 m/s and does not check the ground.
            if (p.IsSwimming() && horiz > 0.3f * dt)
            {
                _swimIdle = 0f; _swimTime += dt; _swimDist += horiz;
                while (_swimTime >= 1f) { _swimTime -= 1f; ZallarexSkills.Grant(p, Swim, 1f); }
            }
            else if (_swimDist > 0f)
            {
                // Same distance pay as running: 20 m of swimming adds 5 points.
                if ((_swimIdle += dt) > 0.5f) { ZallarexSkills.Grant(p, Swim, _swimDist / 4f); _swimDist = 0f; _swimTime = 0f; }
            }

            // dodging: a dodge started with an enemy within five metres pays one point
            bool dodging = p.InDodge();
            // Only the frame where the dodge begins counts, not every frame inside it.
            if (dodging && !_wasDodging)
            {
                // Remembered so PerfectDodgePost can subtract this point from its own pay.
                _dodgeGaveOne = Enemies(p, 5f, false) > 0;
                if (_dodgeGaveOne) ZallarexSkills.Grant(p, Dodge, 1f);
                Fire(DodgeStarted);
            }
            _wasDodging = dodging;
        }
        /// <summary>
        /// Whether the previous frame was in a dodge, used to detect the start.
        /// </summary>
        static bool _wasDodging;
        static bool _dodgeGaveOne;
        /// <summary>
        /// Largest damage avoided during the current dodge. PerfectDodgePost reads it and resets
        /// it.
        /// </summary>
        static float _avoided;

        // ---------------------------------------------------------------- harmony

        static readonly FieldInfo FBlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        /// <summary>
        /// Reflection handles may be null if a name is not found. The code that uses them checks
        /// for null or sits inside try blocks.
        /// </summary>
        static readonly FieldInfo FDodgeInv = AccessTools.Field(typeof(Player), "m_dodgeInvincible");
        static readonly FieldInfo FBeenHit = AccessTools.Field(typeof(Player), "m_beenHitWhileDodging");
        static readonly MethodInfo MDodgeUse = AccessTools.Method(typeof(Player), "GetDodgeStaminaUse");
        static readonly FieldInfo FAtkWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
        static readonly FieldInfo FAtkChar = AccessTools.Field(typeof(Attack), "m_character");
        static readonly MethodInfo MLevelDamage = AccessTools.Method(typeof(Attack), "GetLevelDamageFactor");
        static readonly FieldInfo FCurrentAttack = AccessTools.Field(typeof(Humanoid), "m_currentAttack");

        /// <summary>
        /// Each hook either attaches or logs a warning, so a missing game method disables only that
        /// one effect.
        /// </summary>
        internal static void Patch(Harmony h)
        {
            if (!ZallarexSkills.On) return;

            // Looks the method up by name, and by argument types when given. Prefixes get
            // prefixPriority, while postfixes keep Harmony's default priority.
            void Hook(Type t, string method, Type[] args, string prefix = null, string postfix = null, int prefixPriority = 400)
            {
                try
                {
                    MethodInfo m = args != null ? AccessTools.Method(t, method, args) : AccessTools.Method(t, method);
                    if (m == null) { Plugin.Log.LogWarning("Movement skills: " + t.Name + "." + method + " not found (game update?)"); return; }
                    h.Patch(m, prefix: prefix != null ? new HarmonyMethod(typeof(MovementSkills), prefix) { priority = prefixPriority } : null, postfix: postfix != null ? new HarmonyMethod(typeof(MovementSkills), postfix) : null);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Movement skills (" + t.Name + "." + method + "): " + e.Message); }
            }

            Hook(typeof(ItemDrop.ItemData), "GetBlockPower", [typeof(int), typeof(float)], null, "BlockPowerPost", 400);
            // Priority 800 is Harmony's highest, so BlockPre reads the damage before prefixes at
            // the normal 400 change it.
            Hook(typeof(Humanoid), "BlockAttack", [typeof(HitData), typeof(Character)], "BlockPre", "BlockPost", 800);
            Hook(typeof(Player), "GetDodgeStaminaUse", null, null, "DodgeStaminaPost", 400);
            Hook(typeof(Player), "RPC_HitWhileDodging", [typeof(long)], "PerfectDodgePre", "PerfectDodgePost", 400);
            // Also at 800, so the damage is recorded before other prefixes alter the hit.
            Hook(typeof(Character), "RPC_Damage", [typeof(long), typeof(HitData)], "AvoidedPre", null, 800);
            // who is attacking right now, so a dodged hit can be sized
            Hook(typeof(Attack), "DoMeleeAttack", null, "AttackCtxPre", "AttackCtxPost", 400);
            // Area attacks share the melee context pair, so both fill _attackCtx.
            Hook(typeof(Attack), "DoAreaAttack", null, "AttackCtxPre", "AttackCtxPost", 400);
            Hook(typeof(Projectile), "OnHit", null, "ProjCtxPre", "ProjCtxPost", 400);
            // Runs while the attack or projectile context set above is still active, which lets
            // the dodged hit be sized.
            Hook(typeof(Player), "HitWhileDodging", null, "HitWhileDodgingPre", null, 400);
            // the dodge move covers more ground with the skill
            Hook(typeof(Character), "ApplyRootMotion", null, null, "RootMotionPost", 400);
            Hook(typeof(Player), "GetRunSpeedFactor", null, null, "RunSpeedPost", 400);
            // Only a floor is applied to the run stamina drain.
            Hook(typeof(SEMan), "ModifyRunStaminaDrain", null, null, "RunStaminaPost", 400);
            // jump: lift-off force grows with the skill
            Hook(typeof(Character), "Jump", [typeof(bool)], "JumpPre", "JumpPost", 400);
            Hook(typeof(Player), "OnJump", null, null, "OnJumpPost", 400);
            Hook(typeof(SEMan), "ModifyJumpStaminaUsage", null, null, "JumpStaminaPost", 400);
            // the fall: less damage with the skill. Instance-checked, since every SEMan runs through it
            Hook(typeof(SEMan), "ModifyFallDamage", null, null, "FallDamagePost", 400);
            Hook(typeof(SEMan), "ModifySwimStaminaUsage", null, null, "SwimStaminaPost", 400);
            // Pays Sneak experience from the time passed to OnSneaking.
            Hook(typeof(Player), "OnSneaking", [typeof(float)], null, "SneakPost", 400);
            // a crouched player's stealth factor is lerped toward a lower value with the skill
            Hook(typeof(SEMan), "ModifyStealth", null, "StealthPre", null, 400);
            // crouched footsteps make less noise with the skill
            Hook(typeof(Character), "AddNoise", [typeof(float)], "NoisePre", null, 400);
            // backstabs get a bonus from the Sneak level
            Hook(typeof(Character), "Damage", [typeof(HitData)], "BackstabPre", null, 400);
        }

        /// <summary>
        /// Starting far in the past makes the first jump pay the full 15-second cap.
        /// </summary>
        static float _lastJump = -1000f;

        /// <summary>
        /// __1 is the block skill factor. At factor 1 the power is multiplied by 1.75 / 1.5, about
        /// 1.17. The BlockPower callbacks apply only to items in the local player's inventory.
        /// </summary>
        static void BlockPowerPost(ItemDrop.ItemData __instance, float __1, ref float __result)
        {
            if (__1 > 0f)
            {
                // divide vanilla's (1+0.5*factor) out, multiply (1+0.75*factor) in
                __result *= (1f + 0.75f * __1) / (1f + 0.5f * __1);
            }

            Player p = Me;
            if (p != null && p.GetInventory() != null && p.GetInventory().ContainsItem(__instance)) __result *= Mult(BlockPower);
        }

        /// <summary>
        /// __state defaults to Mine false, so blocks by anyone else are ignored in BlockPost.
        /// </summary>
        static void BlockPre(Humanoid __instance, HitData __0, out BlockState __state)
        {
            __state = default(BlockState);
            try
            {
                if (__instance != Me || __0 == null) return;
                float timer = FBlockTimer != null ? (float)FBlockTimer.GetValue(__instance) : -1f;
                // A parry is a block timer from 0 up to the capped parry window. A negative timer
                // or a missing field means no parry.
                __state = new BlockState { Mine = true, Before = __0.GetTotalDamage(), Parry = timer >= 0f && timer < Parry.Window() };
            }
            catch { }
        }

        // every block grants, scaled with what it actually stopped; a parry grants twice
        static void BlockPost(Humanoid __instance, HitData __0, Character __1, bool __result, BlockState __state)
        {
            try
            {
                if (!__result || !__state.Mine || __0 == null) return;
                // A hit of 50 blocked down to 10 stopped 40, and a parry doubles the experience
                // from that.
                float stopped = __state.Before - __0.GetTotalDamage();
                if (stopped > 0f) ZallarexSkills.Grant(Me, Blocking, WeaponSkills.DamageExp(stopped) * (__state.Parry ? 2f : 1f));
                // Listeners run even when nothing was stopped, and then receive 0.
                foreach (Action<bool, HitData, Character, float> f in Blocked) { try { f(__state.Parry, __0, __1, Mathf.Max(0f, stopped)); } catch { } }
            }
            catch { }
        }

        /// <summary>
        /// Carries the damage before the block and the parry flag from BlockPre to BlockPost.
        /// </summary>
        struct BlockState
        {
            public bool Mine;
            public bool Parry;
            public float Before;
        }

        /// <summary>
        /// Multipliers may cut the cost, but never below 20% of base: with a base of 10, a 0.1
        /// multiplier gives 1, which is raised to 2.
        /// </summary>
        static void DodgeStaminaPost(Player __instance, ref float __result)
        {
            if (__instance != Me) return;
            __result *= Mult(DodgeCost);
            __result = Mathf.Max(__result, 0.2f * __instance.m_dodgeStaminaUsage);
        }

        // while mid-dodge and invincible, record the biggest damage bundle that was dodged
        static void AvoidedPre(Character __instance, HitData __1)
        {
            try
            {
                if (__instance != Me || __1 == null || !__instance.InDodge()) return;
                // Only hits landing while the private invincibility flag is set count as avoided.
                if (FDodgeInv != null && (bool)FDodgeInv.GetValue(__instance)) _avoided = Mathf.Max(_avoided, __1.GetTotalDamage());
            }
            catch { }
        }

        // ----- combat attribution: who is swinging right now -----
        [ThreadStatic] static Attack _attackCtx;
        /// <summary>
        /// ThreadStatic keeps each thread's context separate. Each prefix sets the context and the
        /// matching postfix clears it.
        /// </summary>
        [ThreadStatic] static Projectile _projCtx;

        static void AttackCtxPre(Attack __instance) { _attackCtx = __instance; }
        static void AttackCtxPost() { _attackCtx = null; }
        static void ProjCtxPre(Projectile __instance) { _projCtx = __instance; }
        static void ProjCtxPost() { _projCtx = null; }

        // rough size of what the swing was worth
        static float AttackDamage(Attack a)
        {
            try
            {
                var weapon = a != null ? FAtkWeapon?.GetValue(a) as ItemDrop.ItemData : null;
                if (weapon == null) return 0f;
                // A multiplier below 0.01 is lifted to 0.01. A weapon totalling 40 with multiplier
                // 1.5 and level factor 1 gives 60.
                float dmg = weapon.GetDamage().GetTotalDamage() * Mathf.Max(0.01f, a.m_damageMultiplier);
                if (MLevelDamage != null) dmg *= (float)MLevelDamage.Invoke(a, null);
                return dmg;
            }
            catch { return 0f; }
        }

        static void HitWhileDodgingPre(Player __instance)
        {
            try
            {
                if (__instance != Me) return;
                // A projectile in flight takes precedence over a swing. Only the largest value in
                // the dodge is kept.
                float dmg = _projCtx != null ? _projCtx.m_damage.GetTotalDamage() : AttackDamage(_attackCtx);
                if (dmg > 0f) _avoided = Mathf.Max(_avoided, dmg);
            }
            catch { }
        }

        // fallback: the biggest attack in progress near him
        static float NearbyAttackDamage(Player p)
        {
            float best = 0f;
            try
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    // Only non-player, living Humanoids in an attack count.
                    if (c == null || c.IsPlayer() || c.IsDead()) continue;
                    var h = c as Humanoid;
                    if (h == null || !c.InAttack()) continue;
                    // Within 8 m of the creature's edge.
                    if (Vector3.Distance(p.transform.position, c.transform.position) - c.GetRadius() > 8f) continue;
                    best = Mathf.Max(best, AttackDamage(FCurrentAttack?.GetValue(h) as Attack));
                }
            }
            catch { }
            return best;
        }

        // only the first hit of a dodge counts as the perfect dodge
        static void PerfectDodgePre(Player __instance, out bool __state)
        {
            // True only for the local player whose been-hit flag is still false before the game
            // sets it, so later hits in the same dodge pay nothing.
            __state = false;
            try { __state = __instance == Me && FBeenHit != null && !(bool)FBeenHit.GetValue(__instance); } catch { }
        }

        /// <summary>
        /// After the game refunds stamina, the net dodge cost is topped up to 20% of base. With
        /// base 10, use 10 and return multiplier 0.9, the player keeps paying 1, so 1 more is
        /// charged to reach 2.
        /// </summary>
        static void PerfectDodgePost(Player __instance, bool __state)
        {
            if (!__state) return;

            // the stamina actually paid for the dodge never drops below 20% of the base usage
            try { float u = MDodgeUse != null ? (float)MDodgeUse.Invoke(__instance, null) : 0f, back = u - u * __instance.m_perfectDodgeStaminaReturnMultiplier, min = 0.2f * __instance.m_dodgeStaminaUsage; if (back < min) __instance.UseStamina(min - back); } catch { }

            // If no hit was sized during the dodge, the biggest nearby attack stands in.
            if (_avoided <= 0f) _avoided = NearbyAttackDamage(__instance);
            // DamageExp of 3 gives 6, minus 1 if Tick already paid for the dodge start, so 5. A
            // result of zero or less grants nothing.
            float pay = WeaponSkills.DamageExp(_avoided) * 2f - (_dodgeGaveOne ? 1f : 0f);
            // Reset so the next dodge starts from nothing.
            _avoided = 0f;
            _dodgeGaveOne = false;
            if (pay > 0f) ZallarexSkills.Grant(__instance, Dodge, pay);
            Fire(PerfectDodged);
        }

        // more ground per dodge with the skill
        static void RootMotionPost(Character __instance, ref Vector3 __0)
        {
            try
            {
                if (__instance != Me || !__instance.InDodge()) return;
                // 0.3% per level, so level 100 moves 1.3 times as far horizontally. Vertical
                // motion is untouched.
                float boost = 1f + 0.003f * Lvl(Dodge);
                __0.x *= boost;
                __0.z *= boost;
            }
            catch { }
        }

        /// <summary>
        /// The vanilla 1 + 0.25 × factor is divided out and 1 + 0.35 × factor put in, so at factor
        /// 1 the speed is 1.35 / 1.25 = 1.08 times higher, before the RunSpeed callbacks.
        /// </summary>
        static void RunSpeedPost(Player __instance, ref float __result)
        {
            if (__instance != Me) return;
            float f = __instance.GetSkillFactor(Run);
            __result = __result * ((1f + 0.35f * f) / (1f + 0.25f * f)) * Mult(RunSpeed);
        }

        /// <summary>
        /// __1 is the drain after other modifiers.
        /// </summary>
        static void RunStaminaPost(SEMan __instance, ref float __1)
        {
            if (IsMine(__instance))
            {
                __1 = Mathf.Max(__1, 0.2f * Me.m_runStaminaDrain);                        // the 20% floor, off the drain
            }
        }

        /// <summary>
        /// At factor 1 both forces are 1.25 times higher during the jump. The originals go into
        /// __state for JumpPost.
        /// </summary>
        static void JumpPre(Character __instance, out Vector2 __state)
        {
            __state = Vector2.zero;
            // A zero state tells JumpPost there is nothing to restore.
            if (__instance != Me) return;
            __state = new Vector2(__instance.m_jumpForce, __instance.m_jumpForceForward);
            float boost = 1f + 0.25f * __instance.GetSkillFactor(Jump);
            __instance.m_jumpForce *= boost;
            __instance.m_jumpForceForward *= boost;
        }

        static void JumpPost(Character __instance, Vector2 __state)
        {
            // Restoring the originals keeps the boost from compounding on the next jump.
            if (__instance != Me || __state == Vector2.zero) return;
            __instance.m_jumpForce = __state.x;
            __instance.m_jumpForceForward = __state.y;
        }

        static void OnJumpPost(Player __instance)
        {
            if (__instance != Me) return;
            // pays the time since the last jump, capped at 15 seconds
            float now = Time.time;
            float gap = now - _lastJump;
            _lastJump = now;
            // A jump 4 s after the last pays 4, one after 60 s pays 15, and an out-of-order clock
            // pays 0.
            ZallarexSkills.Grant(__instance, Jump, Mathf.Clamp(gap, 0f, 15f));
        }

        static void JumpStaminaPost(SEMan __instance, ref float __1)
        {
            if (!IsMine(__instance)) return;
            // At factor 1 the cost is 70%, before the JumpCost callbacks.
            __1 *= (1f - 0.3f * Factor(Jump)) * Mult(JumpCost);
            __1 = Mathf.Max(__1, 0.2f * Me.m_jumpStaminaUsage);                                 // the same 20% floor as the other costs
        }

        static void FallDamagePost(SEMan __instance, float __0, ref float __1)
        {
            // A zero first argument is skipped, which also avoids dividing by it below.
            if (!IsMine(__instance) || __0 <= 0f) return;
            float jump = Lvl(Jump);
            // Below 100, 0.1875 per Jump level is subtracted from the first argument.
            float reduced = __0 < 100f ? Mathf.Max(0f, __0 - 0.1875f * jump) : __0;
            // The value is scaled by the reduced share, then by a further 0.5% per level. At level
            // 40 with 30: 22.5 / 30 = 0.75, times 0.8, leaves 60%.
            float spent = __1 * (reduced / __0) * (1f - 0.005f * jump);
            __1 = spent;
            if (spent > 0f) foreach (Action<float> f in FallDamaged) { try { f(spent); } catch { } }
        }

        static void SwimStaminaPost(SEMan __instance, ref float __1)
        {
            if (!IsMine(__instance)) return;
            // At factor 1 the cost is halved, then floored at 20% of the skill-minimum drain.
            __1 *= (1f - 0.5f * Factor(Swim)) * Mult(SwimCost);
            __1 = Mathf.Max(__1, 0.2f * Me.m_swimStaminaDrainMinSkill);
        }

        /// <summary>
        /// Accumulates the time passed to OnSneaking. Each full second pays once and the remainder
        /// is carried.
        /// </summary>
        static float _sneakTime;

        static void SneakPost(Player __instance, float __0)
        {
            if (__instance != Me) return;
            _sneakTime += __0;
            if (_sneakTime < 1f) return;
            _sneakTime -= 1f;
            // sneaking within stealth range of enemies pays most, more for each unaware enemy past the first
            float pay = 0.1f;
            // Zero or one unaware enemy within 20 m pays 1, three pay 2, and the clamp caps it at
            // 5.5.
            try { if (BaseAI.InStealthRange(__instance)) pay = 1f + 0.5f * Mathf.Clamp(Enemies(__instance, 20f, true) - 1, 0, 9); } catch { }
            ZallarexSkills.Grant(__instance, Sneak, pay);
        }

        // a crouched player's stealth factor is lerped by Sneak, with the light level scaling both ends
        static void StealthPre(SEMan __instance, ref float __1)
        {
            try
            {
                // Only a crouching local player is affected, and the prefix replaces the value the
                // original receives.
                if (!IsMine(__instance) || !Me.IsCrouching() || StealthSystem.instance == null) return;
                float light = StealthSystem.instance.GetLightFactor(Me.GetCenterPoint());
                // In darkness the value runs from 0.5 to 0.1, in full light from 1.0 to 0.4. Sneak
                // factor 0.5 in darkness gives 0.3.
                float lo = 0.5f + light * 0.5f, hi = 0.1f + light * 0.3f;
                __1 = Mathf.Clamp01(Mathf.Lerp(lo, hi, Factor(Sneak)));
            }
            catch { }
        }

        static void NoisePre(Character __instance, ref float __0)
        {
            // 0.5% less per Sneak level, so level 100 halves the noise, before the Noise
            // callbacks.
            if (__instance == Me && __instance.IsCrouching()) __0 *= (1f - 0.005f * Lvl(Sneak)) * Mult(Noise);
        }

        static void BackstabPre(Character __instance, HitData __0)
        {
            try
            {
                // Only the local player's hits on others that already carry a backstab bonus
                // count.
                if (__0 == null || __0.GetAttacker() != Me || __instance == Me || __0.m_backstabBonus <= 1f) return;
                // Level 50 multiplies the existing bonus by 1.5.
                __0.m_backstabBonus *= 1f + 0.01f * Lvl(Sneak);
            }
            catch { }
        }
    }
}
