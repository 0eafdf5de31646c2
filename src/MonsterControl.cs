using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
  // Monster star level and stat control: rolled once per monster (persisted in its ZDO),
  // feeding health/damage/size/loot multipliers per star.
  static class MonsterControl
  {
    /// <summary>
    /// ZDO key marking that a monster's level was already rolled, so it is rolled only once across
    /// owners and reloads.
    /// </summary>
    internal const string RolledKey = "zallarex_rolled";
    internal const string HealthKeyName = "zallarex_hpkey";
    const int HealthFormulaVersion = 6;   // bump when the health formula changes: nets rebuild under it

    struct PatchContext { public Harmony h; }
    static readonly Dictionary<string, Table> _parsed = new Dictionary<string, Table>();

    static void TryPatch(Type t, string method, Type patch, string prefix, string postfix, ref PatchContext ctx)
    {
      try
      {
        MethodInfo m = AccessTools.Method(t, method);
        // A missing method is logged and skipped, so one absent target doesn't stop the other
        // patches.
        if (m == null) { Plugin.Log.LogWarning("Monster controller: " + t.Name + "." + method + " not found (game update?)"); return; }
        ctx.h.Patch(m,
          prefix: prefix != null ? new HarmonyMethod(patch, prefix) : null,
          postfix: postfix != null ? new HarmonyMethod(patch, postfix) : null);
      }
      catch (Exception e) { Plugin.Log.LogWarning("Monster controller (" + t.Name + "." + method + "): " + e.Message); }
    }

    internal static bool Enabled => ZallarexConfig.MonEnabled != null && ZallarexConfig.MonEnabled.Value;

    // not tamed/afterlife summons -- anything else with a Character, dead or alive
    internal static bool IsMonster(Character c) =>
      c != null && !c.IsPlayer() && !ZallarexSummons.IsSummon(c);

    // level is 1-based: 1 = base, 2 = first star
    internal static int Stars(Character c) => Mathf.Max(0, c.GetLevel() - 1);

    // lowest-highest | chances-per-count, e.g. "3-7 | 35,30,20,10,5": unreadable text rolls 0
    internal sealed class Table
    {
      public int Min, Max;
      public float[] Chances;
      /// <summary>
      /// Weighted pick over Min..Max. For "3-7 | 35,30,20,10,5", a draw of 50 subtracts 35 to 15,
      /// then 30 to -15, so i=1 and the roll is 4.
      /// </summary>
      public int Roll()
      {
        // A single-value range or missing weights always gives Min.
        if (Chances == null || Chances.Length == 0 || Max <= Min) return Min;
        float sum = 0f;
        foreach (float w in Chances) sum += Mathf.Max(0f, w);
        if (sum <= 0f) return Min;
        float t = UnityEngine.Random.value * sum;
        for (int i = 0; i < Chances.Length; i++)
        {
          t -= Mathf.Max(0f, Chances[i]);
          // Weights past the range clamp to Max. With fewer weights than values, the values above
          // Min+count-1 are never rolled.
          if (t <= 0f) return Mathf.Min(Min + i, Max);
        }
        // Reached only when float rounding leaves t slightly above zero after the last weight.
        return Mathf.Min(Min + Chances.Length - 1, Max);
      }
    }

    /// <summary>
    /// Any point above y=3000 counts as a dungeon.
    /// </summary>
    internal static bool InDungeon(Vector3 p) => p.y > 3000f;

    internal static Table Parse(string text)
    {
      text = (text ?? "").Trim();
      Table cached;
      // Results are cached by trimmed text, failures included, so an unreadable string warns only
      // once.
      if (_parsed.TryGetValue(text, out cached)) return cached;
      var t = new Table();
      try
      {
        string range = text, chances = "";
        int bar = text.IndexOf('|');
        if (bar >= 0) { range = text.Substring(0, bar); chances = text.Substring(bar + 1); }
        string[] ab = range.Split('-');
        // '-' splits the range, so a negative bound leaves an empty piece. That fails to parse and
        // falls to the catch.
        t.Min = int.Parse(ab[0].Trim(), CultureInfo.InvariantCulture);
        t.Max = ab.Length > 1 ? int.Parse(ab[1].Trim(), CultureInfo.InvariantCulture) : t.Min;
        // A reversed range is swapped, so "7-3" reads as 3-7.
        if (t.Max < t.Min) { int x = t.Min; t.Min = t.Max; t.Max = x; }
        var w = new List<float>();
        string[] ws = chances.Split(',');
        for (int i = 0; i < ws.Length; i++)
        {
          float got;
          // A trailing '%' is allowed. Unreadable weights are dropped, not zeroed.
          if (float.TryParse(ws[i].Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out got)) w.Add(got);
        }
        // With no weights, every value in the range gets the same chance.
        if (w.Count == 0) for (int i = t.Min; i <= t.Max; i++) w.Add(1f);    // even
        t.Chances = w.ToArray();
      }
      catch
      {
        // Unreadable text becomes a 0-0 table, which always rolls 0.
        t = new Table { Min = 0, Max = 0, Chances = new float[0] };
        Plugin.Log.LogWarning("Monster levels: couldn't read \"" + text + "\" (use lowest-highest | chances, e.g. 6-10 | 35,30,20,10,5)");
      }
      _parsed[text] = t;
      return t;
    }

    // ring 0 = the center, +1 per ring width from there, capped at ring 15
    internal static int RingIndex(Vector3 p)
    {
      float w = Mathf.Max(50f, ZallarexConfig.MonRingWidth.Value);
      // Rings are measured on the horizontal plane with a 50 width floor. At width 1000, a point
      // 2500 out is ring 2.
      return Mathf.Clamp(Mathf.FloorToInt(new Vector2(p.x, p.z).magnitude / w), 0, 15);
    }
    internal static Table Ring(int i) => Parse(ZallarexConfig.MonRings[Mathf.Clamp(i, 0, 15)].Value);

    internal static Heightmap.Biome BiomeAt(Vector3 p)
    {
      try { return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(p) : Heightmap.Biome.Meadows; }
      catch { return Heightmap.Biome.Meadows; }
    }

    // sum of the area's rolls: ring + biome + night
    internal static int RollStars(Character c)
    {
      Vector3 p = c.transform.position;
      int s = Ring(RingIndex(p)).Roll();
      ConfigEntry<string> b;
      if (ZallarexConfig.MonBiomeBonus.TryGetValue(BiomeAt(p), out b)) s += Parse(b.Value).Roll();
      if (EnvMan.instance != null && EnvMan.IsNight()
        && (!c.IsBoss() || ZallarexConfig.MonBossNight.Value)) s += Parse(ZallarexConfig.MonNight.Value).Roll();
      // Negative rolls can pull the sum below zero, so it is clamped to 0.
      return Mathf.Max(0, s);
    }

    // players near the monster, count applied to health and damage (>= 1)
    internal static int PlayersNear(Character c)
    {
      try
      {
        // Clamped to at least 1, so every (players - 1) term is zero for a lone player.
        return Mathf.Clamp(Player.GetPlayersInRangeXZ(c.transform.position, ZallarexConfig.MonMpRange.Value), 1, Mathf.Max(1, ZallarexConfig.MonMpCap.Value));
      }
      catch { return 1; }
    }

    // maxHealth / baseHealth: the stars' share times the per-player health factor
    internal static float HealthMult(Character c)
    {
      float baseHp = Mathf.Max(1f, c.m_health);
      return Mathf.Max(0.01f, StarHealth(c, baseHp) / baseHp * GroupHealth(c));
    }

    // the stars' share over the type's own health, nothing else applied
    internal static float StarHealth(Character c, float baseHp)
    {
      if (c.IsBoss())
      {
        // bosses scale on their own pool, with an optional squared term
        float pct = Mathf.Max(0f, ZallarexConfig.MonBossHp.Value) / 100f;
        float sq = ZallarexConfig.MonBossHpSq == null ? 0f : Mathf.Max(0f, ZallarexConfig.MonBossHpSq.Value) / 100f;
        int bs = Stars(c);
        // MonBossHp 50 and MonBossHpSq 10 at 3 stars give 1 + 1.5 + 0.9 = 3.4 times base health.
        return baseHp * (1f + pct * bs + sq * bs * bs);
      }
      float p = ZallarexConfig.MonHp.Value / 100f;
      // The floor raises the basis for weak types. With base 50, floor 200 and MonHp 10, each star
      // adds 20 rather than 5.
      float basis = Mathf.Max(baseHp, Mathf.Max(0f, ZallarexConfig.MonHpFloor.Value));
      float flat = ZallarexConfig.MonHpFlat == null ? 0f : Mathf.Max(0f, ZallarexConfig.MonHpFlat.Value);
      float sqHp = ZallarexConfig.MonHpFlatSq == null ? 0f : Mathf.Max(0f, ZallarexConfig.MonHpFlatSq.Value);
      int n = Stars(c);
      // With base 100, MonHp 50, flat 10, sq 5 and 2 stars: 100 + (50 + 10) * 2 + 5 * 4 = 240.
      return baseHp + (basis * p + flat) * n + sqHp * n * n;
    }

    // the per-player health factor on its own
    internal static float GroupHealth(Character c) =>
      1f + ZallarexConfig.MonMpHp.Value / 100f * (PlayersNear(c) - 1);

    // the settings a monster's health is rolled under: a monster whose stamp differs
    // gets its health redone
    static int _logged;
    internal static int HealthKey()
    {
      // Each knob enters in hundredths, so changes smaller than 0.005 leave the key as it is.
      int k = HealthFormulaVersion;
      k = k * 31 + Mathf.RoundToInt(ZallarexConfig.MonHp.Value * 100f);
      k = k * 31 + Mathf.RoundToInt((ZallarexConfig.MonHpFlat?.Value ?? 0f) * 100f);
      k = k * 31 + Mathf.RoundToInt((ZallarexConfig.MonHpFloor?.Value ?? 0f) * 100f);
      k = k * 31 + Mathf.RoundToInt((ZallarexConfig.MonHpFlatSq?.Value ?? 0f) * 100f);
      k = k * 31 + Mathf.RoundToInt(ZallarexConfig.MonBossHp.Value * 100f);
      k = k * 31 + Mathf.RoundToInt((ZallarexConfig.MonBossHpSq?.Value ?? 0f) * 100f);
      k = k * 31 + Mathf.RoundToInt((Affixes.EliteHealth?.Value ?? 0f) * 100f);
      // 0 is what a ZDO without a stamp reads back, so a real key is never allowed to be 0.
      return k != 0 ? k : 1;
    }

    // the settings key plus whether the monster carries an elite health factor
    internal static int KeyFor(Character c)
    {
      // Elite health is folded in, so gaining or losing an elite factor also forces a rebuild.
      int k = HealthKey() * 31 + (Affixes.HealthFactor(c) == 1f ? 0 : 1);
      return k != 0 ? k : 1;
    }

    // rebuild a rolled monster's health under today's settings, keeping its health share.
    // Owner only.
    internal static void RefreshHealth(Character c, ZNetView nv)
    {
      if (!Enabled || !IsMonster(c) || nv == null || !nv.IsValid() || !nv.IsOwner() || c.IsTamed() || c.IsDead()) return;
      ZDO z = nv.GetZDO();
      if (!z.GetBool(RolledKey, false)) return;       // spawn rolls handle fresh monsters
      int key = KeyFor(c);
      if (z.GetInt(HealthKeyName, 0) == key) return;
      // Stamped before the rebuild, so an exception below isn't retried every second.
      z.Set(HealthKeyName, key);                      // stamp first
      float old = Mathf.Max(1f, c.GetMaxHealth());
      float hp = c.GetHealth();
      c.SetLevel(c.GetLevel());                       // setter re-runs SetupMaxHealth on this roll
      float now = c.GetMaxHealth();
      // Health share is kept. 300 of 400 becomes 450 of a new 600. Within half a point of full
      // counts as full.
      c.SetHealth(hp >= old - 0.5f ? now : now * Mathf.Clamp01(hp / old));
      // Logging stops after 12 rebuilds per session.
      if (_logged < 12)
      {
        _logged++;
        Plugin.Log.LogInfo("Monster health: " + c.name.Replace("(Clone)", "") + " (" + Stars(c) + " stars) redone under the current settings: " + old.ToString("0.#") + " -> " + now.ToString("0.#"));
      }
    }

    // per-star damage factor over the attack's damage (basis for the floor/squared terms),
    // times the per-player factor
    internal static float DamageMult(Character c, float baseDamage)
    {
      float perStar = (c.IsBoss() ? ZallarexConfig.MonBossDmg.Value : ZallarexConfig.MonDmg.Value) / 100f;
      float floor = Mathf.Max(0f, ZallarexConfig.MonDmgFloor.Value);
      // A floor above the attack's damage scales the per-star bonus up. Base 20 with floor 60
      // gives basis 3.
      float basis = baseDamage > 0.01f && floor > baseDamage ? floor / baseDamage : 1f;
      int n = Stars(c);
      float factor = 1f + perStar * n * basis;
      float sq = ZallarexConfig.MonDmgFlatSq == null ? 0f : Mathf.Max(0f, ZallarexConfig.MonDmgFlatSq.Value);
      // Dividing by the damage adds about sq * n² flat damage. sq 4 at 3 stars on a 40 attack adds
      // 0.9 to the factor, which is 36 damage.
      if (sq > 0f && baseDamage > 0.01f) factor += sq * n * n / Mathf.Max(baseDamage, floor);   // squared term, damage-normalised
      float group = 1f + ZallarexConfig.MonMpDmg.Value / 100f * (PlayersNear(c) - 1);
      return Mathf.Max(0.01f, factor * group);
    }

    // the pure star+group factor, without a damage basis
    internal static float DamageMult(Character c)
    {
      float perStar = (c.IsBoss() ? ZallarexConfig.MonBossDmg.Value : ZallarexConfig.MonDmg.Value) / 100f;
      // Same star and group terms as the overload above, but with no floor or squared term.
      float star = 1f + perStar * Stars(c);
      float group = 1f + ZallarexConfig.MonMpDmg.Value / 100f * (PlayersNear(c) - 1);
      return Mathf.Max(0.01f, star * group);
    }

    // grows every second star; an elite's size compounds with the stars'
    internal static float SizeMult(Character c)
    {
      if (!ZallarexConfig.MonSizeInDungeons.Value && InDungeon(c.transform.position)) return 1f;
      float perStar = (c.IsBoss() ? ZallarexConfig.MonBossSize.Value : ZallarexConfig.MonSize.Value) / 100f;
      // Integer division grows size only every second star: stars 2 and 3 count 1, star 4 counts
      // 2. MonSize 10 at 4 stars gives 1.2.
      return (1f + perStar * (Stars(c) / 2)) * Affixes.SizeFactor(c);
    }

    internal static float LootMult(Character c)
    {
      // MonLoot 50 at 2 stars gives 2.0.
      return 1f + ZallarexConfig.MonLoot.Value / 100f * Stars(c);
    }

    // spawn-time roll: owner only, once per monster
    // returns false when a non-owner can't tell yet (the owner rolls it and sends it back)
    internal static bool Setup(Character c)
    {
      if (!Enabled || !IsMonster(c)) return true;
      var nv = c.GetComponent<ZNetView>();
      // A false return makes the helper retry next second.
      if (nv == null || !nv.IsValid()) return false;
      ZDO z = nv.GetZDO();
      // Non-owners wait for the owner's roll to arrive before setting up.
      if (!nv.IsOwner() && !z.GetBool(RolledKey, false)) return false;
      if (nv.IsOwner() && !z.GetBool(RolledKey, false))
      {
        // Marked before anything else, so the level is rolled at most once even if a later step
        // throws.
        z.Set(RolledKey, true);
        bool rare = z.GetBool("EventCreature", false);
        bool vent = rare && ZallarexConfig.MonRaidArea != null && ZallarexConfig.MonRaidArea.Value;
        int extra = 0;
        if (c.IsBoss() && !c.IsTamed() && BossIntensity.TakeSpawn(c, out extra)) BossLimits.Start(z);
        int conLevel = ConsoleSpawnLevel.Take(c);                  // console spawn: the player's requested level, never stars
        if (conLevel > 0)
        {
          float mx = Mathf.Max(1f, c.GetMaxHealth());
          c.SetLevel(conLevel);                                   // setter re-runs SetupMaxHealth
          if (c.GetHealth() >= mx - 0.5f) c.SetHealth(c.GetMaxHealth());
        }
        else if ((!rare || vent) && !c.IsTamed())                 // event creatures keep their level unless raid areas roll too
        {
          float mx = Mathf.Max(1f, c.GetMaxHealth());
          float oldHp = c.GetHealth();
          // Ordinary spawns start from level 1. A 2-star roll plus no extra gives level 3. Event
          // creatures build on their current level instead.
          c.SetLevel(RollStars(c) + (rare ? Mathf.Max(1, c.GetLevel()) : 1) + extra);        // setter re-runs SetupMaxHealth
          float now = c.GetMaxHealth();
          c.SetHealth(oldHp >= mx - 0.5f ? now : now * Mathf.Clamp01(oldHp / mx)); // full stays full; else keep the share across the resize
        }
        if (!c.IsTamed()) Affixes.Roll(c, z, rare);
        if (Affixes.HealthFactor(c) != 1f)                         // elite health factor: rebuild the pool with it
        {
          float mx = Mathf.Max(1f, c.GetMaxHealth());
          float oldHp = c.GetHealth();
          c.SetLevel(c.GetLevel());                                // setter re-runs SetupMaxHealth
          float now = c.GetMaxHealth();
          c.SetHealth(oldHp >= mx - 0.5f ? now : now * Mathf.Clamp01(oldHp / mx));
        }
        // The key is stamped here so RefreshHealth doesn't redo a freshly rolled monster.
        z.Set(HealthKeyName, KeyFor(c));
      }
      // Runs each time Setup completes on a client, owner or not.
      Aggression.Apply(c);
      return true;
    }

    internal static void Patch(Harmony h)
    {
      PatchContext ctx = default(PatchContext);
      ctx.h = h;
      TryPatch(typeof(Character), "SetupMaxHealth", typeof(MonsterHealthPatch), "Prefix", null, ref ctx);
      TryPatch(typeof(Attack), "GetLevelDamageFactor", typeof(MonsterDamagePatch), null, "Postfix", ref ctx);
      TryPatch(typeof(CharacterDrop), "GenerateDropList", typeof(MonsterLootPatch), "Prefix", "Postfix", ref ctx);
      // the game's difficulty damage scaling is neutralised while monster control is on:
      // the monster knobs already carry the damage budget
      TryPatch(typeof(Game), "GetDifficultyDamageScaleEnemy", typeof(MonsterControl), null, "NoVanillaScale", ref ctx);
      TryPatch(typeof(Game), "GetDifficultyDamageScalePlayer", typeof(MonsterControl), null, "NoVanillaScale", ref ctx);
      // console spawn level (`spawn <name> <amount> <level>`): remember which Characters
      // came out of the console so the roll leaves them alone
      TryPatch(typeof(Terminal), "TryRunCommand", typeof(ConsoleSpawnLevel), "Before", "After", ref ctx);
    }

    /// <summary>
    /// Result 1 neutralises the difficulty scale while monster control is on.
    /// </summary>
    static void NoVanillaScale(ref float __result)
    {
      if (Enabled) __result = 1f;
    }
  }

  // the character's level the spawn asked for, taken from the console:
  // `spawn <name> <amount> <level>` (Before arms the level, After disarms, Awake takes it)
  static class ConsoleSpawnLevel
  {
    /// <summary>
    /// -1 means no console level is armed.
    /// </summary>
    static int _level = -1;
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Character, object> _made = new System.Runtime.CompilerServices.ConditionalWeakTable<Character, object>();

    internal static void Before(object[] __args)
    {
      // Cleared first, so any command that fails to parse leaves nothing armed.
      _level = -1;
      try
      {
        string[] a = (((__args != null && __args.Length > 0) ? (__args[0] as string) : null) ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        int l;
        // "spawn Troll 2 3" arms level 3. Levels below 1 and non-numbers are ignored.
        if (a.Length >= 4 && a[0].Equals("spawn", StringComparison.OrdinalIgnoreCase) && int.TryParse(a[3], out l) && l >= 1) _level = l;
      }
      catch { }
    }
    internal static void After() { _level = -1; }

    internal static void Made(Character c)
    {
      if (_level < 1 || c == null || c.IsPlayer()) return;
      // Add throws on an existing key, so any old entry is removed first.
      _made.Remove(c);
      _made.Add(c, _level);
    }
    internal static int Take(Character c)
    {
      object l;
      if (c == null || !_made.TryGetValue(c, out l)) return 0;
      // Taking removes the entry, so a console level is applied only once.
      _made.Remove(c);
      return l is int ? (int)l : 0;
    }
  }

  [HarmonyPatch(typeof(Character), "Awake")]
  static class MonsterAwakePatch
  {
    static void Postfix(Character __instance)
    {
      if (__instance != null && !__instance.IsPlayer() && __instance.GetComponent<MonsterLevelHelper>() == null)
        __instance.gameObject.AddComponent<MonsterLevelHelper>();
      // Characters spawned by a console command Awake inside it, between Before and After, so this
      // sees the armed level.
      ConsoleSpawnLevel.Made(__instance);
      if (__instance != null && __instance.IsBoss() && __instance.GetComponent<BossLimiter>() == null)
        __instance.gameObject.AddComponent<BossLimiter>();
    }
  }

  // rolls the level once the monster is alive, then keeps its size, health and elite
  // effects up to date once a second
  sealed class MonsterLevelHelper : MonoBehaviour
  {
    Character _c;
    ZNetView _nv;
    Vector3 _baseScale;
    float _next;
    bool _setUp;
    float _appliedSize = 1f;
    GameObject _cmdRing, _leechRing;
    float _cmdR, _leechR;
    float _nextSync;
    string _syncedEffects;

    void Awake()
    {
      _c = GetComponent<Character>();
      _nv = GetComponent<ZNetView>();
      // Base scale is captured before any size multiplier, so later multipliers are applied to it
      // rather than compounding.
      _baseScale = transform.localScale;
    }
    void Start()
    {
      var nv = GetComponent<ZNetView>();
      if (nv != null) nv.Register("ZallaRex_MageHunter", delegate (long sender) { Affixes.OnHunterRpc(_c); });
      TrySetup();
      UpdateSize();
    }

    void Update()
    {
      if (Time.time >= _nextSync)
      {
        // Effect sync runs every 0.5 s, apart from the once-a-second work below.
        _nextSync = Time.time + 0.5f;
        try { UI.MonsterSync.Publish(_c, ref _syncedEffects); } catch { }
      }
      if (Time.time < _next) return;
      _next = Time.time + 1f;
      // Setup is retried each second until it returns true. After that, the health key is checked
      // each second instead.
      if (!_setUp) TrySetup();
      else try { MonsterControl.RefreshHealth(_c, _nv); } catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Monster health: " + e.Message); }
      UpdateSize();
      try { Affixes.Tick(_c); } catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Elite: " + e.Message); }
      // the elite range rings, shown while the elite is alive and has the affix
      try
      {
        bool elite = Affixes.Active && _c != null && !_c.IsDead();
        AffixRings.Keep(ref _cmdRing, ref _cmdR, elite && Affixes.Has(_c, AffixId.Commander), _c, Affixes.CommanderRange.Value, AffixRings.CommanderColor, "ZallaRex_CommanderRing");
        AffixRings.Keep(ref _leechRing, ref _leechR, elite && Affixes.Has(_c, AffixId.LeechingAura), _c, Affixes.LeechRange.Value, AffixRings.LeechColor, "ZallaRex_LeechRing");
      }
      catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Elite rings: " + e.Message); }
    }

    void TrySetup()
    {
      try { _setUp = MonsterControl.Setup(_c); }
      catch (Exception e) { _setUp = true; Plugin.Log.LogWarning("Monster levels: " + e.Message); }
    }

    void UpdateSize()
    {
      if (_c == null) return;
      if (!MonsterControl.Enabled) return;
      float m = MonsterControl.SizeMult(_c);
      // Approximately skips a rescale for float noise when the multiplier hasn't really changed.
      if (Mathf.Approximately(m, _appliedSize)) return;
      _appliedSize = m;
      transform.localScale = _baseScale * m;
    }
  }

  static class MonsterHealthPatch
  {
    static readonly MethodInfo BaseHealth = AccessTools.Method(typeof(Character), "GetMaxHealthBase");
    static int _logged;
    internal static bool Prefix(Character __instance)
    {
      // summons never take the monster health scaling: their pool is the flat value stamped on them
      if (__instance != null && ZallarexSummons.IsSummon(__instance))
      {
        var nv0 = __instance.GetComponent<ZNetView>();
        float flat = nv0 != null && nv0.IsValid() ? nv0.GetZDO().GetFloat("zallarex_summon_hp", 0f) : 0f;
        // A summon with no stamped value falls back to the engine's own health math.
        if (flat <= 0f) return true;               // never stamped: keep the engine's own math
        __instance.SetMaxHealth(flat);
        return false;
      }
      if (!MonsterControl.Enabled || __instance == null || __instance.IsPlayer()) return true;
      float baseHp = __instance.m_health;
      // m_health stands in if GetMaxHealthBase can't be called.
      try { if (BaseHealth != null) baseHp = (float)BaseHealth.Invoke(__instance, null); } catch { }
      float v = Mathf.Max(1f, MonsterControl.StarHealth(__instance, baseHp) * MonsterControl.GroupHealth(__instance) * Affixes.HealthFactor(__instance));
      __instance.SetMaxHealth(v);
      if (_logged < 12 && MonsterControl.Stars(__instance) > 0)
      {
        _logged++;
        Plugin.Log.LogInfo(string.Format("Monster health: {0} stars {1}, base {2:0.#}, per star {3:0.#}%, floor {4:0.#}, flat {5:0.#}, players x{6:0.##} -> {7:0.#} (now {8:0.#})",
          __instance.name, MonsterControl.Stars(__instance), baseHp, ZallarexConfig.MonHp.Value, ZallarexConfig.MonHpFloor?.Value, ZallarexConfig.MonHpFlat?.Value, MonsterControl.GroupHealth(__instance), v, __instance.GetMaxHealth()));
      }
      // false skips the engine's SetupMaxHealth, so only the value set here stands.
      return false;
    }
  }

  static class MonsterDamagePatch
  {
    static readonly FieldInfo Who = AccessTools.Field(typeof(Attack), "m_character");
    static readonly FieldInfo Weapon = AccessTools.Field(typeof(Attack), "m_weapon");
    internal static void Postfix(Attack __instance, ref float __result)
    {
      if (!MonsterControl.Enabled) return;
      Character who = null;
      try { who = Who?.GetValue(__instance) as Character; } catch { }
      if (who == null || who.IsPlayer()) return;
      float baseDamage = 0f;
      try
      {
        var w = Weapon?.GetValue(__instance) as ItemDrop.ItemData;
        // The weapon's total damage times the attack's multiplier. The multiplier has a 0.01
        // floor, so the base never collapses to zero.
        if (w != null && w.m_shared != null) baseDamage = w.m_shared.m_damages.GetTotalDamage() * Mathf.Max(0.01f, __instance.m_damageMultiplier);
      }
      catch { }
      // Replaces the engine's level damage factor outright, not on top of it.
      __result = MonsterControl.DamageMult(who, baseDamage);
    }
  }

  // level-multiplied drops (trophies excluded by the engine's own flag) take the configured
  // per-star loot multiplier instead of the engine's level multiplier; the fractional part
  // of the scaled count is a chance for one more
  static class MonsterLootPatch
  {
    static readonly FieldInfo Owner = AccessTools.Field(typeof(CharacterDrop), "m_character");
    internal static void Prefix(CharacterDrop __instance, out List<CharacterDrop.Drop> __state)
    {
      __state = null;
      if (!MonsterControl.Enabled || __instance.m_drops == null) return;
      foreach (var d in __instance.m_drops)
      {
        if (d == null || !d.m_levelMultiplier) continue;
        (__state ?? (__state = new List<CharacterDrop.Drop>())).Add(d);
        // The engine's level multiplier is switched off for this call and remembered, so Postfix
        // can apply the loot factor and restore the flag.
        d.m_levelMultiplier = false;
      }
    }
    internal static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result, List<CharacterDrop.Drop> __state)
    {
      if (__state == null) return;
      // Flags are restored before any early return, so the drop table is never left altered.
      foreach (var d in __state) d.m_levelMultiplier = true;
      Character owner = null;
      try { owner = Owner?.GetValue(__instance) as Character; } catch { }
      if (owner == null || __result == null) return;
      float mult = MonsterControl.LootMult(owner);
      if (mult <= 1.0001f) return;
      var scaled = new HashSet<GameObject>();
      foreach (var d in __state) if (d.m_prefab != null) scaled.Add(d.m_prefab);
      for (int i = 0; i < __result.Count; i++)
      {
        if (!scaled.Contains(__result[i].Key)) continue;
        // 3 items at 1.5 gives 4.5: always 4, plus 1 more half the time.
        float amount = __result[i].Value * mult;
        int n = Mathf.FloorToInt(amount);
        if (UnityEngine.Random.value < amount - n) n++;
        __result[i] = new KeyValuePair<GameObject, int>(__result[i].Key, n);
      }
    }
  }

  // per-biome aggression (0-1) applied to a monster's AI once, when it is set up
  static class Aggression
  {
    static readonly System.Collections.Generic.Dictionary<string, FieldInfo> _fields = new System.Collections.Generic.Dictionary<string, FieldInfo>();

    static FieldInfo F(Type t, string name)
    {
      string key = t.FullName + "." + name;
      FieldInfo f;
      // Misses are cached as null too, so absent fields are looked up only once.
      if (!_fields.TryGetValue(key, out f)) _fields[key] = f = AccessTools.Field(t, name);
      return f;
    }
    static void Mul(object o, string name, float k)
    {
      FieldInfo f = F(o.GetType(), name);
      // Fields of another type are skipped rather than cast.
      if (f != null && f.FieldType == typeof(float)) f.SetValue(o, (float)f.GetValue(o) * k);
    }
    static void Set(object o, string name, bool v)
    {
      FieldInfo f = F(o.GetType(), name);
      if (f != null && f.FieldType == typeof(bool)) f.SetValue(o, v);
    }

    internal static void Apply(Character c)
    {
      var ai = c.GetComponent<MonsterAI>();
      if (ai == null || c.IsTamed()) return;
      float v = 0f;
      ConfigEntry<float> e;
      // Biome aggression is clamped to 0-1, and 0 or no entry leaves the AI untouched.
      if (ZallarexConfig.MonAggression.TryGetValue(MonsterControl.BiomeAt(c.transform.position), out e)) v = Mathf.Clamp01(e.Value);
      if (v <= 0f) return;
      try
      {
        // shorter and rarer circling, lower flee threshold, wider senses and chase;
        // high settings also stop circling while charging and fleeing when not alerted,
        // near-full ones drop the fear of fire
        Mul(ai, "m_circleTargetDuration", 1f - 0.75f * v);
        Mul(ai, "m_circleTargetInterval", 1f + 2f * v);
        Mul(ai, "m_fleeIfLowHealth", 1f - v);
        Mul(ai, "m_viewRange", 1f + 0.5f * v);
        Mul(ai, "m_hearRange", 1f + 0.5f * v);
        Mul(ai, "m_maxChaseDistance", 1f + v);
        if (v >= 0.7f)
        {
          Set(ai, "m_circulateWhileCharging", false);
          Set(ai, "m_fleeIfNotAlerted", false);
        }
        if (v >= 0.9f) Set(ai, "m_afraidOfFire", false);
      }
      catch (Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Aggression: " + ex.Message); }
    }
  }

  // stars bonus on monster heals: every SE_Stats heal flows through Setup
  static class MonsterHeals
  {
    // the caster of the heal being set up, when known
    [ThreadStatic] internal static Character Source;

    internal static float Scale(Character c, float amount)
    {
      if (amount <= 0f || !MonsterControl.Enabled || ZallarexConfig.MonHealScale == null || !ZallarexConfig.MonHealScale.Value) return amount;
      if (!MonsterControl.IsMonster(c) || c.IsTamed()) return amount;
      // a monster caster's stars count instead of the target's
      int stars = Source != null && Source != c && MonsterControl.IsMonster(Source) && !Source.IsTamed() ? Source.GetLevel() - 1 : c.GetLevel() - 1;
      if (stars <= 0) return amount;
      float per = Mathf.Max(0f, ZallarexConfig.MonHealPer.Value) / 100f;
      float sq = Mathf.Max(0f, ZallarexConfig.MonHealSq.Value);
      // A 100 heal with MonHealPer 10 and MonHealSq 2 at 3 stars gives 100 * 1.3 + 18 = 148.
      return amount * (1f + per * stars) + sq * stars * stars;
    }
  }

  [HarmonyPatch(typeof(SE_Stats), "Setup")]
  static class MonsterHealsPatch
  {
    static void Prefix(SE_Stats __instance, Character character)
    {
      try
      {
        if (__instance == null || __instance is SE_ZallaRex_Rejuvenation) return;      // potion heals don't scale
        // Scaled in the prefix, before Setup, so the effect starts from the scaled amounts.
        if (__instance.m_healthOverTime > 0f) __instance.m_healthOverTime = MonsterHeals.Scale(character, __instance.m_healthOverTime);
        if (__instance.m_healthUpFront > 0f) __instance.m_healthUpFront = MonsterHeals.Scale(character, __instance.m_healthUpFront);
      }
      catch { }
    }
  }
}
