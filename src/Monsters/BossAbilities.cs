/*
 * Adds monster abilities through a Harmony postfix and a set of custom SE_Stats status effects.
 * The postfix on Projectile.Setup hands every projectile to the Gjall and Halo storm effects. Each
 * Fx class is either polled (Tick) or called from hit handlers (Hit, Before), and it adds or
 * refreshes its status effect by the effect's stable name hash. Monster lists are comma-separated
 * config names, read into a set on first use and kept after that. Per-character results live in
 * ConditionalWeakTables, so their entries go away with the character. Hive Mind writes its expiry
 * time to the character's ZDO, and Speed reads it back from there. Trample runs its charge as a
 * coroutine on Plugin.Instance.
 */
using System.Collections;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex
{
  /// <summary>
  /// Projectile setup hook: every fired projectile is handed to the Gjall and Halo storm effects.
  /// </summary>
  [HarmonyPatch(typeof(Projectile), "Setup")]
  internal static class GjallStormPatch
  {
    /// <summary>
    /// Runs after the game's own Setup. Each call has its own try/catch, so an exception in one
    /// effect neither skips the other nor reaches the projectile code.
    /// </summary>
    private static void Postfix(Projectile __instance, Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
      try { GjallStormFx.Fired(__instance, owner, velocity, hitNoise, hitData, item, ammo); } catch { }
      try { HaloStormFx.Fired(__instance, owner, velocity, hitNoise, hitData, item, ammo); } catch { }
    }
  }

  /// <summary>Gjall's Firestorm rage: an aura status without a timer.</summary>
  public class SE_ZallaRex_GjallStorm : SE_Stats, IZallarexNoTimer
  {
    public const string SEName = "ZallaRex_GjallStorm";
    /// <summary>
    /// The stable hash of SEName is the key that the SEMan lookups and adds in this file pass for
    /// these effects.
    /// </summary>
    public static readonly int Hash = SEName.GetStableHashCode();
    /// <summary>
    /// A zero m_ttl is set before base.Setup, so this status gets no running timer.
    /// </summary>
    public override void Setup(Character character) { m_ttl = 0f; m_tooltip = "Firestorm: spitting faster, split fireballs and more Ticks"; base.Setup(character); }
  }

  /// <summary>
  /// Itch: while a Tick is latched on (right next to the player) an Itch status keeps running.
  /// </summary>
  internal static class ItchFx
  {
    /// <summary>
    /// Caches, per character, whether its prefab name is in _who. The Yes and No sentinel objects
    /// are there because the table's values must be reference types. An answer is fixed at first
    /// lookup, so a character seen once is never re-checked against the list.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, object> _is = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, object>();
    private static readonly object Yes = new object(), No = new object();
    /// <summary>
    /// Time of the next allowed scan. Tick sets it 0.25 s ahead, so the scan runs at most four
    /// times a second.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Built once from ItchMonsters, falling back to "Tick" when the entry is missing. Names are
    /// trimmed and blanks dropped, so "A, B,," gives {"A","B"}.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> _who;
    // which monsters latch on and from which stars is configurable
    internal static void Tick(Player p)
    {
      // Bails out when the feature is off or unconfigured, when the throttle hasn't elapsed, or
      // when the player is dead.
      if (MonsterAbilities.Itch == null || !MonsterAbilities.Itch.Value || Time.time < _next || p.IsDead()) return;
      _next = Time.time + 0.25f;
      if (_who == null)
      {
        _who = new System.Collections.Generic.HashSet<string>();
        foreach (var nm in (MonsterAbilities.ItchMonsters?.Value ?? "Tick").Split(','))
          if (nm.Trim().Length > 0) _who.Add(nm.Trim());
      }
      // Distance is measured from the player's center point, not the feet, and a monster must be
      // within 1.5 units.
      var c = p.GetCenterPoint();
      foreach (var o in Character.GetAllCharacters())
      {
        if (o == null || o.IsPlayer() || o.IsDead() || o.IsTamed()) continue;
        // The lambda runs only for characters not seen before.
        if (_is.GetValue(o, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) != Yes) continue;
        if (Vector3.Distance(o.transform.position, c) > 1.5f) continue;
        // Monsters below ItchLevel stars don't count.
        if (MonsterControl.Stars(o) < MonsterAbilities.ItchLevel.Value) continue;
        var man = p.GetSEMan();
        // Reuses the live status or adds one. ResetTime restarts its 0.5 s timer, which outlasts
        // the 0.25 s scan interval, so the status holds while a monster stays latched and lapses
        // about half a second after it leaves. One qualifying monster is enough, hence the return.
        var se = man.GetStatusEffect(SE_ZallaRex_Itch.Hash) ?? man.AddStatusEffect(SE_ZallaRex_Itch.Hash, true, 0, 0f, -1);
        if (se != null) se.ResetTime();
        return;
      }
    }
  }

  /// <summary>
  /// Short-lived Itch status that ItchFx keeps refreshing. Its tooltip reports ItchPct, or 20 when
  /// that config entry is missing.
  /// </summary>
  public class SE_ZallaRex_Itch : SE_Stats
  {
    public const string SEName = "ZallaRex_Itch";
    public static readonly int Hash = SEName.GetStableHashCode();
    public override void Setup(Character character) { m_ttl = 0.5f; m_tooltip = $"A Tick is latched on: {(MonsterAbilities.ItchPct != null ? MonsterAbilities.ItchPct.Value : 20f):0}% slower attacks"; base.Setup(character); }
  }



  /// <summary>
  /// Swarm: Seeker Brood close to you slow you down. While any are around a Swarmed status keeps
  /// running; it counts up to SwarmMax of them and drops shortly after they leave.
  /// </summary>
  internal static class SwarmFx
  {
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, object> _is = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, object>();
    private static readonly object Yes = new object(), No = new object();
    private static float _next;
    private static System.Collections.Generic.HashSet<string> _who;
    internal static void Tick(Player p)
    {
      if (MonsterAbilities.Swarm == null || !MonsterAbilities.Swarm.Value || Time.time < _next || p.IsDead()) return;
      // Scans at most twice a second.
      _next = Time.time + 0.5f;
      if (_who == null)
      {
        _who = new System.Collections.Generic.HashSet<string>();
        foreach (var nm in (MonsterAbilities.SwarmMonsters?.Value ?? "SeekerBrood").Split(','))
          if (nm.Trim().Length > 0) _who.Add(nm.Trim());
      }
      // Range is at least 0.5, so a zero or negative setting still catches adjacent brood.
      float r = Mathf.Max(0.5f, MonsterAbilities.SwarmRange.Value);
      int n = 0;
      foreach (var o in Character.GetAllCharacters())
      {
        if (o == null || o.IsPlayer() || o.IsDead() || o.IsTamed()) continue;
        if (_is.GetValue(o, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) != Yes) continue;
        // Unlike Itch, distance here is taken from the player's feet position.
        if (Vector3.Distance(o.transform.position, p.transform.position) > r) continue;
        if (MonsterControl.Stars(o) < MonsterAbilities.SwarmLevel.Value) continue;
        n++;
      }
      // The count is capped at SwarmMax, which is treated as at least 1. For example, five brood
      // in range with SwarmMax 3 gives n = 3.
      n = Mathf.Min(n, Mathf.Max(1, MonsterAbilities.SwarmMax.Value));
      // With no brood in range nothing is refreshed, and any existing Swarmed status simply runs
      // out its 1 s timer.
      if (n <= 0) return;
      var man = p.GetSEMan();
      // If the effect found or added under this hash isn't an SE_ZallaRex_Swarmed, the cast yields
      // null and the scan stops.
      var se = (man.GetStatusEffect(SE_ZallaRex_Swarmed.Hash) as SE_ZallaRex_Swarmed) ?? (man.AddStatusEffect(SE_ZallaRex_Swarmed.Hash, true, 0, 0f, -1) as SE_ZallaRex_Swarmed);
      if (se == null) return;
      // Set runs on every scan before the timer reset, so the penalty follows the current count.
      se.Set(n);
      se.ResetTime();
    }
  }

  /// <summary>Live Swarmed status; the Count stacks the speed penalty.</summary>
  public class SE_ZallaRex_Swarmed : SE_Stats
  {
    public const string SEName = "ZallaRex_Swarmed";
    public static readonly int Hash = SEName.GetStableHashCode();
    public int Count;
    /// <summary>
    /// The 1 s lifetime is twice the scan interval, so the status ends about a second after the
    /// last refresh.
    /// </summary>
    public override void Setup(Character character) { m_ttl = 1f; base.Setup(character); }
    internal void Set(int count)
    {
      Count = count;
      // The penalty is SwarmPer per brood, clamped to 0–90%. For example, SwarmPer 10 with 3 brood
      // gives 30%, so m_speedModifier is -0.3.
      float pct = Mathf.Clamp(MonsterAbilities.SwarmPer.Value * count, 0f, 90f);
      m_speedModifier = -pct / 100f;
      m_tooltip = $"Swarmed by {count} Seeker Brood: {pct:0}% slower";
    }
    /// <summary>
    /// The icon shows the brood count once Set has given it a positive value.
    /// </summary>
    public override string GetIconText() => Count > 0 ? Count.ToString() : base.GetIconText();
  }
  /// <summary>
  /// Brood Guard: a guard monster (SeekerBrute by default) marks nearby allies (Seeker by default)
  /// on its own side; a marked ally takes a share less damage while the mark lasts.
  /// </summary>
  internal static class BroodGuardFx
  {
    /// <summary>
    /// Per-AI state: whether this monster is a guard (decided once) and when its next scan may run.
    /// </summary>
    private sealed class State { public bool Guard; public float Next; }
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, State> _state = new System.Runtime.CompilerServices.ConditionalWeakTable<MonsterAI, State>();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, object> _ally = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, object>();
    private static readonly object Yes = new object(), No = new object();
    private static System.Collections.Generic.HashSet<string> _guards, _allies;
    /// <summary>
    /// Fills whichever set is passed by ref on first call, so one helper serves both _guards and
    /// _allies. After that, the config is no longer read.
    /// </summary>
    private static System.Collections.Generic.HashSet<string> List(ref System.Collections.Generic.HashSet<string> set, BepInEx.Configuration.ConfigEntry<string> e, string def)
    {
      if (set == null) { set = new System.Collections.Generic.HashSet<string>(); foreach (var nm in (e?.Value ?? def).Split(',')) if (nm.Trim().Length > 0) set.Add(nm.Trim()); }
      return set;
    }
    private static bool IsAlly(Character c)
    {
      if (c == null || c.IsPlayer()) return false;
      // Ally status is cached per character at first check.
      return _ally.GetValue(c, k => List(ref _allies, MonsterAbilities.BroodGuardAllies, "Seeker").Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
    }
    // once a second: if this monster is a Guard, mark nearby allies with the aura
    internal static void Tick(MonsterAI ai)
    {
      if (MonsterAbilities.BroodGuard == null || !MonsterAbilities.BroodGuard.Value) return;
      // Decides the Guard flag on this AI's first Tick. Non-guards return on every later call.
      var st = _state.GetValue(ai, a => new State { Guard = List(ref _guards, MonsterAbilities.BroodGuardMonsters, "SeekerBrute").Contains(Utils.GetPrefabName(a.gameObject)) });
      if (!st.Guard || Time.time < st.Next) return;
      // Guards scan once a second.
      st.Next = Time.time + 1f;
      var me = ai.GetComponent<Character>();
      // The guard itself must be alive, wild and have at least BroodGuardLevel stars.
      if (me == null || me.IsDead() || me.IsTamed() || MonsterControl.Stars(me) < MonsterAbilities.BroodGuardLevel.Value) return;
      float r = Mathf.Max(1f, MonsterAbilities.BroodGuardRange.Value);
      foreach (var o in Character.GetAllCharacters())
      {
        // Allies are marked only when their tamed state matches the guard's. The guard never marks
        // itself.
        if (o == null || o == me || o.IsDead() || o.IsTamed() != me.IsTamed()) continue; // only those on the same side
        if (!IsAlly(o)) continue;
        if (Vector3.Distance(o.transform.position, me.transform.position) > r) continue;
        // Marks are re-added every second while an ally is in range, which keeps the 2 s mark
        // going. It ends about two seconds after the ally leaves range or the guard stops
        // scanning.
        try { o.GetSEMan().AddStatusEffect(SE_ZallaRex_BroodGuard.Hash, true, 0, 0f, -1); } catch { }
      }
    }
    // on being hit: a marked ally takes BroodGuardPct less of the blow
    internal static void Before(Character c, HitData hit)
    {
      if (c == null || c.IsPlayer() || hit == null || MonsterAbilities.BroodGuard == null || !MonsterAbilities.BroodGuard.Value) return;
      if (!IsAlly(c) || !c.GetSEMan().HaveStatusEffect(SE_ZallaRex_BroodGuard.Hash)) return;
      // Scales every damage type in the hit. For example, BroodGuardPct 25 gives a factor of 0.75.
      // Values above 100 give 0, and negative ones give 1.
      hit.m_damage.Modify(1f - Mathf.Clamp01(MonsterAbilities.BroodGuardPct.Value / 100f));
    }
  }

  /// <summary>
  /// The Guard's mark: reduced damage taken while a guard stands nearby.
  /// </summary>
  public class SE_ZallaRex_BroodGuard : SE_Stats, IZallarexLabel, IZallarexNoTimer
  {
    public const string SEName = "ZallaRex_BroodGuard";
    public static readonly int Hash = SEName.GetStableHashCode();
    /// <summary>
    /// Shows BroodGuardPct, with 25 as a fallback when the entry is missing.
    /// </summary>
    public string Label => $"-{(MonsterAbilities.BroodGuardPct != null ? MonsterAbilities.BroodGuardPct.Value : 25f):0}%";
    public override void Setup(Character character) { m_ttl = 2f; base.Setup(character); }
    public override string GetIconText() => Label;
    public override string GetTooltipString() => "Brood Guard: a Seeker Soldier nearby, " + Label + " damage taken";
  }

  /// <summary>
  /// Hive Mind: when a wild Seeker is hurt by a player, every Seeker within range gets Hive Mind
  /// (faster moving and attacking), and those without a target of their own turn on the attacker.
  /// </summary>
  internal static class HiveMindFx
  {
    /// <summary>
    /// ZDO key holding the network time at which Hive Mind ends. SE_ZallaRex_HiveMind.Stamp writes
    /// it and Speed reads it.
    /// </summary>
    internal static readonly int ZdoUntil = "ZallaRex_HiveUntil".GetStableHashCode();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, object> _is = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, object>();
    /// <summary>
    /// A one-element float array serves as a mutable per-character cooldown box, since the table's
    /// values must be reference types.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, float[]> _next = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, float[]>();
    private static readonly object Yes = new object(), No = new object();
    private static System.Collections.Generic.HashSet<string> _who;
    /// <summary>
    /// Reflection handles reach the private target field and SetAlerted. If either lookup fails,
    /// the calls below are skipped through the null-conditional.
    /// </summary>
    private static readonly System.Reflection.FieldInfo FTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private static readonly System.Reflection.MethodInfo MAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted");
    private static bool Is(Character c)
    {
      if (c == null || c.IsPlayer()) return false;
      if (_who == null) { _who = new System.Collections.Generic.HashSet<string>(); foreach (var nm in (MonsterAbilities.HiveMindMonsters?.Value ?? "Seeker").Split(',')) if (nm.Trim().Length > 0) _who.Add(nm.Trim()); }
      return _is.GetValue(c, k => _who.Contains(Utils.GetPrefabName(k.gameObject)) ? Yes : No) == Yes;
    }
    // attack speed bonus while the Hive Mind stamp on the ZDO has not run out
    internal static float Speed(Character c)
    {
      // Returns an attack-speed multiplier, where 1 means no bonus.
      if (!Is(c) || ZNet.instance == null) return 1f;
      var nv = c.GetComponent<ZNetView>();
      var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
      // The bonus applies only while the stamped expiry is later than the current ZNet time.
      if (zdo == null || zdo.GetFloat(ZdoUntil, 0f) <= ZNet.instance.GetTimeSeconds()) return 1f;
      // For example, HiveMindAttack 30 gives 1.3. Negative settings give 1.
      return 1f + Mathf.Max(0f, MonsterAbilities.HiveMindAttack.Value) / 100f;
    }
    internal static void Hit(Character c, HitData hit)
    {
      if (hit == null || MonsterAbilities.HiveMind == null || !MonsterAbilities.HiveMind.Value) return;
      if (!Is(c) || c.IsDead() || c.IsTamed()) return;
      var p = hit.GetAttacker() as Player;
      if (p == null || p.IsDead()) return;
      // Each hurt Seeker has its own cooldown of at least one second, so repeated hits don't
      // re-broadcast.
      var next = _next.GetValue(c, k => new float[1]);
      if (Time.time < next[0] || MonsterControl.Stars(c) < MonsterAbilities.HiveMindLevel.Value) return;
      next[0] = Time.time + Mathf.Max(1f, MonsterAbilities.HiveMindCooldown.Value);
      // a visual ring around the hurt Seeker
      try { var v = new ZPackage(); v.Write(15); v.Write(c.GetCenterPoint()); v.Write(1.8f); v.Write(new Vector3(0.70f, 0.45f, 0.95f)); PalVisuals.SendPackage(v); } catch { }
      float r = Mathf.Max(1f, MonsterAbilities.HiveMindRadius.Value);
      foreach (var o in Character.GetAllCharacters())
      {
        // The hurt Seeker is inside the radius too, so it gets Hive Mind as well.
        if (o == null || o.IsDead() || o.IsTamed() || !Is(o)) continue;
        if (Vector3.Distance(o.transform.position, c.transform.position) > r) continue;
        try { o.GetSEMan().AddStatusEffect(SE_ZallaRex_HiveMind.Hash, true, 0, 0f, -1); } catch { }
        // The hurt Seeker already fights the attacker, so only other Seekers are retargeted.
        if (o == c) continue;
        var nv = o.GetComponent<ZNetView>();
        var ai = o.GetComponent<MonsterAI>();
        // Only the ZDO owner changes the AI, and only Seekers without a target of their own are
        // turned.
        if (nv == null || !nv.IsOwner() || ai == null || ai.GetTargetCreature() != null) continue;
        try { FTarget?.SetValue(ai, p); MAlert?.Invoke(ai, new object[] { true }); } catch { }
      }
    }
  }

  /// <summary>Hive-wide instinct: moving and attacking faster.</summary>
  public class SE_ZallaRex_HiveMind : SE_Stats
  {
    public const string SEName = "ZallaRex_HiveMind";
    public static readonly int Hash = SEName.GetStableHashCode();
    /// <summary>
    /// Lifetime is HiveMindTime (at least 0.5 s, default 6). The move bonus is HiveMindMove / 100
    /// (default 0.2). The ZDO stamp is written after base.Setup.
    /// </summary>
    public override void Setup(Character character) { m_ttl = MonsterAbilities.HiveMindTime != null ? Mathf.Max(0.5f, MonsterAbilities.HiveMindTime.Value) : 6f; m_speedModifier = MonsterAbilities.HiveMindMove != null ? Mathf.Max(0f, MonsterAbilities.HiveMindMove.Value) / 100f : 0.2f; m_tooltip = "Hive Mind: attacking and moving faster"; base.Setup(character); Stamp(character); }
    /// <summary>
    /// A refresh re-stamps the ZDO, so Speed sees the extended expiry.
    /// </summary>
    public override void ResetTime() { base.ResetTime(); Stamp(m_character); }
    private void Stamp(Character c)
    {
      // Only the owning peer writes the expiry, as current network time plus m_ttl.
      try { var nv = c != null ? c.GetComponent<ZNetView>() : null; if (nv != null && nv.IsValid() && nv.IsOwner() && ZNet.instance != null) nv.GetZDO().Set(HiveMindFx.ZdoUntil, (float)ZNet.instance.GetTimeSeconds() + m_ttl); } catch { }
    }
  }

  /// <summary>
  /// Trample: the charging status, a speed boost that lasts a little longer than the charge itself.
  /// </summary>
  public class SE_ZallaRex_Trample : SE_Stats
  {
    public const string SEName = "ZallaRex_Trample";
    public static readonly int Hash = SEName.GetStableHashCode();
    /// <summary>
    /// Lifetime is TrampleTime (at least 0.5) plus 0.5, so 5 gives 5.5 s. The speed bonus is
    /// TrampleSpeed / 100, and the default of 1.0 is +100%.
    /// </summary>
    public override void Setup(Character character) { m_ttl = MonsterAbilities.TrampleTime != null ? Mathf.Max(0.5f, MonsterAbilities.TrampleTime.Value) + 0.5f : 5.5f; m_speedModifier = MonsterAbilities.TrampleSpeed != null ? Mathf.Max(0f, MonsterAbilities.TrampleSpeed.Value) / 100f : 1.0f; m_tooltip = "Trample: charging"; base.Setup(character); }
  }

  internal static class TrampleFx
  {
    /// <summary>
    /// Per-monster state. On marks a trampler. Who and Hits track the player's hit streak, First
    /// marks the window start, and Next marks the cooldown end.
    /// </summary>
    private sealed class State { public bool On; public ZDOID Who; public int Hits; public float First, Next; }
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, State> _state = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, State>();
    // stomp base damage per monster, read off its default items
    private static readonly System.Collections.Generic.Dictionary<string, float> _stomp = new System.Collections.Generic.Dictionary<string, float>();
    private static readonly System.Reflection.FieldInfo FTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    private static readonly System.Reflection.MethodInfo MAlert = AccessTools.Method(typeof(BaseAI), "SetAlerted");
    private static System.Collections.Generic.HashSet<string> _who;
    /// <summary>
    /// Built once from TrampleMonsters, defaulting to "Lox".
    /// </summary>
    private static System.Collections.Generic.HashSet<string> Who()
    {
      if (_who == null) { _who = new System.Collections.Generic.HashSet<string>(); foreach (var nm in (MonsterAbilities.TrampleMonsters?.Value ?? "Lox").Split(',')) if (nm.Trim().Length > 0) _who.Add(nm.Trim()); }
      return _who;
    }
    // read the strongest default item damage off the game prefab; 100 if there is none
    internal static void Build(System.Func<string, GameObject> find, Transform container)
    {
      foreach (var nm in Who())
      {
        var hum = find(nm)?.GetComponent<Humanoid>();
        float sum = 0f;
        if (hum?.m_defaultItems != null) foreach (var go in hum.m_defaultItems)
        {
          var sh = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
          if (sh != null) sum = Mathf.Max(sum, sh.m_damages.GetTotalDamage());
        }
        _stomp[nm] = sum > 0f ? sum : 100f;
      }
    }
    private static void Ring(Vector3 at, float size)
    {
      // The ring is raised 0.15 above the given position.
      try { var v = new ZPackage(); v.Write(15); v.Write(at + Vector3.up * 0.15f); v.Write(size); v.Write(new Vector3(0.62f, 0.50f, 0.35f)); PalVisuals.SendPackage(v); } catch { }
    }
    // a player who lands TrampleHits blows from beyond TrampleRange within the window starts a charge
    internal static void Hit(Character c, HitData hit)
    {
      if (c == null || c.IsPlayer() || hit == null || MonsterAbilities.Trample == null || !MonsterAbilities.Trample.Value) return;
      // Whether this monster tramples is decided on its first hit and kept.
      var st = _state.GetValue(c, k => new State { On = Who().Contains(Utils.GetPrefabName(k.gameObject)) });
      if (!st.On || c.IsDead() || c.IsTamed() || !(hit.GetAttacker() is Player p) || p.IsDead()) return;
      // Only blows from at least TrampleRange away (minimum 1) count, so melee hits never start a
      // charge.
      if (Vector3.Distance(p.transform.position, c.transform.position) < Mathf.Max(1f, MonsterAbilities.TrampleRange.Value)) return;
      // Hits during cooldown or on low-star monsters are ignored entirely, so they don't add to
      // the streak.
      if (Time.time < st.Next || MonsterControl.Stars(c) < MonsterAbilities.TrampleLevel.Value) return;
      // A new streak starts when a different player hits or the window since the first counted hit
      // has passed. For example, with TrampleHits 3 and TrampleWindow 4, three ranged hits from
      // one player within 4 s trigger a charge.
      if (st.Who != p.GetZDOID() || Time.time - st.First > Mathf.Max(0.5f, MonsterAbilities.TrampleWindow.Value)) { st.Who = p.GetZDOID(); st.Hits = 0; st.First = Time.time; }
      if (++st.Hits < Mathf.Max(1, MonsterAbilities.TrampleHits.Value)) return;
      st.Hits = 0;
      st.Next = Time.time + Mathf.Max(1f, MonsterAbilities.TrampleCooldown.Value);
      Plugin.Instance.StartCoroutine(Charge(c, p)); // this blow still lands normally; the charge starts after it
    }
    private static IEnumerator Charge(Character c, Player p)
    {
      // Without a MonsterAI there is nothing to steer, so no charge happens.
      var ai = c.GetComponent<MonsterAI>();
      if (ai == null) yield break;
      try { c.GetSEMan().AddStatusEffect(SE_ZallaRex_Trample.Hash, true, 0, 0f, -1); } catch { }
      Ring(c.transform.position, 1.6f);
      // the stomp: the monster's own item damage, scaled by its level and TramplePct
      var who = Utils.GetPrefabName(c.gameObject);
      float baseStomp = _stomp.TryGetValue(who, out var s) ? s : 100f;
      // For example, a base of 75, a multiplier of 1 and TramplePct 150 give a 112.5 blunt stomp.
      float stomp = baseStomp * MonsterControl.DamageMult(c, baseStomp) * Mathf.Max(0f, MonsterAbilities.TramplePct.Value) / 100f;
      // The charge lasts TrampleTime, at least 0.5 s.
      float until = Time.time + Mathf.Max(0.5f, MonsterAbilities.TrampleTime.Value);
      // keep the attacker as target while charging
      while (Time.time < until)
      {
        // Unity's null check also ends the charge if either object has been destroyed.
        if (c == null || c.IsDead() || p == null || p.IsDead()) break;
        // Re-targets only when the AI has switched away from the attacker.
        try { if (ai.GetTargetCreature() != p) { FTarget?.SetValue(ai, p); MAlert?.Invoke(ai, new object[] { true }); } } catch { }
        // the stomp lands once the target is within reach
        Vector3 to = p.transform.position - c.transform.position;
        // Height is ignored, so only horizontal distance decides reach.
        to.y = 0f;
        // Reach is the monster's radius plus 1.6 units.
        if (to.magnitude <= c.GetRadius() + 1.6f)
        {
          var hit = new HitData();
          hit.m_damage.m_blunt = stomp;
          hit.m_point = p.GetCenterPoint();
          hit.m_dir = to.normalized;
          // A fixed push force of 120 and a stagger multiplier of 2 apply whatever the monster's
          // stomp value.
          hit.m_pushForce = 120f;
          hit.m_staggerMultiplier = 2f;
          hit.SetAttacker(c);
          p.Damage(hit);
          Ring(p.transform.position, 1.2f);
          break; // one stomp per charge
        }
        // Checks every 0.05 s until contact, timeout, or death.
        yield return new WaitForSeconds(0.05f);
      }
      // The status is removed when the charge ends, whether it landed or timed out, unless the
      // monster is gone.
      if (c != null) try { c.GetSEMan().RemoveStatusEffect(SE_ZallaRex_Trample.Hash, true); } catch { }
    }
  }

}
