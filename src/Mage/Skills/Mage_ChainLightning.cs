/*
 * Implements a Chain Lightning mage skill. A cast fires a lightning ball along the aim. When the
 * ball hits an enemy, or lands near one, the spell strikes that enemy and then hops from enemy to
 * enemy, and each hop is a homing ball that can pick a new target if its own dies. Execute reads
 * the level-scaled damage, bounce count and range, then starts Fly at the animation's release
 * point. Fly hands off to Chain, which alternates Strike and Travel and shares the current target
 * with Travel through a Flight object, while CastFromGear enters Chain directly. LightningOrb
 * draws the travelling ball and ChainBolt a short fading streak between points.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Settings are created once in the constructor, and each cast reads their current values, so a
    /// config change applies from the next cast on.
    /// </summary>
    public sealed class Mage_ChainLightning : MageSkill
    {
        /// <summary>
        /// Serves as the skill key given to the base class and as the tag for the spell-power share
        /// and SpellHit in Strike.
        /// </summary>
        public const string InternalName = "Mage_ChainLightning";

        private readonly ConfigEntry<int> _minJumps;
        private readonly ConfigEntry<int> _maxJumps;
        private readonly ConfigEntry<float> _minRange;
        private readonly ConfigEntry<float> _maxRange;
        private readonly ConfigEntry<float> _falloff;
        private readonly ConfigEntry<float> _castRange;
        private readonly ConfigEntry<float> _aimAssist;
        private readonly ConfigEntry<float> _bounceSpeed;
        private readonly ConfigEntry<float> _bounceVolume;
        private readonly ConfigEntry<float> _pitchStep;

        private static GameObject _ballPrefab;
        private static GameObject _blastPrefab;

        public Mage_ChainLightning()
            : base(InternalName, "Chain Lightning",
                "Hurl a ball of lightning where you're aiming. When it hits an enemy it bounces from foe to foe at full power, and can strike the same enemies again and again.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Strike Damage", 35f, "Lightning damage per strike (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Strike Damage", 816f, "Lightning damage per strike (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 60f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 105f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown (s)", 60f, "Cooldown in seconds (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown (s)", 30f, "Cooldown in seconds (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 20, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 30, "Required Level");

            // Bounces come after the first strike, so a cast lands one more strike than this
            // count.
            _minJumps = Cfg("MIN Lvl Bounces", 3, "How many times the lightning bounces after the first strike (Min Lvl)");
            _maxJumps = Cfg("MAX Lvl Bounces", 8, "How many times the lightning bounces after the first strike (Max Lvl)");
            _minRange = Cfg("MIN Lvl Bounce Range (m)", 12f, "How far the lightning can jump from one enemy to the next (Min Lvl)");
            _maxRange = Cfg("MAX Lvl Bounce Range (m)", 20f, "How far the lightning can jump from one enemy to the next (Max Lvl)");
            // Stored as a percentage. Execute and CastFromGear clamp it to 0–1000 and divide by
            // 100, so 100 keeps full damage, 50 halves each bounce and 200 doubles it.
            _falloff = Cfg("Damage Kept Per Bounce (Percentage)", 100f,
                "Each bounce deals this % of the previous strike's damage (100 = no drop).");
            _castRange = Cfg("Max Flight Distance (m)", 40f, "How far the lightning ball flies before fizzling.");
            // Used only when the ball stops on something that is not a live enemy: NearestTo then
            // looks for an enemy whose edge lies closer than this many metres to the impact point.
            _aimAssist = Cfg("Ground Hit Tolerance (m)", 2f,
                "If the ball hits the ground or a wall right next to an enemy, that enemy is struck and the chain starts.");
            _bounceVolume = Cfg("Bounce Sound Volume", 1f, "Loudness of each bounce's crack (the first hit plays Lightning Bolt's full sound). Up to 2.");
            _pitchStep = Cfg("Bounce Sound Pitch Step (percent)", 3f,
                "Each bounce's crack plays this much higher than the last (up to 8 steps), so you hear the chain build.");
            // Read through Speed, which never lets it drop below 5 m/s.
            _bounceSpeed = Cfg("Bounce Speed (m/s)", 40f, "How fast the lightning ball flies, both when cast and between enemies.");

            SetAnimation(AnimationHelpers.CastAnimations.CastAnim.MageProjectile, 0.45f);
        }

        public override Color SkillColor => new Color(0.45f, 0.75f, 1f);
        public override CostType _costType => CostType.Eitr;

        /// <summary>
        /// A negative level means the current Level. The level maps onto 0..1 between level 1 and
        /// MaxLevel, and InverseLerp clamps, so levels past the cap give the max value. With 3 and
        /// 8 bounces, MaxLevel 20 and level 10: t = 9/19 ≈ 0.47, and 3 + 5·0.47 ≈ 5.4 rounds to 5,
        /// plus any talent bonus.
        /// </summary>
        private int JumpsAt(int level)
        {
            // The floor of 2 keeps the interpolation span from 1 to max from collapsing when
            // MaxLevel is set to 1 or less.
            int max = Mathf.Max(2, _definition.MaxLevel.Value);
            if (level < 0)
                level = Level;
            float t = Mathf.InverseLerp(1f, max, level);
            // The talent bonus is rounded on its own and added after the interpolation. Callers
            // that cast clamp the total at zero.
            return Mathf.RoundToInt(Mathf.Lerp(_minJumps.Value, _maxJumps.Value, t)) +
                   Mathf.RoundToInt(Talents.Stat("skill:" + Key + ":bounces"));
        }

        /// <summary>
        /// Uses the same level interpolation as JumpsAt, then scales by the talent percentage. At
        /// level 1 with 12 m and a 0.25 talent value, that gives 12 · 1.25 = 15 m.
        /// </summary>
        private float RangeAt(int level)
        {
            int max = Mathf.Max(2, _definition.MaxLevel.Value);
            if (level < 0)
                level = Level;
            float t = Mathf.InverseLerp(1f, max, level);
            return Mathf.Lerp(_minRange.Value, _maxRange.Value, t) *
                   (1f + Talents.SkillPct(Key, "range"));
        }

        public override void Execute(Func<bool> stopCondition)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // All per-cast values are fixed here, before the animation, and passed by value into
            // the coroutines.
            float damage = ZallarexUtils.CalculateSkillValue(this, -1);
            float keep = Mathf.Clamp(_falloff.Value, 0f, 1000f) / 100f;
            // The floors keep a negative talent total from giving negative bounces, and keep the
            // search range at least 1 m.
            int bounces = Mathf.Max(0, JumpsAt(-1));
            float range = Mathf.Max(1f, RangeAt(-1));
            string anim = CastAnimName;

            // Turns the player toward a point 100 m along the eye direction so the windup faces
            // the aim.
            FaceAim(player, ZallarexUtils.GetPerfectEyePosition() + player.m_eye.forward * 100f);
            SpellSounds.Play("zallarex_cast_windup", player.transform.position + Vector3.up, 1.1f, 1f, 40f);
            // The aim is taken again at release, so camera movement during the windup still
            // counts. The flight direction runs from the hand to the look point, which brings the
            // ball onto the crosshair target rather than parallel to the view.
            AtRelease(player, () =>
            {
                Vector3 lookPoint = ZallarexUtils.GetPerfectEyePosition() + player.m_eye.forward * 100f;
                FaceAim(player, lookPoint);
                Vector3 origin = HandPoint(player, anim);
                Vector3 dir = (lookPoint - origin).normalized;
                // The coroutine runs on Plugin.Instance and receives the damage, falloff, bounces
                // and range captured above.
                Plugin.Instance.StartCoroutine(Fly(player, origin, dir, damage, keep, bounces, range));
            });

            // The cooldown starts here in Execute, not inside the release callback.
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1), false);
        }

        /// <summary>
        /// Shared by Fly and Travel. The 5 m/s floor stops a zero or negative setting from stalling
        /// the ball.
        /// </summary>
        private float Speed => Mathf.Max(5f, _bounceSpeed.Value);

        /// <summary>
        /// Moves the ball by hand each frame. A 0.15 m sphere cast covers exactly this frame's
        /// step, so fast flight cannot pass through thin colliders between frames. The first hit
        /// that is not the caster ends the flight. The flight limit goes through WithRange and is
        /// checked again every frame.
        /// </summary>
        private IEnumerator Fly(Player player, Vector3 pos, Vector3 dir,
            float damage, float keep, int bounces, float range)
        {
            GameObject ball = LightningOrb.Create(pos);
            // The id returned here is closed by AnnounceEnd once the flight stops, on every path
            // through the method.
            int orbId = ChainOrbLook.Announce(player, pos, dir, Speed, WithRange(_castRange.Value));
            float travelled = 0f;
            Character first = null;
            Vector3 impact = pos;
            bool hitSomething = false;

            while (travelled < WithRange(_castRange.Value) && player != null)
            {
                float step = Speed * Time.deltaTime;
                RaycastHit[] hits = Physics.SphereCastAll(pos, 0.15f, dir, step,
                    AimMask);
                foreach (RaycastHit hit in hits)
                {
                    if (hit.collider == null)
                        continue;
                    Character ch = hit.collider.GetComponentInParent<Character>();
                    if (ch == player)
                        continue;
                    hitSomething = true;
                    // A sweep that starts already overlapping a collider reports a zero point, so
                    // the ball's current position stands in as the impact.
                    impact = hit.point == Vector3.zero ? pos : hit.point;
                    // Terrain, walls, dead or friendly characters still stop the ball and record
                    // the impact, but leave first empty for the nearby-enemy search below.
                    if (ch == null || ch.IsDead() || !IsEnemy(ch))
                        break;
                    first = ch;
                    break;
                }
                if (hitSomething)
                    break;
                // Position advances only when nothing was hit, so on a hit pos stays at the start
                // of the step while impact holds the contact point.
                pos += dir * step;
                travelled += step;
                if (ball != null)
                    ball.transform.position = pos;
                yield return null;
            }

            if (ball != null)
                UnityEngine.Object.Destroy(ball);
            ChainOrbLook.AnnounceEnd(orbId, pos);

            // Also reached when the player goes null mid-flight, since that exits the loop with no
            // hit.
            if (!hitSomething)
            {
                // Fizzled in the air - a little flash where it ended.
                Blast(pos, -1);
                yield break;
            }
            if (player == null)
                yield break;
            // The ground-hit tolerance lets a near miss beside an enemy still start the chain.
            if (first == null)
                first = NearestTo(player, impact, _aimAssist.Value);

            // The bounce index of -1 plays the full bolt sound at the impact, even when no enemy
            // is found.
            Blast(impact, -1);
            if (first == null)
                yield break;

            // Yielding the nested enumerator makes Unity run Chain to completion before Fly ends.
            yield return Chain(player, first, damage, keep, bounces, range);
        }

        /// <summary>
        /// Runs bounces + 1 strikes, and damage is multiplied by keep after each one. With 100
        /// damage, keep 0.5 and 3 bounces, the strikes deal 100, 50, 25 and 12.5. Strike index 0
        /// passes bounce 0 to Blast, which plays no sound, because the caller has already played
        /// the full sound for the first hit.
        /// </summary>
        private IEnumerator Chain(Player player, Character current,
            float damage, float keep, int bounces, float range)
        {
            HashSet<Character> struck = new HashSet<Character>();
            Flight flight = new Flight();
            // Enemies already struck stay eligible: Nearest only prefers fresh ones. With two
            // enemies in range, the chain alternates between them until the bounces run out.
            for (int i = 0; i <= bounces; i++)
            {
                if (current == null || player == null)
                    yield break;
                struck.Add(current);
                Strike(player, current, damage, i);
                damage *= keep;
                // Skips the search and flight after the final strike.
                if (i >= bounces)
                    break;

                Character next = Nearest(player, current, current.GetCenterPoint(), struck, range);
                if (next == null)
                    break;
                flight.Target = next;
                // Travel may replace the target or clear it. A null target ends the loop at the
                // next pass.
                yield return Travel(player, current.GetCenterPoint(), flight, struck, range);
                current = flight.Target;
            }
        }

        // Travels toward a target that can move or die while the ball is in the air.
        private class Flight
        {
            /// <summary>
            /// Held in a class so the Travel iterator can hand back a changed target, since
            /// iterator methods cannot take ref or out parameters.
            /// </summary>
            public Character Target;
        }

        /// <summary>
        /// Homes on the target's centre each frame and arrives once the remaining distance fits
        /// within one frame's step. Flight is capped at 3 seconds of accumulated frame time. If the
        /// cap is reached, the target stays set and Chain strikes it anyway.
        /// </summary>
        private IEnumerator Travel(Player player, Vector3 from, Flight flight, HashSet<Character> struck, float range)
        {
            GameObject ball = LightningOrb.Create(from);
            // An id of 0 stands for a flight that was never announced, and it is still passed to
            // AnnounceEnd.
            int orbId = flight.Target != null
                ? ChainOrbLook.AnnounceHoming(player, from, flight.Target, Speed)
                : 0;
            Vector3 pos = from;
            int retargets = 0;
            float t = 0f;
            while (t < 3f)
            {
                if (flight.Target == null || flight.Target.IsDead())
                {
                    // The post-increment allows three retargets. Passing null as the excluded
                    // character lets the search pick any enemy near the ball's current position,
                    // struck ones included.
                    flight.Target = retargets++ < 3 && player != null
                        ? Nearest(player, null, pos, struck, range) : null;
                    if (flight.Target == null)
                        break;
                }
                Vector3 to = flight.Target.GetCenterPoint() - pos;
                float step = Speed * Time.deltaTime;
                if (to.magnitude <= step)
                    break;
                pos += to.normalized * step;
                if (ball != null)
                {
                    ball.transform.position = pos;
                    ball.transform.rotation = Quaternion.LookRotation(to);
                }
                yield return null;
                t += Time.deltaTime;
            }
            // A target that died after the last check is cleared, so the chain stops rather than
            // striking a corpse.
            if (flight.Target != null && flight.Target.IsDead())
                flight.Target = null;
            if (ball != null)
                UnityEngine.Object.Destroy(ball);
            ChainOrbLook.AnnounceEnd(orbId, pos);
        }

        // Static details - quiet, so they don't add to a room full of strikes.
        private void Blast(Vector3 at, int bounce)
        {
            // The quiet scope covers only the visual impact effect; the sounds below play
            // normally.
            using (Fx.Hush())
                MageFx.Impact("StaffLightning", at, 1f);
            if (bounce < 0)
            {
                // The first strike is the spell itself - Lightning Bolt's own sound, at full volume.
                SpellSounds.Play("zallarex_lightningbolt", at, 1.4f, 1f, 55f);
            }
            else if (bounce > 0)
            {
                // Every further bounce is only a crack, higher up than the one before.
                float pitch = 1f + Mathf.Max(0f, _pitchStep.Value) / 100f * Mathf.Min(bounce, 8);
                // With a 3% step, bounce 5 plays at 1 + 0.03·5 = 1.15, and any bounce past 8 stays
                // at 1.24. Bounce 0 plays nothing.
                SpellSounds.Play("zallarex_chainlightning_crack", at,
                    Mathf.Clamp(_bounceVolume.Value, 0f, 2f), pitch, 55f);
            }
        }

        /// <summary>
        /// Distance is measured from the point to the character's transform minus its radius, so
        /// large creatures count from their edge. Only enemies strictly closer than within qualify,
        /// and the result is null when none do.
        /// </summary>
        private static Character NearestTo(Player p, Vector3 point, float within)
        {
            Character found = null;
            float best = within;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch == p || ch.IsDead() || !IsEnemy(ch))
                    continue;
                float d = Vector3.Distance(point, ch.transform.position) - ch.GetRadius();
                if (d < best)
                {
                    best = d;
                    found = ch;
                }
            }
            return found;
        }

        /// <summary>
        /// Finds two bests in one pass: the nearest enemy of any kind and the nearest not yet
        /// struck, both strictly inside range and excluding the caster and from. The unstruck one
        /// wins. If A (struck) is 3 m away and B (fresh) 9 m, B is returned, and A only when no
        /// fresh enemy is in range.
        /// </summary>
        private static Character Nearest(Player p, Character from, Vector3 at,
            HashSet<Character> struck, float range)
        {
            Character fresh = null;
            Character any = null;
            float best = range;
            float bestAny = range;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (ch == null || ch == p || ch == from || ch.IsDead() || !IsEnemy(ch))
                    continue;
                // Measured from the centre point minus radius, unlike NearestTo, which uses the
                // transform position.
                float d = Vector3.Distance(at, ch.GetCenterPoint()) - ch.GetRadius();
                if (d < bestAny)
                {
                    bestAny = d;
                    any = ch;
                }
                if (struck.Contains(ch))
                    continue;
                if (d < best)
                {
                    best = d;
                    fresh = ch;
                }
            }
            return fresh ?? any;
        }

        /// <summary>
        /// Deals pure lightning damage tied to ElementalMagic and marked ranged, with the player as
        /// attacker, then plays the visuals and sound for this bounce index.
        /// </summary>
        private void Strike(Player p, Character target, float damage, int bounce)
        {
            HitData hit = new HitData();
            hit.m_skill = Skills.SkillType.ElementalMagic;
            hit.m_damage.m_lightning = damage;
            hit.m_point = target.GetCenterPoint();
            hit.m_ranged = true;
            hit.SetAttacker(p);
            SpellHit(target, hit, SpellPower.Share(InternalName), InternalName);
            Blast(hit.m_point, bounce);
        }

        public override bool CanExecute() => Player.m_localPlayer != null;

        // Casting it from gear: the first hit is taken on the point, the rest chain out
        // exactly as for a cast spell. The damage is the rank's damage straight away.
        internal void CastFromGear(Player p, Character first, int rank)
        {
            // Returns early on a missing caster or an invalid first target. No cost or cooldown is
            // applied on this path.
            if (p == null || first == null || first.IsDead())
                return;
            // The rank is clamped to 1..MaxLevel, so a positive level always reaches the
            // interpolation helpers.
            int r = Mathf.Clamp(rank, 1, Mathf.Max(1, _definition.MaxLevel.Value));
            float damage = ZallarexUtils.CalculateSkillValue(this, r);
            float keep = Mathf.Clamp(_falloff.Value, 0f, 1000f) / 100f;
            int bounces = Mathf.Max(0, JumpsAt(r));
            float range = Mathf.Max(1f, RangeAt(r));
            // Plays the full first-hit sound here, because Chain's opening strike is silent.
            Blast(first.GetCenterPoint(), -1);
            Plugin.Instance.StartCoroutine(
                Chain(p, first, damage, keep, bounces, range));
        }

        public override string GetSpecialTags() => "<color=#7ec8ff>Projectile, Lightning Damage, Bounces Between Enemies</color>";

        public override string BuildDescription()
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder next = new StringBuilder();
            sb.AppendLine(Localization.instance.Localize(Description));
            sb.AppendLine();
            AppendStat(sb, next, "Damage Per Strike", l => ZallarexUtils.CalculateSkillValue(this, l));
            AppendPowerCalc(sb, ZallarexUtils.CalculateSkillValue(this, CurrentLevel), "Per Strike");
            AppendStat(sb, next, "Bounces", l => JumpsAt(l));
            AppendStat(sb, next, "Bounce Range", l => RangeAt(l), "m");
            // The wording depends on whether the falloff percentage is at least 100.
            sb.AppendLine(_falloff.Value >= 100f
                ? "Every bounce hits at full damage. Can strike the same enemy again."
                : "Each bounce: " + Fmt(_falloff.Value) + "% of the previous strike. Can strike the same enemy again.");
            AppendStat(sb, next, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
            AppendStat(sb, next, "Eitr Cost", l => ZallarexUtils.CalculateSkillManacost(this, l));
            return FinishDescription(sb, next);
        }

        /// <summary>
        /// Includes character and hitbox layers so the cast meets creatures, and terrain, static
        /// and piece layers so it stops on the world.
        /// </summary>
        private static readonly int AimMask = LayerMask.GetMask("Default", "static_solid",
            "Default_small", "piece", "terrain", "character", "character_net",
            "character_ghost", "hitbox", "vehicle");
    }

    // A ball of lightning: a blue core, a tail of zigzag segments hanging behind it,
    // and a handful of arcs crawling over its surface.
    internal sealed class LightningOrb : MonoBehaviour
    {
        /// <summary>
        /// The core and the bright lines use White; the tail glow uses the translucent Blue.
        /// </summary>
        private static readonly Color White = new Color(0.92f, 0.97f, 1f, 1f);
        private static readonly Color Blue = new Color(0.45f, 0.7f, 1f, 0.55f);

        private const int Arcs = 5;
        private readonly List<LineRenderer> _arcs = new List<LineRenderer>();
        private LineRenderer _tail;
        private LineRenderer _tailGlow;
        private Transform _core;
        private Transform _halo;
        private Light _light;
        /// <summary>
        /// Recent ball positions, oldest first, capped at TailPoints entries.
        /// </summary>
        private readonly List<Vector3> _history = new List<Vector3>();
        /// <summary>
        /// Both timers start at zero, so the first Update samples and reshapes at once.
        /// </summary>
        private float _reshape;
        private float _sample;
        private const int TailPoints = 10;

        /// <summary>
        /// The caller owns the returned object and must destroy it, as Fly and Travel do.
        /// </summary>
        internal static GameObject Create(Vector3 at)
        {
            GameObject go = new GameObject("ZallaRex_LightningOrb");
            go.transform.position = at;
            go.AddComponent<LightningOrb>().Build();
            return go;
        }

        private void Build()
        {
            _core = ZallaRex.Paladin.PalVisuals.Quad("core",
                ZallaRex.Paladin.PalVisuals.GlowMaterial("pal_mote.png", White), transform).transform;
            _halo = ZallaRex.Paladin.PalVisuals.Quad("halo",
                ZallaRex.Paladin.PalVisuals.GlowMaterial("pal_mote.png", new Color(0.35f, 0.6f, 1f)), transform).transform;

            // The arcs use local space so they ride along with the ball.
            for (int i = 0; i < Arcs; i++)
                _arcs.Add(Line("arc", 0.045f, White, false));
            // The tail lines use world space so their points stay put as the ball moves away.
            _tailGlow = Line("tailGlow", 0.32f, Blue, true);
            _tail = Line("tail", 0.08f, White, true);

            _light = ZallaRex.Paladin.PalVisuals.AddLight(gameObject, 6f, 2.2f);
            if (_light != null)
                _light.color = new Color(0.55f, 0.75f, 1f);

            // Seeds the history with the spawn point so the tail has a point before the first
            // sample.
            _history.Add(transform.position);
            Reshape();
        }

        private LineRenderer Line(string name, float width, Color c, bool world)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = ZallaRex.Warrior.SpeedLines.GetMaterial();
            lr.useWorldSpace = world;
            lr.widthMultiplier = width;
            lr.startColor = c;
            // World-space tails fade to full transparency at their old end, while the arcs keep
            // 40% of their alpha.
            lr.endColor = new Color(c.r, c.g, c.b, world ? 0f : c.a * 0.4f);
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.alignment = LineAlignment.View;
            return lr;
        }

        /// <summary>
        /// Each arc runs in five points from the centre to a random tip 0.5–1.1 m out, and only its
        /// three inner points are jittered. The tail reads the history newest-first: point 0 sits
        /// exactly on the ball and the older points are jittered by up to 0.22 m.
        /// </summary>
        private void Reshape()
        {
            foreach (LineRenderer lr in _arcs)
            {
                Vector3 tip = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.5f, 1.1f);
                lr.positionCount = 5;
                for (int j = 0; j < 5; j++)
                {
                    float t = j / 4f;
                    Vector3 p = tip * t;
                    if (j > 0 && j < 4)
                        p += UnityEngine.Random.insideUnitSphere * 0.18f;
                    lr.SetPosition(j, p);
                }
            }
            int n = _history.Count;
            foreach (LineRenderer lr in new[] { _tail, _tailGlow })
            {
                lr.positionCount = n;
                for (int j = 0; j < n; j++)
                {
                    Vector3 p = _history[n - 1 - j];
                    if (j > 0)
                        p += UnityEngine.Random.insideUnitSphere * 0.22f;
                    lr.SetPosition(j, j == 0 ? transform.position : p);
                }
            }
        }

        /// <summary>
        /// Samples a position every 0.025 s and keeps at most 10, roughly a quarter second of
        /// trail, and reshapes every 0.045 s. Between reshapes only the tail's head follows the
        /// ball, so the crackle holds its shape without lagging. A fresh 0.8–1.2 flicker factor
        /// scales the core, halo and light every frame.
        /// </summary>
        private void Update()
        {
            _sample -= Time.deltaTime;
            if (_sample <= 0f)
            {
                _sample = 0.025f;
                _history.Add(transform.position);
                if (_history.Count > TailPoints)
                    _history.RemoveAt(0);
            }

            _reshape -= Time.deltaTime;
            if (_reshape <= 0f)
            {
                _reshape = 0.045f;
                Reshape();
            }
            else if (_tail != null && _tail.positionCount > 0)
            {
                _tail.SetPosition(0, transform.position);
                _tailGlow.SetPosition(0, transform.position);
            }

            Camera cam = Camera.main;
            float s = UnityEngine.Random.Range(0.8f, 1.2f);
            if (_core != null)
            {
                _core.localScale = Vector3.one * 0.55f * s;
                if (cam != null)
                    _core.rotation = Quaternion.LookRotation(_core.position - cam.transform.position);
            }
            if (_halo != null)
            {
                _halo.localScale = Vector3.one * 1.4f * s;
                if (cam != null)
                    _halo.rotation = Quaternion.LookRotation(_halo.position - cam.transform.position);
            }
            if (_light != null)
                _light.intensity = 2.2f * s;
        }
    }

    // A streak between two points, crackling a little while it fades.
    internal sealed class ChainBolt : MonoBehaviour
    {
        private LineRenderer _core;
        private LineRenderer _glow;
        private List<Vector3> _points;
        private float _age;
        private float _reshape;
        /// <summary>
        /// Seconds until the streak has shrunk to zero width and destroys itself.
        /// </summary>
        private const float Life = 0.35f;

        /// <summary>
        /// Needs at least two points and copies the list, so later changes by the caller do not
        /// reach the bolt.
        /// </summary>
        public static void Draw(List<Vector3> points)
        {
            if (points == null || points.Count < 2)
                return;
            GameObject go = new GameObject("ZallaRex_ChainLightning");
            ChainBolt bolt = go.AddComponent<ChainBolt>();
            bolt._points = new List<Vector3>(points);
            bolt._core = MakeLine(go, "core", 0.07f, new Color(0.95f, 0.98f, 1f, 1f));
            bolt._glow = MakeLine(go, "glow", 0.28f, new Color(0.45f, 0.7f, 1f, 0.45f));
            bolt.Reshape();
        }

        private static LineRenderer MakeLine(GameObject parent, string name, float width, Color color)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.sharedMaterial = ZallaRex.Warrior.SpeedLines.GetMaterial();
            lr.useWorldSpace = true;
            lr.widthMultiplier = width;
            lr.startColor = color;
            lr.endColor = color;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 2;
            lr.alignment = LineAlignment.View;
            return lr;
        }

        /// <summary>
        /// Cuts each segment into about one point per 0.8 m, clamped to 3–24. A 4 m segment gives
        /// ceil(5) = 5 points, at t = 0, 0.2, 0.4, 0.6 and 0.8. The final point is appended after
        /// the loop, since no segment emits t = 1.
        /// </summary>
        private void Reshape()
        {
            List<Vector3> pts = new List<Vector3>();
            for (int i = 0; i < _points.Count - 1; i++)
            {
                Vector3 a = _points[i];
                Vector3 b = _points[i + 1];
                int steps = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(a, b) / 0.8f), 3, 24);
                for (int j = 0; j < steps; j++)
                {
                    float t = (float)j / steps;
                    Vector3 p = Vector3.Lerp(a, b, t);
                    // Jag at the segments, not the two ends - enemies get hit dead on.
                    if (j > 0)
                        p += UnityEngine.Random.insideUnitSphere * 0.35f;
                    pts.Add(p);
                }
            }
            pts.Add(_points[_points.Count - 1]);
            foreach (LineRenderer lr in new[] { _core, _glow })
            {
                if (lr == null)
                    continue;
                lr.positionCount = pts.Count;
                lr.SetPositions(pts.ToArray());
            }
        }

        /// <summary>
        /// Rebuilds the jagged path every 0.06 s and narrows both lines linearly to zero over Life.
        /// At 0.175 s the core is 0.035 wide.
        /// </summary>
        private void Update()
        {
            _age += Time.deltaTime;
            _reshape -= Time.deltaTime;
            if (_reshape <= 0f)
            {
                _reshape = 0.06f;
                Reshape();
            }

            float k = Mathf.Clamp01(1f - _age / Life);
            if (_core != null)
                _core.widthMultiplier = 0.07f * k;
            if (_glow != null)
                _glow.widthMultiplier = 0.28f * k;
            if (_age >= Life)
                UnityEngine.Object.Destroy(gameObject);
        }
    }
}
