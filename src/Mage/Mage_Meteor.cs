/*
 * Provides a targeted meteor skill that is locked until the player has a saved rank for TalentId.
 * Execute runs MageAim; when it returns a point, the callback plays the release animation, starts
 * the cooldown and schedules either one Fall or a shower of smaller, staggered Falls. Each Fall
 * broadcasts a MeteorFall package, times the falling sound, waits the fall time, then deals area
 * damage from this client. ShowFall is the local entry point for the visual: FallLook flies an
 * enlarged fireball to the target, rings it with impact bursts, and hands off to MeteorFlash.
 * MeteorFlash fades a light and widens a shockwave ring over 0.6 s, then destroys itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ZallaRex.AnimationHelpers;
using ZallaRex.Paladin;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ZallaRex.Mage
{
    /// <summary>
    /// Call a burning meteor down on a chosen spot. It falls from above and bursts into fire where
    /// it lands, followed by a short flash and shockwave ring.
    /// </summary>
    public sealed class Mage_Meteor : MageSkill
    {
        public const string InternalName = "Mage_Meteor";

        // Talent-only: learned from the Meteor talent.
        internal const string TalentId = "MF_MeteorSpell";
        /// <summary>
        /// Rank is 0 unless Owner exists, is the current Progress owner and has a saved talent rank
        /// above 0. Otherwise the rank follows the player's level, never below 1, plus any
        /// EpicLootStats bonus; the talent rank itself only unlocks the skill.
        /// </summary>
        public override int Level
        {
            get
            {
                if (Owner == null || Progress.Current != Owner || Talents.SavedRank(Owner, TalentId) <= 0)
                    return 0;
                return Mathf.Max(1, ZallarexUtils.RankAt(this, Progress.Level(Owner))) + EpicLootStats.RankBonus(Key);
            }
        }
        public override bool FromTalent => true;
        public override string LockedText => "Learn it from the Meteor talent (Pyromancer tree)";
        private readonly ConfigEntry<float> _castRange;
        private readonly ConfigEntry<float> _delay;

        public Mage_Meteor()
            : base(InternalName, "Meteor",
                "Hold to aim, release to call a burning meteor down on the marked spot. It crashes down a moment later, blasting every enemy nearby. Right-click while aiming to cancel.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Fire Damage", 200f, "Fire damage to each enemy in the blast (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Fire Damage", 581f, "Fire damage to each enemy in the blast (Max Lvl)");
            _definition.MinLvlAoE = Cfg("MIN Lvl Blast Radius (m)", 6, "Blast radius (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Blast Radius (m)", 12, "Blast radius (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Eitr Cost", 90f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Eitr Cost", 110f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 45f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 30f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 42, "Required Level");
            _castRange = Cfg("Cast Range (m)", 40f, "How far away you can call the meteor.");
            _delay = Cfg("Fall Time (s)", 1f, "Seconds between casting and the meteor landing.");

            // The release animation plays when the aim ends; there is no separate cast animation time.
            SetReleaseAnimation("MagicAttackCall1H01_L");
            // No cast-time animation runs; PlayRelease in the aim callback plays the release
            // animation instead.
            _definition.AnimationTime = 0f;
        }

        public override Color SkillColor => new Color(1f, 0.35f, 0.1f);

        /// <summary>
        /// Casting is refused while ZallarexUtils.InWater() is true.
        /// </summary>
        public override bool CanExecute()
            => Player.m_localPlayer != null && !ZallarexUtils.InWater();

        public override void Execute(Func<bool> stopCondition)
        {
            var p = Player.m_localPlayer;
            if (p == null)
                return;

            // The aim marker uses the range-scaled cast distance and the current blast radius; the
            // delegate receives the chosen point.
            Plugin.Instance.StartCoroutine(MageAim.Run(p, WithRange(_castRange.Value), ZallarexUtils.CalculateSkillAoe(this), new Color(1f, 0.45f, 0.15f), stopCondition, Caster.Defer(), delegate(Vector3 target)
            {
                PlayRelease(p);
                // The cooldown starts only once a point is chosen. The meteorcdadd stat is clamped
                // to 0, so a negative value cannot shorten the cooldown.
                StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, excludeGreenUpgrades: false) + Mathf.Max(0f, Talents.Stat("meteorcdadd")));

                float dmg = ZallarexUtils.CalculateSkillValue(this);
                float radius = ZallarexUtils.CalculateSkillAoe(this);
                // Fall time never drops below ShowerGap (0.2 s), even if the config is set to 0.
                float delay = Mathf.Max(ShowerGap, _delay.Value);
                // meteorshower is a percentage of full damage for each small meteor; 0 or less
                // means one full meteor.
                float size = Talents.Stat("meteorshower");

                // Meteor Shower: instead of one meteor, call down many smaller ones at random spots
                // around the mark, each dealing a share of the damage in half the blast radius.
                // Ragnarök adds extra meteors to the shower.
                if (size <= 0f)
                {
                    Plugin.Instance.StartCoroutine(Fall(target, dmg, radius, delay));
                    return;
                }
                // With an ExtraLow of 5, the count is 10 + 5 to 10, so 15 to 20 meteors.
                int count = ShowerCount + ExtraMeteors();
                for (int i = 0; i < count; i++)
                {
                    // Spots fall within 85% of the blast radius, so within 10.2 m for a 12 m
                    // radius.
                    var spot = Random.insideUnitCircle * radius * 0.85f;
                    var point = target + new Vector3(spot.x, 0f, spot.y);
                    // A ray cast from 20 m above and reaching 40 m down drops the spot onto the
                    // ground; when nothing is hit, the spot keeps the mark's height.
                    if (Physics.Raycast(point + Vector3.up * 20f, Vector3.down, out var hit, 40f, GroundMask))
                        point = hit.point;
                    // Each small meteor deals dmg × size / 100 (581 at 40% gives 232.4) in half
                    // the radius, at 0.45 volume. Starts are staggered i × 0.2 s, so ten meteors
                    // begin over 1.8 s.
                    Plugin.Instance.StartCoroutine(Fall(point, dmg * size / 100f, radius * ShowerRadius, delay, 0.45f, i * ShowerGap));
                }
            }));
        }

        // Plays a sound at a point after a wait.
        private static IEnumerator DelayedSound(string name, Vector3 at, float wait, float volume)
        {
            yield return new WaitForSeconds(wait);
            SpellSounds.Play(name, at, volume, 1f, 90f);
        }

        /// <summary>
        /// Also used in FallLook as the minimum number of ring bursts.
        /// </summary>
        internal const int ShowerCount = 10;
        internal const float ShowerRadius = 0.5f;
        internal const float ShowerGap = 0.2f;

        /// <summary>
        /// Ragnarök: how many extra meteors the shower calls down — 5-10 at rank 1, 10-15 at rank 2,
        /// 15-20 at rank 3, rolled fresh each cast.
        /// </summary>
        internal const string RagnarokId = "MF_Ragnarok";
        /// <summary>
        /// Width of the random extra range; Random.Range with ints excludes its upper bound, hence
        /// the +1 below.
        /// </summary>
        private const int RagnarokSpread = 5;

        /// <summary>
        /// The meteorextra stat is rounded to a whole count; both the cast and the tooltip use it.
        /// </summary>
        private static int ExtraLow => Mathf.RoundToInt(Talents.Stat("meteorextra"));

        // The extra count for the next cast: a fresh random number every time, like every shower.
        private static int ExtraMeteors()
        {
            int low = ExtraLow;
            // For low 10, this returns 10 to 15 inclusive; 0 or less adds nothing.
            return low <= 0 ? 0 : Random.Range(low, low + RagnarokSpread + 1);
        }

        // Ragnarök tooltip text: the numbers for the current rank, plus the next rank's while one is left.
        internal static string RagnarokText(int rank)
        {
            // Rank r reads 5r to 5r+5 extra meteors and a cooldown 5r seconds longer; rank 2 reads
            // 10 to 15 and 10 s.
            string Line(int r) => $"Meteor Shower calls down {5 * r} to {5 * r + RagnarokSpread} more meteors (a random number each cast), "
                                + $"but Meteor's cooldown is {5 * r} seconds longer.";
            // Rank 0 shows the rank-1 text; a next-rank line is added only for ranks 1 and 2.
            string text = Line(Mathf.Max(1, rank));
            if (rank > 0 && rank < 3)
                text += $"\n\n<color=#9a9a9a>Next rank:</color> {Line(rank + 1)}";
            return text;
        }

        // One meteor: waits its turn, sends the fall visual to every player, plays the fall and
        // impact sounds and hits everything in the blast when it lands.
        private static IEnumerator Fall(Vector3 target, float dmg, float radius, float delay, float volume = 1f, float wait = 0f)
        {
            if (wait > 0f)
                yield return new WaitForSeconds(wait);
            // The start is 35 m up and up to 6 m off each horizontal axis, so the meteor falls at
            // a slant.
            var start = target + new Vector3(Random.Range(-6f, 6f), 35f, Random.Range(-6f, 6f));

            // Every player sees the meteor fall.
            var pkg = new ZPackage();
            // Field order is id, start, target, radius, delay; the reader has to use this same
            // order.
            pkg.Write((int)PalVisuals.PalMsg.MeteorFall);
            pkg.Write(start);
            pkg.Write(target);
            pkg.Write(radius);
            pkg.Write(delay);
            PalVisuals.SendPackage(pkg);

            const float fallSoundLength = 1.68f;
            // The fall sound lasts 1.68 s. A longer delay starts it late so it ends at landing (2
            // s starts it after 0.32 s); a shorter delay plays it at once.
            if (delay >= fallSoundLength)
                Plugin.Instance.StartCoroutine(DelayedSound("zallarex_meteor_fall", target, delay - fallSoundLength, volume));
            else
                SpellSounds.Play("zallarex_meteor_fall", target, volume);
            yield return new WaitForSeconds(delay);

            SpellSounds.Play("zallarex_meteor_impact", target, volume, range: 100f);
            // Damage is dealt here after the delay and does not depend on whether the visual ran.
            HitArea(target, radius, dmg, 0f, 0f, 60f, SpellPower.Share(InternalName));
        }

        // The local fall visual: a large burning rock drops from above and fire erupts from the
        // ground the moment it lands.
        internal static void ShowFall(Vector3 start, Vector3 target, float radius, float delay)
        {
            // Without a Plugin instance there is nothing to run the coroutine, so no visual is
            // shown.
            if (Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(FallLook(start, target, radius, delay));
        }

        private static IEnumerator FallLook(Vector3 start, Vector3 target, float radius, float delay)
        {
            // MageFx.Visual may return null, so every later use of the rock checks for it.
            var rock = MageFx.Visual("StaffFireball", start, Quaternion.LookRotation(target - start));
            if (rock != null)
                rock.transform.localScale *= 8f;
            Light glow = null;
            if (rock != null)
            {
                glow = PalVisuals.AddLight(rock, 25f, 3f);
                if (glow != null)
                    glow.color = new Color(1f, 0.5f, 0.15f);
            }

            // Position follows elapsed time over delay; the loop stops as t reaches delay, so the
            // rock can stop just short before it is destroyed.
            for (float t = 0f; t < delay; t += Time.deltaTime)
            {
                if (rock != null)
                    rock.transform.position = Vector3.Lerp(start, target, t / delay);
                yield return null;
            }
            if (rock != null)
                UnityEngine.Object.Destroy(rock);

            using (Fx.Hush())
            {
                MageFx.Impact("StaffFireball", target + Vector3.up * 0.5f, 3.0f, true);
                // Burst count is the rounded radius clamped to 10 to 24: a 6 m or 3 m radius gives
                // 10 bursts, a 12 m radius 12.
                int burst = Mathf.Clamp(Mathf.RoundToInt(radius), ShowerCount, 24);
                for (int i = 0; i < burst; i++)
                {
                    // Angles are evenly spaced around the circle; each burst lands at 45–80% of
                    // the radius, put on the ground when ZoneSystem exists.
                    float a = (i * Mathf.PI * 2f) / burst;
                    var p = target + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius * Random.Range(0.45f, 0.8f);
                    if (ZoneSystem.instance != null)
                        p.y = ZoneSystem.instance.GetGroundHeight(p);
                    MageFx.Impact("StaffFireball", p + Vector3.up * 0.3f, 1.6f, true);
                }
                MageFx.FireCrash(target, true);
            }
            // The flash is created after the bursts and runs on its own object, independent of
            // this coroutine.
            MeteorFlash.Create(target, radius);
        }

        public override string GetSpecialTags()
        {
            return "<color=#ffae5a>Targeted, Fire Damage, Area, Knockback</color>";
        }

        public override string BuildDescription()
        {
            var d = Describe("Fire Damage", aoeLabel: "Blast Radius");
            float size = Talents.Stat("meteorshower");
            if (size > 0f)
            {
                int extra = ExtraLow;
                // With 5 extra meteors this reads "15-20"; with none, just "10".
                string range = extra > 0 ? $"{ShowerCount + extra}-{ShowerCount + extra + RagnarokSpread}" : ShowerCount.ToString();
                d = d + $"\n<color=#ffae5a>Meteor Shower: {range} meteors scattered over the area, each dealing {MageSkill.Fmt(ZallarexUtils.CalculateSkillValue(this) * size / 100f)} fire damage ({size:0}%) in a {MageSkill.Fmt(ZallarexUtils.CalculateSkillAoe(this) * ShowerRadius)}m blast</color>";
            }
            float cd = Talents.Stat("meteorcdadd");
            return cd > 0f ? d + $"\n<color=#ffae5a>Ragnarök: cooldown {cd:0}s longer</color>" : d;
        }
        /// <summary>
        /// Layers the shower raycast treats as ground.
        /// </summary>
        private static readonly int GroundMask = LayerMask.GetMask("terrain", "Default", "piece", "static_solid");
    }

    /// <summary>Detonation visual: a light pulse and a shockwave ring over where the meteor lands.</summary>
    internal sealed class MeteorFlash : MonoBehaviour
    {
        private Light _light;
        private Transform _ring;
        private Material _mat;
        private float _radius;
        private float _age;

        /// <summary>
        /// Builds a standalone flash object; Update then animates it and destroys it.
        /// </summary>
        internal static void Create(Vector3 at, float radius)
        {
            var go = new GameObject("ZallaRex_MeteorFlash");
            // The light sits a little above the landing spot; the ring lies flat just above the ground.
            go.transform.position = at + Vector3.up * 2f;
            var f = go.AddComponent<MeteorFlash>();
            f._radius = radius;
            // The light's range scales with the blast, 4 × radius, starting at intensity 8.
            f._light = PalVisuals.AddLight(go, radius * 4f, 8f);
            if (f._light != null)
                f._light.color = new Color(1f, 0.55f, 0.2f);
            f._mat = PalVisuals.GlowMaterial("pal_ring.png", new Color(1f, 0.5f, 0.15f));
            f._ring = PalVisuals.Quad("shock", f._mat).transform;
            // The ring sits 0.3 m above ground height at the landing point, or above at.y when
            // there is no ZoneSystem.
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
            f._ring.position = new Vector3(at.x, ground + 0.3f, at.z);
            f._ring.rotation = Quaternion.LookRotation(Vector3.down);
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // t rises from 0 to 1 over 0.6 s and drives both the light fade and the ring.
            float t = Mathf.Clamp01(_age / 0.6f);
            if (_light != null)
                _light.intensity = 8f * (1f - t);
            if (_ring != null)
            {
                // Ease-out growth from 1 to 3 × radius: at t = 0.5 the factor is 0.75, so a 12 m
                // blast gives a ring scale of 27.25.
                _ring.localScale = Vector3.one * Mathf.Lerp(1f, _radius * 3f, 1f - (1f - t) * (1f - t));
                PalVisuals.SetColor(_mat, new Color(1f, 0.5f, 0.15f) * 1.6f * (1f - t));
            }
            if (_age >= 0.6f)
            {
                // The ring is its own object, created apart from this one, so it is destroyed
                // separately.
                if (_ring != null) Destroy(_ring.gameObject);
                Destroy(gameObject);
            }
        }
    }
}
