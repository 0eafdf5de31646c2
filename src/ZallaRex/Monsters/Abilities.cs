/*
 * Runs timed ground areas that hinder or hurt the local player and, for some kinds, nearby
 * monsters, and adds Harmony hooks so projectile landings and the local player's food update drive
 * related effects. A PoisonPool is set up by Init. Its Update then checks the lifetime, plays
 * per-frame effects and, on each tick, acts on the local player by kind: a status effect, frost,
 * fire or Shadow-tagged damage, or damage scaled by the player's poison modifier. Kinds 5 and 9
 * also hurt enemies of the pool's source, and kind 9 pulls them toward the center every frame.
 * Both patches pass their calls on to other effect classes, each call in its own try block.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

internal sealed class PoisonPool : MonoBehaviour
{
    /// <summary>
    /// Pools of kind 4, 5 or 7 stay in this list from Init until OnDestroy removes them. The list
    /// is static, so all pools share it.
    /// </summary>
    internal static readonly List<PoisonPool> Burning = new();
    internal float Radius => _radius;
    private void OnDestroy() { Burning.Remove(this); }

    /// <summary>
    /// _end is the expiry time, _next is the time of the next damage or status tick, and _burst is
    /// the time of the next ice-shard burst for kind 2.
    /// </summary>
    private float _radius, _end, _dps, _next;
    private ZDOID _from;
    private int _kind;
    private float _burst;
    private Character _source;

    /// <summary>
    /// Init must be called right after the component is added: if Update runs first, _end is still
    /// 0 and the pool destroys itself. The first tick comes 0.05 s later for kinds 1, 3 and 6 and
    /// 0.5 s later for the rest. For example, Init(3, 10, 8, id) at time 100 gives an expiry at 110
    /// and a first tick at 100.5.
    /// </summary>
    internal void Init(float radius, float seconds, float dps, ZDOID from, int kind = 0)
    {
        _radius = radius; _dps = dps; _from = from; _kind = kind;
        if (kind == 4 || kind == 5 || kind == 7) Burning.Add(this);
        _end = Time.time + seconds;
        _next = Time.time + (kind == 1 || kind == 3 || kind == 6 ? 0.05f : 0.5f);
    }

    /// <summary>
    /// This field is static, so every kind 8 pool shares it. Standing in several overlapping kind 8
    /// pools still gives at most one hit per 0.9 s.
    /// </summary>
    private static float _lastBoil = -10f;

    /// <summary>
    /// The steps run in this order: expiry, kind 2 visuals, kind 9 pull, then the tick gate. Only
    /// the steps after the gate follow the tick interval.
    /// </summary>
    private void Update()
    {
        if (Time.time > _end) { Destroy(gameObject); return; }
        if (_kind == 2 && Time.time >= _burst)
        {
            // Kind 2 plays an ice-shard impact every 0.3 s at a random point inside 85% of the
            // radius, lifted 0.5 above the ground height.
            _burst = Time.time + 0.3f;
            try
            {
                Vector2 r = Random.insideUnitCircle * _radius * 0.85f;
                Vector3 spot = transform.position + new Vector3(r.x, 0f, r.y);
                if (ZoneSystem.instance != null) spot.y = ZoneSystem.instance.GetGroundHeight(spot) + 0.5f;
                using (Fx.Hush()) ZallaRex.Mage.MageFx.Impact("StaffIceShards", spot, 1f, true);
            }
            catch { }
        }
        if (_kind == 9) { SingularityShotFx.Pull(transform.position, _radius); PullMonsters(); }
        if (Time.time < _next) return;
        // After the first tick, kinds 1 and 3 tick every 0.5 s and all other kinds every 1 s.
        _next = Time.time + (_kind == 1 || _kind == 3 ? 0.5f : 1f);
        // Monsters are hurt before any player checks, so they take damage even when the local
        // player is dead, missing or outside the pool.
        if (_kind == 5 || _kind == 9) HurtMonsters();
        var p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        Vector3 d = p.transform.position - transform.position;
        // The player counts as inside only when within 2.5 vertically and within the radius
        // measured on the flat ground plane.
        if (Mathf.Abs(d.y) > 2.5f) return;
        d.y = 0f;
        if (d.magnitude > _radius) return;
        if (_kind == 1) { try { p.GetSEMan().AddStatusEffect(SE_ZallaRex_IcyGround.Hash, true); } catch { } return; }
        // Kind 6 blinds the player once and then removes the pool, so it acts on at most one tick.
        if (_kind == 6) { try { p.GetSEMan().AddStatusEffect(SE_ZallaRex_AshBlind.Hash, true); } catch { } Destroy(gameObject); return; }
        if (_kind == 3) { try { p.GetSEMan().AddStatusEffect(SE_ZallaRex_TarGround.Hash, true); } catch { } return; }
        // Kind 8 hurts the player only while swimming.
        if (_kind == 8 && !p.IsSwimming()) return;
        if (_kind == 8)
        {
            if (Time.time - _lastBoil < 0.9f) return;
            _lastBoil = Time.time;
        }
        // Kind 9 deals generic damage, tagged with the Shadow skill when that skill type is set.
        if (_kind == 9)
        {
            if (_dps <= 0f) return;
            var h = new HitData();
            h.m_damage.m_damage = _dps;
            if (MagicSchools.Shadow != Skills.SkillType.None) h.m_skill = MagicSchools.Shadow;
            h.m_point = p.GetCenterPoint();
            h.m_dodgeable = false; h.m_blockable = false; h.m_ranged = true;
            h.m_pushForce = 0f; h.m_staggerMultiplier = 0f;
            if (!_from.IsNone()) h.m_attacker = _from;
            p.Damage(h);
            return;
        }
        if (_kind == 2 || _kind == 4 || _kind == 5 || _kind == 7 || _kind == 8)
        {
            if (Mathf.Abs(d.y) > 4f || _dps <= 0f) return;
            var h = new HitData();
            // Kind 2 deals frost damage; kinds 4, 5, 7 and 8 deal fire damage.
            if (_kind == 2) h.m_damage.m_frost = _dps; else h.m_damage.m_fire = _dps;
            h.m_point = p.GetCenterPoint();
            h.m_dodgeable = false; h.m_blockable = false; h.m_ranged = true;
            h.m_pushForce = 0f; h.m_staggerMultiplier = 0f;
            if (!_from.IsNone()) h.m_attacker = _from;
            p.Damage(h);
            return;
        }
        // The remaining kinds deal generic damage scaled here by the player's poison modifier. For
        // example, _dps 10 with Resistant gives 5 per tick, and Immune skips the hit. If reading
        // the modifiers throws, the multiplier stays at 1.
        float mult = 1f;
        try
        {
            HitData.DamageModifier poisonMod = p.GetDamageModifiers().GetModifier(HitData.DamageType.Poison);
            if (poisonMod == HitData.DamageModifier.Immune) mult = 0f;
            else if (poisonMod == HitData.DamageModifier.VeryResistant) mult = 0.25f;
            else if (poisonMod == HitData.DamageModifier.Resistant) mult = 0.5f;
            else if (poisonMod == HitData.DamageModifier.SlightlyResistant) mult = 0.75f;
            else if (poisonMod == HitData.DamageModifier.SlightlyWeak) mult = 1.25f;
            else if (poisonMod == HitData.DamageModifier.Weak) mult = 1.5f;
            else if (poisonMod == HitData.DamageModifier.VeryWeak) mult = 2f;
        }
        catch { }
        if (mult <= 0f) return;
        var hit = new HitData();
        hit.m_damage.m_damage = _dps * mult;
        hit.m_point = p.GetCenterPoint();
        hit.m_dodgeable = false; hit.m_blockable = false;
        hit.m_pushForce = 0f; hit.m_staggerMultiplier = 0f;
        if (!_from.IsNone()) hit.m_attacker = _from;
        p.Damage(hit);
    }

    private float _sourceLook = -10f;
    private readonly List<Character> _inside = new List<Character>();

    /// <summary>
    /// Resolves the caster from _from and caches it. While the caster is missing, the lookup is
    /// retried at most once per second. The first call searches at once because _sourceLook starts
    /// at -10.
    /// </summary>
    private Character Source()
    {
        if (_source == null && Time.time - _sourceLook > 1f && !_from.IsNone())
        {
            _sourceLook = Time.time;
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(_from) : null;
            _source = go != null ? go.GetComponent<Character>() : null;
        }
        return _source;
    }

    /// <summary>
    /// Returns the shared _inside list, which is cleared and refilled on every call, so callers
    /// must finish with it before calling again. It keeps only living non-player characters owned
    /// by this client, within the height band and radius, that count as enemies of the source.
    /// Without a source the list is empty.
    /// </summary>
    private List<Character> EnemiesInside(float height)
    {
        _inside.Clear();
        var source = Source();
        if (source == null) return _inside;
        foreach (var ch in Character.GetAllCharacters())
        {
            if (ch == null || ch == source || ch.IsPlayer() || ch.IsDead()) continue;
            ZNetView other = ch.GetComponent<ZNetView>();
            if (other == null || !other.IsValid() || !other.IsOwner()) continue;
            Vector3 d = ch.transform.position - transform.position;
            if (Mathf.Abs(d.y) > height) continue;
            d.y = 0f;
            if (d.magnitude > _radius) continue;
            if (!BaseAI.IsEnemy(source, ch)) continue;
            _inside.Add(ch);
        }
        return _inside;
    }

    /// <summary>
    /// The vector named away points from the monster to the pool center. Each frame a monster moves
    /// pull × deltaTime toward it, stopping 0.3 m short. For example, pull 5 at 0.02 s moves 0.1 m,
    /// and at 0.45 m the step is min(0.15, 0.1). Attached monsters, and monsters already under 0.4
    /// m from the center, are skipped.
    /// </summary>
    private void PullMonsters()
    {
        float pull = Mathf.Max(0f, MonsterAbilities.SingularityShotPull.Value);
        if (pull <= 0f) return;
        foreach (var ch in EnemiesInside(4f))
        {
            if (ch.IsAttached()) continue;
            Vector3 away = transform.position - ch.transform.position;
            away.y = 0f;
            float dist = away.magnitude;
            if (dist < 0.4f) continue;
            float move = Mathf.Min(dist - 0.3f, pull * Time.deltaTime);
            if (move > 0f) ch.transform.position += away.normalized * move;
        }
    }

    /// <summary>
    /// Kind 5 reaches enemies within 4 vertically and kind 9 within 2.5. Kind 9 deals Shadow-tagged
    /// generic damage; the other kind deals fire damage.
    /// </summary>
    private void HurtMonsters()
    {
        if (_dps <= 0f) return;
        foreach (var ch in EnemiesInside(_kind == 5 ? 4f : 2.5f))
        {
            var h = new HitData();
            if (_kind == 9) { h.m_damage.m_damage = _dps; if (MagicSchools.Shadow != Skills.SkillType.None) h.m_skill = MagicSchools.Shadow; }
            else h.m_damage.m_fire = _dps;
            h.m_point = ch.GetCenterPoint();
            h.m_dodgeable = false; h.m_blockable = false; h.m_ranged = true;
            h.m_pushForce = 0f; h.m_staggerMultiplier = 0f; h.m_attacker = _from;
            ch.Damage(h);
        }
    }
}

[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class ElderPoolHitPatch
{
    /// <summary>
    /// __1 is OnHit's second argument, the hit point, and it is passed to each handler. Each call
    /// sits in its own try block, so one failing handler stops neither the rest nor the game's
    /// OnHit.
    /// </summary>
    private static void Prefix(Projectile __instance, Vector3 __1)
    {
        try { ElderPoolFx.Landed(__instance, __1); } catch { }
        try { ElderPoolFx.IceLanded(__instance, __1); } catch { }
        try { ElderPoolFx.StormLanded(__instance, __1); } catch { }
        try { ElderPoolFx.TarLanded(__instance, __1); } catch { }
        try { ElderPoolFx.MeteorLanded(__instance, __1); } catch { }
        try { TornadoShotFx.Landed(__instance, __1); } catch { }
        try { ValkyrieFx.OrbLanded(__instance, __1); } catch { }
    }
}

[HarmonyPatch(typeof(Player), "UpdateFood")]
internal static class ElderPoolRegister
{
    /// <summary>
    /// The local player's food update serves as a recurring hook for effects that should run only
    /// for this client's own player.
    /// </summary>
    private static void Postfix(Player __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            try { ElderPoolFx.Register(); } catch { }
            try { SwarmFx.Tick(__instance); } catch { }
            try { ItchFx.Tick(__instance); } catch { }
        }
    }
}

public class SE_ZallaRex_TrollRegen : SE_Stats, IZallarexLabel, IZallarexNoTimer
{
    public static readonly int Hash = SEName.GetStableHashCode();
    public const string SEName = "ZallaRex_TrollRegen";
    // Percent of the holder's own maximum health restored each second.
    public float Rate;

    /// <summary>
    /// A zero time-to-live is set before the base setup.
    /// </summary>
    public override void Setup(Character character)
    {
        m_ttl = 0f;
        base.Setup(character);
    }

    /// <summary>
    /// A Rate of 2.5 shows as "2.5%/s", and a Rate of 3 shows as "3%/s".
    /// </summary>
    public string Label => string.Format("{0:0.#}%/s", Rate);
    public override string GetIconText() => Label;
    public override string GetTooltipString() => $"Unnatural Regeneration: heals {Rate:0.#}% of its health every second";
}
