/*
 * Implements a targeted Mage skill: the player holds to aim at a spot, and on release a fire
 * tornado is spawned there through FireTornadoController. Execute starts the Aim coroutine with a
 * deferred cast ticket. Each frame, Aim moves a range circle and a target marker until the hold
 * ends. It then either cancels the ticket or starts the cooldown, copies clamped config values
 * onto the controller type, spawns the tornado and commits the ticket. RangeAt, ChopAt and TierAt
 * turn a rank into a value, and BuildDescription reuses them for the tooltip.
 */
using BepInEx.Configuration;
using ZallaRex.Paladin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// Fire Tornado: aim at a marked spot and a fire whirl rises there. It burns everything
    /// inside and drags it toward the centre, and it stays put for its duration.
    ///
    /// The spinning column is a stack of fire whirls in this skill's colour, and its loop sounds
    /// play for as long as the tornado lasts. The damage radius is untouched: the visual
    /// multiplier only changes the drawing.
    public sealed class Mage_FireTornado : MageSkill
    {
        /// <summary>
        /// Passed as the first argument to the base constructor.
        /// </summary>
        public const string InternalName = "Mage_FireTornado";

        /// <summary>
        /// Cast range is interpolated between these two entries by RangeAt.
        /// </summary>
        private readonly ConfigEntry<float> _minRange;
        private readonly ConfigEntry<float> _maxRange;
        /// <summary>
        /// Read through Mathf.Max(0.2f, ...) wherever it is used, so smaller configured values act
        /// as 0.2.
        /// </summary>
        private readonly ConfigEntry<float> _tick;
        /// <summary>
        /// Floored at 0 before it reaches Spawn, so negative values give no pull rather than a
        /// push.
        /// </summary>
        private readonly ConfigEntry<float> _pull;
        /// <summary>
        /// Chop damage is interpolated between this entry and the next by ChopAt.
        /// </summary>
        private readonly ConfigEntry<float> _minChop;
        private readonly ConfigEntry<float> _maxChop;
        /// <summary>
        /// When false, Spawn receives a chop damage of 0.
        /// </summary>
        private readonly ConfigEntry<bool> _hitTrees;
        private readonly ConfigEntry<float> _visualScale;
        private readonly ConfigEntry<float> _spinSpeed;
        private readonly ConfigEntry<float> _layerSpacing;
        private readonly ConfigEntry<float> _baseRadius;
        private readonly ConfigEntry<float> _refire;
        private readonly ConfigEntry<float> _bottomWidth;
        private readonly ConfigEntry<float> _topWidth;
        private readonly ConfigEntry<int> _layers;
        private readonly ConfigEntry<string> _color;
        private readonly ConfigEntry<string> _sounds;
        private readonly ConfigEntry<string> _castSound;
        /// <summary>
        /// Parsed by TierAt on every call, so edits take effect on the next cast or tooltip.
        /// </summary>
        private readonly ConfigEntry<string> _tierByRank;

        /// <summary>
        /// Manacost and cooldown fall as the rank rises (135 to 90 eitr, 60 s to 40 s), while
        /// damage, duration, radius and range grow.
        /// </summary>
        public Mage_FireTornado() : base(InternalName, "Fire Tornado", "Hold to aim, release to raise a roaring tornado of fire at the marked spot. It burns every enemy caught inside and drags them toward its heart. Right-click while aiming to cancel.")
        {
            _definition.MinLvlValue = Cfg("MIN Lvl Fire Damage Per Second", 45f, "Fire damage per second to each enemy inside (Min Lvl)");
            _definition.MaxLvlValue = Cfg("MAX Lvl Fire Damage Per Second", 79f, "Fire damage per second to each enemy inside (Max Lvl)");
            _definition.MinLvlDuration = Cfg("MIN Lvl Duration", 6f, "How long the tornado lasts, in seconds (Min Lvl)");
            _definition.MaxLvlDuration = Cfg("MAX Lvl Duration", 8f, "How long the tornado lasts, in seconds (Max Lvl)");
            _definition.MinLvlAoE = Cfg("MIN Lvl Radius (m)", 5, "Tornado radius in meters (Min Lvl)");
            _definition.MaxLvlAoE = Cfg("MAX Lvl Radius (m)", 12, "Tornado radius in meters (Max Lvl)");
            _definition.MinLvlManacost = Cfg("MIN Lvl Manacost", 135f, "Eitr cost (Min Lvl)");
            _definition.MaxLvlManacost = Cfg("MAX Lvl Manacost", 90f, "Eitr cost (Max Lvl)");
            _definition.MinLvlCooldown = Cfg("MIN Lvl Cooldown", 60f, "Cooldown (Min Lvl)");
            _definition.MaxLvlCooldown = Cfg("MAX Lvl Cooldown", 40f, "Cooldown (Max Lvl)");
            _definition.MaxLevel = Cfg("Max Level", 10, "Max Skill Level");
            _definition.RequiredLevel = Cfg("Required Level To Learn", 55, "Required Level");
            _minRange = Cfg("MIN Lvl Cast Range (m)", 40f, "How far away you can place the tornado (Min Lvl)");
            _maxRange = Cfg("MAX Lvl Cast Range (m)", 60f, "How far away you can place the tornado (Max Lvl)");
            _tick = Cfg("Seconds Between Hits", 0.2f, "How often enemies inside are hit (per-second damage stays the same; never faster than 0.2).");
            _pull = Cfg("Pull Strength", 12f, "How hard enemies are dragged toward the centre each hit (0 = no pull).");
            _visualScale = Cfg("Visual Size Multiplier", 1f, "Makes the tornado's visuals bigger or smaller without changing its damage area (1 = matches the radius).");
            _layers = Cfg("Column Layers", 6, "How many fire whirls are stacked to form the column.");
            _layerSpacing = Cfg("Column Layer Gap", 0.35f, "Vertical gap between stacked whirls, as a fraction of a whirl's size.");
            _spinSpeed = Cfg("Spin Speed (degrees per second)", 720f, "How fast the whole column spins.");
            _baseRadius = Cfg("Whirl Natural Radius (m)", 7.0f, "The Fallen Valkyrie spin's natural size; each whirl is scaled by tornado radius / this. Raise it to make the tornado smaller, lower it to make it bigger.");
            _sounds = Cfg("Tornado Sounds", "sfx_fader_firewall_fireburst,sfx_fire_loop", "Sounds that loop while the tornado lasts (comma separated).");
            _castSound = Cfg("Tornado Cast Sound", "sfx_fader_firewall_start", "Sound played when the tornado forms (empty = none).");
            _refire = Cfg("Whirl Refire Interval (s)", 0.4f, "The spin is a short effect, so the stack is re-fired this often until the tornado ends.");
            _color = Cfg("Tornado Colour", "fire", "fire, frost, lightning, poison, spirit, blood, or a hex code like ff6a00.");
            _bottomWidth = Cfg("Column Bottom Width", 0.70f, "Width of the bottom whirl, as a share of the damage radius (was 0.55 before the column change).");
            _topWidth = Cfg("Column Top Width", 0.90f, "Width of the top whirl, as a share of the damage radius (was 1.15: the V shape). Close to the bottom width = a straight column.");
            _hitTrees = Cfg("Fells Trees", true, "The tornado chops trees and logs inside it. Its chopping power and the trees it can cut depend on its rank.");
            _minChop = Cfg("MIN Lvl Chop Damage Per Second", 20f, "Chop damage per second to trees and logs inside (Min Lvl)");
            _maxChop = Cfg("MAX Lvl Chop Damage Per Second", 80f, "Chop damage per second to trees and logs inside (Max Lvl)");
            _tierByRank = Cfg("Tree Tier By Rank", "1,1,2,2,2,3,3,3,4,4", "Axe tier the tornado counts as at each rank (comma separated, rank 1 first). 1 = flint (beech, fir, pine), 2 = bronze (also birch, oak), 3 = iron (also ancient trees), 4 = black metal (also Yggdrasil shoots).");

            SetReleaseAnimation("MagicAttackCall1H01_L");
            _definition.AnimationTime = 0f;
        }

        public override Color SkillColor => new(1f, 0.45f, 0.1f);
        public override CostType _costType => CostType.Eitr;

        /// <summary>
        /// Nothing is deferred when there is no local player. Otherwise the coroutine runs on the
        /// plugin instance, so it keeps going after Execute returns.
        /// </summary>
        public override void Execute(Func<bool> stopCondition)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Plugin.Instance.StartCoroutine(Aim(player, stopCondition, Caster.Defer()));
        }

        private IEnumerator Aim(Player p, Func<bool> held, CastTicket ticket)
        {
            // Range and radius are computed once when aiming starts and are not updated while
            // aiming; -1 selects the current Level, as RangeAt shows.
            float maxDistance = RangeAt(-1);
            float radius = ZallarexUtils.CalculateSkillAoe(this, -1);
            bool cancel = false;
            bool haveTarget = false;
            Vector3 target = Vector3.zero;
            GameObject rangeGo = AimVisuals.RangeCircle(p.transform.position, maxDistance);
            Material markerMat;
            // The marker diameter is twice the damage radius with a floor of 2 m, so a 5 m radius
            // gives a 10 m marker.
            GameObject markerGo = AimVisuals.Marker(SkillColor, out markerMat, Mathf.Max(2f, radius * 2f));
            // Stays hidden until the first ray hit.
            markerGo.SetActive(false);

            // Aiming ends when the hold condition turns false, the player is gone or the player
            // dies.
            while (held() && p != null && !p.IsDead())
            {
                // Right mouse down cancels on the frame it is pressed.
                if (ZInput.GetMouseButtonDown(1))
                {
                    cancel = true;
                    break;
                }
                // Keeps the range circle centred on the player as they move.
                if (rangeGo != null) rangeGo.transform.position = p.transform.position;

                // The ray reaches 10 m beyond the cast range (50 m for a 40 m range). Spots just
                // out of range therefore still show a marker, tinted red below.
                haveTarget = Physics.Raycast(ZallarexUtils.GetPerfectEyePosition(), p.GetLookDir(), out RaycastHit hit, maxDistance + 10f, AimMask) && hit.collider != null;
                if (haveTarget)
                {
                    target = hit.point;
                    markerGo.SetActive(true);
                    AimVisuals.Place(markerGo, target, hit.normal);
                    // Only horizontal distance counts, so a target high above or below the player
                    // is not penalised for height.
                    bool inRange = Utils.DistanceXZ(target, p.transform.position) <= maxDistance;
                    PalVisuals.SetColor(markerMat, inRange ? SkillColor : new Color(1f, 0.15f, 0.1f));
                }
                else
                {
                    markerGo.SetActive(false);
                }
                // Waits one frame before the next check.
                yield return null;
            }

            // Both visuals are destroyed before any outcome is checked, so every exit path removes
            // them.
            if (rangeGo != null) UnityEngine.Object.Destroy(rangeGo);
            if (markerGo != null) UnityEngine.Object.Destroy(markerGo);

            // On death or a missing player the ticket is cancelled with no message and no
            // cooldown.
            if (p == null || p.IsDead())
            {
                ticket?.Cancel();
                yield break;
            }
            // The result of the last frame decides: if the final ray missed, the cast fails even
            // though an earlier target is still stored. "Too far" is shown for a miss and for an
            // out-of-range spot, but not for a right-click cancel.
            if (cancel || !haveTarget || Utils.DistanceXZ(target, p.transform.position) > maxDistance)
            {
                ticket?.Cancel();
                if (!cancel) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#00FFFF>Too far</color>", 0, null, false, true);
                yield break;
            }
            // If the ticket was closed elsewhere, the cast ends without animation, cooldown or
            // spawn.
            if (ticket != null && ticket.Closed) yield break;

            // The cooldown starts before the tornado exists, so it begins at release.
            PlayRelease(p);
            StartCooldown(ZallarexUtils.CalculateSkillCooldown(this, -1));
            // These settings are assigned on the controller type before Spawn on every cast, so
            // each tornado uses the config as it stands at release. Each one is clamped to a fixed
            // range first.
            FireTornadoController.VisualScale = Mathf.Clamp(_visualScale.Value, 0.1f, 5f);
            FireTornadoController.Layers = Mathf.Clamp(_layers.Value, 1, 12);
            FireTornadoController.LayerSpacing = Mathf.Clamp(_layerSpacing.Value, 0.2f, 3f);
            FireTornadoController.SpinSpeed = _spinSpeed.Value;
            FireTornadoController.BaseRadius = Mathf.Max(0.5f, _baseRadius.Value);
            FireTornadoController.Refire = Mathf.Clamp(_refire.Value, 0.2f, 5f);
            FireTornadoController.Colour = _color.Value;
            FireTornadoController.BottomWidth = Mathf.Clamp(_bottomWidth.Value, 0.1f, 3f);
            FireTornadoController.TopWidth = Mathf.Clamp(_topWidth.Value, 0.1f, 3f);
            FireTornadoController.Sounds = _sounds.Value;
            FireTornadoController.CastSound = _castSound.Value;
            // Arguments: damage per second, duration, radius, tick interval (at least 0.2), pull
            // (at least 0), chop damage per second (0 when tree felling is off), and axe tier, the
            // last two taken at Level.
            FireTornadoController.Spawn(p, target, ZallarexUtils.CalculateSkillValue(this, -1), ZallarexUtils.CalculateSkillDuration(this, -1), radius,
                Mathf.Max(0.2f, _tick.Value), Mathf.Max(0f, _pull.Value),
                _hitTrees.Value ? ChopAt(Level) : 0f, TierAt(Level));
            // The ticket is committed only after a successful spawn.
            ticket?.Commit();
        }

        /// Chopping power by rank.
        private float ChopAt(int level)
        {
            // The upper bound is held at 2 or more so that InverseLerp never has equal ends;
            // levels below 1 count as 1.
            int max = Mathf.Max(2, MaxLevel);
            // With 20 to 80 chop damage and 10 ranks, rank 4 gives t = 3/9 and 40 chop damage per
            // second.
            return Mathf.Lerp(_minChop.Value, _maxChop.Value, Mathf.InverseLerp(1f, max, Mathf.Max(1, level)));
        }

        /// Cast range at a rank, from near to far as the rank rises.
        internal float RangeAt(int level)
        {
            // A negative level means the skill's current Level.
            if (level < 0) level = Level;
            // With a 40 to 60 m range and 10 ranks, rank 1 gives 40 and rank 10 gives 60. The
            // result then passes through WithRange.
            return WithRange(Mathf.Lerp(_minRange.Value, _maxRange.Value, Mathf.InverseLerp(1f, Mathf.Max(2, MaxLevel), Mathf.Max(1, level))));
        }

        /// Which axe tier the tornado cuts with at a rank, from the list; ranks past it repeat the last.
        private int TierAt(int level)
        {
            // A null setting is treated as empty. Empty text splits into one empty entry, which
            // fails to parse and yields tier 1.
            string[] parts = (_tierByRank.Value ?? "").Split(',');
            // Rank 0 maps to the first entry, and rank 12 on a ten-entry list maps to the tenth,
            // so ranks past the list repeat its last entry.
            int index = Mathf.Clamp(Mathf.Max(1, level) - 1, 0, Mathf.Max(0, parts.Length - 1));
            // Any entry that is not an integer falls back to tier 1.
            return parts.Length > 0 && int.TryParse(parts[index].Trim(), out int tier) ? tier : 1;
        }

        /// The trees each tier can fell, for the tooltips.
        private static string TierName(int tier) => tier switch
        {
            <= 1 => "beech, fir, pine",
            2 => "+ birch, oak",
            3 => "+ ancient trees",
            _ => "+ Yggdrasil shoots"
        };

        /// <summary>
        /// Casting is blocked while the player is in water.
        /// </summary>
        public override bool CanExecute()
        {
            return Player.m_localPlayer != null && !ZallarexUtils.InWater();
        }

        public override string GetSpecialTags()
        {
            return "<color=#ffae5a>Targeted, Fire Damage, Burning, Area, Pull</color>";
        }

        /// <summary>
        /// The all builder collects current values and the next builder collects what the next rank
        /// changes; FinishDescription combines the two.
        /// </summary>
        public override string BuildDescription()
        {
            var all = new StringBuilder();
            var next = new StringBuilder();
            all.AppendLine(Localization.instance.Localize(Description));
            all.AppendLine();

            AppendStat(all, next, "Fire Damage Per Second", l => ZallarexUtils.CalculateSkillValue(this, l), "");
            AppendStat(all, next, "Duration", l => ZallarexUtils.CalculateSkillDuration(this, l), "s");
            AppendStat(all, next, "Radius", l => ZallarexUtils.CalculateSkillAoe(this, l), "m");
            AppendStat(all, next, "Cast Range", l => RangeAt(l), "m");
            // Per-tick damage is damage per second times the interval, so 45 per second at 0.2 s
            // gives 9 per tick.
            float tick = Mathf.Max(0.2f, _tick.Value);
            AppendPowerCalc(all, ZallarexUtils.CalculateSkillValue(this, CurrentLevel) * tick, "Per Tick", tick);
            if (_hitTrees.Value)
            {
                AppendStat(all, next, "Chop Damage Per Second", l => ChopAt(l), "");
                // TierName treats tiers of 1 or less as the base list and any tier above 3 as the
                // last entry. Tiers from 2 up are written as additions to the lower ones.
                all.AppendLine("Fells: " + TierName(TierAt(CurrentLevel)));
                // The next-rank tree line appears only when the next rank raises the tier, and
                // never at rank 0 or at max rank.
                if (Level > 0 && Level < MaxLevel && TierAt(Level + 1) > TierAt(Level)) next.AppendLine("Fells: " + TierName(TierAt(Level + 1)));
            }
            AppendStat(all, next, "Cooldown", l => ZallarexUtils.CalculateSkillCooldown(this, l), "s");
            AppendStat(all, next, "Eitr Cost", l => ZallarexUtils.CalculateSkillManacost(this, l), "");
            return FinishDescription(all, next);
        }

        /// <summary>
        /// Layers the aiming ray can hit; objects on other layers do not stop it.
        /// </summary>
        private static readonly int AimMask = LayerMask.GetMask("terrain", "Default", "piece", "piece_nonsolid", "static_solid");
    }
}
