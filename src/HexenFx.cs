/*
 * Gives configured Hexen monsters their abilities and Krigen their rally. Tick runs per monster
 * AI: a Hexen at or above the star level casts Hex Nova when players enter trigger range, and once
 * a second it applies Rallied to nearby Krigen. Rallied stamps an expiry time on the Krigen's ZDO,
 * and Speed compares that time with network time to return an attack-speed multiplier. Fired
 * reacts to a Hexen's projectile by chance, and Echo spawns a weaker clone of it shortly after.
 * Name lists and per-object checks are cached the first time they are needed.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace ZallaRex;

// Hexen abilities: Hex Nova roots nearby players, Spell Echo re-fires a weaker copy of a projectile,
// and Krigen near a Hexen are rallied.
internal static class HexenFx
{
    // Echo must not echo itself: the clone fires with this flag set.
    [System.ThreadStatic] private static bool _echoing;
    /// <summary>
    /// ZDO key that holds the network time, in seconds, at which a Krigen's rally ends.
    /// </summary>
    internal static readonly int ZdoRally = "ZallaRex_RallyUntil".GetStableHashCode();
    /// <summary>
    /// Per-AI state, created on the AI's first Tick and dropped with the AI.
    /// </summary>
    private static readonly ConditionalWeakTable<MonsterAI, State> _state = new ConditionalWeakTable<MonsterAI, State>();
    /// <summary>
    /// Caches, per Character, whether its prefab is a Krigen, so the name lookup runs once per
    /// object.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, object> _krigen = new ConditionalWeakTable<Character, object>();
    private static readonly object Yes = new object();
    private static readonly object No = new object();
    private sealed class State
    {
        public bool On;
        public float Next, NextNova;
    }
    private static HashSet<string> _hexenNames, _krigenNames;
    /// <summary>
    /// Builds the set from the comma list on the first call and keeps it, so a later change to the
    /// config entry is not read. Blank entries are skipped and names are trimmed.
    /// </summary>
    private static HashSet<string> List(ref HashSet<string> set, ConfigEntry<string> e, string def)
    {
        if (set == null)
        {
            set = new HashSet<string>();
            foreach (string m in ((e?.Value ?? def)).Split(','))
                if (m.Trim().Length > 0) set.Add(m.Trim());
        }
        return set;
    }
    private static bool IsHexen(Character c)
        => c != null && !c.IsPlayer() && List(ref _hexenNames, MonsterAbilities.HexenMonsters, "JotunWitch").Contains(Utils.GetPrefabName(c.gameObject));
    private static bool IsKrigen(Character c)
        => c != null && !c.IsPlayer()
            && _krigen.GetValue(c, k => List(ref _krigenNames, MonsterAbilities.KrigenMonsters, "JotunWarrior").Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;

    // Hot path: cached lookups and a float compare.
    internal static float Speed(Character c)
    {
        // Returns a neutral 1 when the rally option is off, the character is not a Krigen, or
        // there is no network.
        if (MonsterAbilities.RallyJotun == null || !MonsterAbilities.RallyJotun.Value || !IsKrigen(c) || ZNet.instance == null) return 1f;
        ZNetView nv = c.GetComponent<ZNetView>();
        ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
        // A stored expiry at or before the current network time means the rally has run out.
        if (z == null || z.GetFloat(ZdoRally, 0f) <= (float)ZNet.instance.GetTimeSeconds()) return 1f;
        // Example: RallyAttack 25 gives 1.25; a negative setting is clamped and gives 1.
        return 1f + Mathf.Max(0f, MonsterAbilities.RallyAttack.Value) / 100f;
    }

    internal static void Tick(MonsterAI ai)
    {
        if (MonsterAbilities.HexNova == null) return;
        // Whether this AI is a Hexen is decided once, here; the first nova can come no sooner than
        // 2 seconds after that.
        State s = _state.GetValue(ai, a => new State { On = IsHexen(a.GetComponent<Character>()), NextNova = Time.time + 2f });
        if (!s.On) return;
        Character c = ai.GetComponent<Character>();
        // Dead, tamed or under-starred Hexen do nothing, but their state stays cached.
        if (c == null || c.IsDead() || c.IsTamed() || MonsterControl.Stars(c) < MonsterAbilities.HexenLevel.Value) return;

        if (MonsterAbilities.HexNova.Value && Time.time >= s.NextNova)
        {
            var nearby = new List<Player>();
            Player.GetPlayersInRange(c.transform.position, Mathf.Max(0.5f, MonsterAbilities.HexNovaTrigger.Value), nearby);
            // The cooldown starts only when a player is in trigger range, so the nova is checked
            // every tick until someone comes close.
            if (nearby.Count > 0)
            {
                // Cooldown is at least 1 second whatever the setting.
                s.NextNova = Time.time + Mathf.Max(1f, MonsterAbilities.HexNovaCooldown.Value);
                Nova(c);
            }
        }

        // Rally runs at most once a second, on its own timer separate from the nova.
        if (Time.time < s.Next) return;
        s.Next = Time.time + 1f;
        if (!MonsterAbilities.RallyJotun.Value) return;
        float r = Mathf.Max(1f, MonsterAbilities.RallyRange.Value);
        foreach (Character other in Character.GetAllCharacters())
            if (other != null && !other.IsDead() && !other.IsTamed() && IsKrigen(other)
                && Vector3.Distance(other.transform.position, c.transform.position) <= r)
            {
                // Rallied lasts 2 seconds, so this once-a-second refresh keeps it on while the
                // Krigen stays in range.
                try { other.GetSEMan().AddStatusEffect(SE_ZallaRex_Rallied.Hash, true); } catch { }
            }
    }

    private static void Nova(Character c)
    {
        // Radius is at least 0.5; the same r sets the visual, the shard ring and the freeze area.
        float r = Mathf.Max(0.5f, MonsterAbilities.HexNovaRadius.Value);
        try
        {
            ZPackage pkg = new ZPackage();
            // The package is handed to PalVisuals.SendPackage, with half the radius and a colour
            // vector after the position.
            pkg.Write(15);
            pkg.Write(c.transform.position + Vector3.up * 0.2f);
            pkg.Write(r / 2f);
            pkg.Write(new Vector3(0.7f, 0.9f, 1f));
            ZallaRex.Paladin.PalVisuals.SendPackage(pkg);
        }
        catch { }
        // Ice shards at eight points around the caster.
        for (int i = 0; i < 8; i++)
        {
            // Steps of PI/4 put the eight shards 45 degrees apart. Because the whole offset is
            // scaled by r*0.7, r = 5 puts each shard 3.5 out and 1.4 up.
            float a = i * Mathf.PI / 4f;
            try { ZallaRex.Mage.MageFx.Impact("StaffIceShards", c.transform.position + new Vector3(Mathf.Cos(a), 0.4f, Mathf.Sin(a)) * (r * 0.7f), 1f, false); } catch { }
        }
        var list = new List<Player>();
        Player.GetPlayersInRange(c.transform.position, r, list);
        // Only living players within r are rooted; each failure is swallowed so one player cannot
        // stop the rest.
        foreach (Player p in list)
            if (p != null && !p.IsDead())
                try { p.GetSEMan().AddStatusEffect(SE_ZallaRex_FrozenSolid.Hash, true); } catch { }
    }

    internal static void Fired(Projectile proj, Character owner, Vector3 velocity, float hitNoise,
        HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // The _echoing flag makes a Fired call during the clone's own Setup return here.
        if (_echoing || proj == null || hitData == null || MonsterAbilities.SpellEcho == null
            || !MonsterAbilities.SpellEcho.Value || !IsHexen(owner)) return;
        if (MonsterControl.Stars(owner) < MonsterAbilities.HexenLevel.Value) return;
        ZNetView nv = proj.GetComponent<ZNetView>();
        // Only the projectile's owner echoes, so one launch yields one echo; a projectile without
        // a valid ZNetView passes.
        if (nv != null && nv.IsValid() && !nv.IsOwner()) return;
        // Example: SpellEchoChance 25 echoes when the roll is below 0.25, about one shot in four.
        if (UnityEngine.Random.value * 100f >= MonsterAbilities.SpellEchoChance.Value) return;
        // The clone is rebuilt from the prefab whose name matches the fired projectile.
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(proj.gameObject)) : null;
        if (prefab == null) return;
        HitData h = hitData.Clone();
        // The echo carries SpellEchoPct percent of the original damage.
        h.m_damage.Modify(Mathf.Max(0f, MonsterAbilities.SpellEchoPct.Value) / 100f);
        Plugin.Instance.StartCoroutine(Echo(prefab, owner, proj.transform.position, velocity, hitNoise, h, item, ammo));
    }

    private static IEnumerator Echo(GameObject prefab, Character owner, Vector3 from, Vector3 velocity,
        float hitNoise, HitData hit, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // The delay lets the owner die or vanish first, which the next line checks.
        yield return new WaitForSeconds(0.3f);
        if (owner == null || owner.IsDead()) yield break;
        _echoing = true;
        try
        {
            // The clone starts 0.8 units ahead of the caster's center along the shot direction,
            // not where the original was.
            Vector3 at = owner.GetCenterPoint() + velocity.normalized * 0.8f;
            GameObject go = Object.Instantiate(prefab, at, Quaternion.LookRotation(velocity));
            go.GetComponent<Projectile>()?.Setup(owner, velocity, hitNoise, hit, item, ammo);
        }
        catch (System.Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Spell Echo: " + e.Message); }
        finally { _echoing = false; }
    }
}

// Frozen Solid: Hex Nova's root, a speed modifier of -1.
public class SE_ZallaRex_FrozenSolid : SE_Stats
{
    public const string SEName = "ZallaRex_FrozenSolid";
    public static readonly int Hash = SEName.GetStableHashCode();

    public override void Setup(Character character)
    {
        // The root lasts the configured time, at least 0.2 seconds, or 1.5 seconds when the
        // setting is not registered.
        m_ttl = MonsterAbilities.HexNovaRoot != null ? Mathf.Max(0.2f, MonsterAbilities.HexNovaRoot.Value) : 1.5f;
        m_speedModifier = -1f;
        m_tooltip = "Frozen in place";
        base.Setup(character);
    }
}

// Rallied: Krigen near a Hexen. The expiry is stamped on the ZDO so HexenFx.Speed can read it.
public class SE_ZallaRex_Rallied : SE_Stats, IZallarexNoTimer
{
    public const string SEName = "ZallaRex_Rallied";
    public static readonly int Hash = SEName.GetStableHashCode();

    public override void Setup(Character character)
    {
        // A 2-second life spans two of HexenFx.Tick's once-a-second refreshes.
        m_ttl = 2f;
        m_tooltip = "Rallied by a Hexen: attacking faster";
        base.Setup(character);
        Stamp(character);
    }

    public override void ResetTime()
    {
        base.ResetTime();
        // Restamps the ZDO so the expiry that HexenFx.Speed reads moves forward with the refreshed
        // timer.
        Stamp(m_character);
    }

    private void Stamp(Character c)
    {
        try
        {
            ZNetView nv = c != null ? c.GetComponent<ZNetView>() : null;
            // Only the owner writes the ZDO; the expiry is network time plus the effect's
            // lifetime.
            if (nv != null && nv.IsValid() && nv.IsOwner() && ZNet.instance != null)
                nv.GetZDO().Set(HexenFx.ZdoRally, (float)ZNet.instance.GetTimeSeconds() + m_ttl);
        }
        catch { }
    }
}
