/*
 * Lets players stand on water near any player running Frozen Path, instead of swimming. The
 * caster's client drains Eitr on each fixed tick and rebroadcasts its radius by routed RPC. Every
 * client keeps these broadcasts in a shared table of casters with expiry times. Each local
 * FixedUpdate then checks whether the local player is inside a radius and, if so, places a hidden
 * floor collider under them. It also builds ring and frost-sheet visuals for each live caster, and
 * patches the swim checks so the local player does not swim while on ice.
 */
using System.Collections.Generic;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZallaRex.Mage;
// Frozen Path: a caster turns the water around them to ice. Players within a
// caster's radius stand on the water surface instead of swimming. An invisible
// floor collider is kept just below the local water level under the local
// player while the effect covers them; other characters nearby ignore that
// collider. Swimming checks report false for the local player while on ice.
internal static class FrozenPath
{
    private const string Rpc = "ZallaRex_FrozenPath";
    private static bool _registered;
    private static GameObject _floor;
    private static GameObject _ring;   // frost ring around the skater
    private static Material _ringMat;
    private static Mage_FrozenPath _mine;
    /// <summary>
    /// Seconds left until the caster's next rebroadcast; counts down in CasterTick.
    /// </summary>
    private static float _announce;
    /// <summary>
    /// Fractional Eitr owed but not yet taken, so drain rates below one point per tick still add up
    /// to whole points.
    /// </summary>
    private static float _drainCarry;
    /// <summary>
    /// The TTL is longer than the rebroadcast interval, so a client keeps the effect alive if it
    /// misses up to two announcements.
    /// </summary>
    private const float AnnounceEvery = 4f, AnnounceTtl = 10f;
    internal static bool OnIce;   // true while standing over/on the iced water
    private static BoxCollider _box;
    /// <summary>
    /// Time.time of the next allowed KeepOthersOff scan.
    /// </summary>
    private static float _nextIgnore;

    /// <summary>
    /// True only if the local player's own broadcast has reached the shared table and has not
    /// expired.
    /// </summary>
    internal static bool IsCasterActive
    {
        get
        {
            var p = Player.m_localPlayer;
            return p != null && Active.TryGetValue(p.GetPlayerID(), out var a) && Time.time < a.Expiry;
        }
    }

    /// <summary>
    /// Safe to call repeatedly; Broadcast calls it each time in case the RPC system came up after
    /// Game.Start.
    /// </summary>
    internal static void Register()
    {
        if (_registered || ZRoutedRpc.instance == null) return;
        _registered = true;
        ZRoutedRpc.instance.Register<long, float, float>(Rpc, OnRpc);
    }

    /// <summary>
    /// Clears _registered so the next Register call re-registers on the new RPC instance, and
    /// destroys every per-caster visual.
    /// </summary>
    internal static void Reset()
    {
        _registered = false;
        Active.Clear();
        _mine = null;
        foreach (var go in Spheres.Values) if (go != null) Object.Destroy(go);
        Spheres.Clear();
        foreach (var d in Discs.Values) if (d != null) Object.Destroy(d.gameObject);
        Discs.Clear();
    }

    /// <summary>
    /// Sets the countdown to a full interval because the broadcast below already counts as the
    /// first announcement.
    /// </summary>
    internal static void TurnOn(Player p, Mage_FrozenPath skill)
    {
        _mine = skill; _announce = AnnounceEvery;
        Broadcast(p, ZallarexUtils.CalculateSkillValue(skill, -1), AnnounceTtl);
    }

    /// <summary>
    /// A zero duration makes every receiver drop this caster from its table in OnRpc.
    /// </summary>
    internal static void TurnOff(Player p)
    {
        _mine = null;
        Broadcast(p, 0f, 0f);
    }

    /// <summary>
    /// Runs only on the caster's client. It stops the effect if the player died, the skill object
    /// was replaced, or its level fell to zero.
    /// </summary>
    private static void CasterTick(Player p, float dt)
    {
        if (_mine == null) return;
        if (p.IsDead() || Progress.Current?.GetSkill("Mage_FrozenPath") != _mine || _mine.Level <= 0)
        { TurnOff(p); return; }
        // Example: a rate of 2.5 Eitr/s with a 0.02s fixed step adds 0.05 per tick, so one whole
        // point is taken about every 20 ticks.
        float drain = _mine.DrainAt() * Balance.CostFactor("Mage_FrozenPath");
        if (drain > 0f)
        {
            _drainCarry += drain * dt;
            if (_drainCarry >= 1f)
            {
                float take = Mathf.Floor(_drainCarry);
                _drainCarry -= take;
                // Stops only when the whole points now due exceed current Eitr; the leftover
                // fraction stays in the carry.
                if (p.GetEitr() < take)
                { TurnOff(p); p.Message(MessageHud.MessageType.Center, "<color=#7ec8ff>Frozen Path: out of Eitr</color>"); return; }
                p.UseEitr(take);
            }
        }
        _announce -= dt;
        if (_announce <= 0f) { _announce = AnnounceEvery; Broadcast(p, ZallarexUtils.CalculateSkillValue(_mine, -1), AnnounceTtl); }
    }

    /// <summary>
    /// Target 0 sends the RPC to every peer; with no RPC system the call is applied locally, so
    /// single-player still works.
    /// </summary>
    internal static void Broadcast(Player caster, float radius, float duration)
    {
        Register();
        long id = caster.GetPlayerID();
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, id, radius, duration);
        else OnRpc(0L, id, radius, duration);
    }

    /// <summary>
    /// Expiry is computed with the receiver's own clock, so peers need no clock sync; a later
    /// message for the same caster overwrites the earlier one.
    /// </summary>
    private static void OnRpc(long sender, long caster, float radius, float duration)
    {
        if (duration <= 0f) Active.Remove(caster);
        else Active[caster] = (radius, Time.time + duration);
    }

    /// <summary>
    /// Keyed by player ID; holds the effect radius and the local Time.time at which the entry
    /// lapses.
    /// </summary>
    private static readonly Dictionary<long, (float Radius, float Expiry)> Active = new();
    private static readonly Dictionary<long, GameObject> Spheres = new();
    private static readonly Dictionary<long, FrostDisc> Discs = new();

    /// <summary>
    /// Keeps Spheres and Discs in step with Active. It removes visuals whose caster expired or is
    /// no longer loaded, then creates missing ones for live casters.
    /// </summary>
    private static void UpdateSpheres()
    {
        // reconcile: drop expired/gone casters
        var dead = new List<long>();
        foreach (var kv in Spheres)
            if (kv.Value == null || !Active.TryGetValue(kv.Key, out var a) || Time.time >= a.Expiry || Player.GetPlayer(kv.Key) == null)
                dead.Add(kv.Key);
        foreach (var id in dead)
        {
            if (Spheres[id] != null) Object.Destroy(Spheres[id]);
            Spheres.Remove(id);
            if (Discs.TryGetValue(id, out var d) && d != null) Object.Destroy(d.gameObject);
            Discs.Remove(id);
        }
        foreach (var kv in Active)
        {
            if (Time.time >= kv.Value.Expiry) continue;
            var p = Player.GetPlayer(kv.Key);
            if (p == null) continue;
            // The sphere is parented to the caster, so it moves with them and needs no per-frame
            // update here.
            if (!Spheres.ContainsKey(kv.Key)) Spheres[kv.Key] = FrostSphere.Create(p.transform);
            // frost disc follows the caster, sized to the effect radius
            if (!Discs.TryGetValue(kv.Key, out var disc) || disc == null)
                Discs[kv.Key] = disc = FrostDisc.Create(p.transform);
            // Updated each tick so the disc rebuilds its mesh when a rebroadcast changes the
            // radius.
            disc.Radius = kv.Value.Radius;
        }
    }

    /// <summary>
    /// Returns true if any unexpired caster is loaded and within its radius of me; a caster always
    /// covers themselves whatever the radius. It also prunes expired entries after the loop, not
    /// during it.
    /// </summary>
    private static bool Covered(Player me)
    {
        bool any = false;
        var dead = new List<long>();
        foreach (var kv in Active)
        {
            if (Time.time >= kv.Value.Expiry) { dead.Add(kv.Key); continue; }
            var p = Player.GetPlayer(kv.Key);
            if (p == null) continue;
            if (p == me || Vector3.Distance(p.transform.position, me.transform.position) <= kv.Value.Radius)
                any = true;
        }
        foreach (long d in dead) Active.Remove(d);
        return any;
    }

    private static void Tick(Player p)
    {
        // Dead or attached players are never on ice, and an empty table skips the distance checks.
        bool cover = Active.Count > 0 && !p.IsDead() && !p.IsAttached() && Covered(p);
        float water = cover ? WaterLevel(p.transform.position, 0f) : -10000f;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p.transform.position) : -10000f;
        // skate on the surface only where the water is deeper than 0.3m and the player hasn't sunk below it
        OnIce = cover && water > ground + 0.3f && p.transform.position.y > water - 1.2f;
        if (!OnIce)
        {
            Hide();
            return;
        }
        // Floor and ring are built lazily the first time the player is on ice, then only hidden
        // and shown again.
        if (_floor == null)
        {
            _floor = new GameObject("ZallaRex_FrozenPathFloor");
            _floor.layer = LayerMask.NameToLayer("static_solid");
            var col = _floor.AddComponent<BoxCollider>();
            // A 40m square slab. The recenter rule below keeps the player at least 8m inside its
            // edge.
            col.size = new Vector3(40f, 0.4f, 40f);
            _box = col;
            _ignored.Clear(); _doneChars.Clear();
            // frost ring around the skater
            _ringMat = PalVisuals.GlowMaterial("pal_ring.png", new Color(0.75f, 0.92f, 1f));
            _ring = PalVisuals.Quad("ZallaRex_FrozenPathIce", _ringMat, null);
            _ring.transform.localScale = Vector3.one * 4.5f;
        }
        var pos = p.transform.position;
        if (!_floor.activeSelf)
        {
            _floor.SetActive(true);
            // Sits 0.2m below the calm water level, so the 0.4m-thick box's top face is level with
            // the surface.
            _floor.transform.position = new Vector3(pos.x, water - 0.2f, pos.z);
            _ignored.Clear(); _doneChars.Clear();  // fresh scan for newly near characters
            _nextIgnore = 0f;
        }
        var fp = _floor.transform.position;
        // Moves the slab only when the player is more than 12m off-center on either axis, or when
        // the water level has shifted by more than 0.05m.
        if (Mathf.Abs(pos.x - fp.x) > 12f || Mathf.Abs(pos.z - fp.z) > 12f || Mathf.Abs(fp.y - (water - 0.2f)) > 0.05f)
            _floor.transform.position = new Vector3(pos.x, water - 0.2f, pos.z);
        KeepOthersOff(p);
        _ring.SetActive(true);
        // Uses the higher of the calm and wavy levels, so the ring stays above the surface on wave
        // crests.
        _ring.transform.position = new Vector3(pos.x, Mathf.Max(water, WaterLevel(pos, 1f)) + 0.05f, pos.z);
        // Faces the quad downward, then spins it 20 degrees per second around its own axis.
        _ring.transform.rotation = Quaternion.LookRotation(Vector3.down) * Quaternion.Euler(0f, 0f, Time.time * 20f);
    }

    // Other characters near the floor must not stand on it: each newly seen
    // character's colliders ignore collision with the floor. Scans only every
    // 0.25s, handles each character once, and resets its memory past 4000 colliders.
    private static readonly HashSet<int> _ignored = new();
    private static readonly HashSet<int> _doneChars = new();
    private static readonly List<Collider> _cols = new();
    /// <summary>
    /// _doneChars is keyed by character instance ID, so a character that moves away and returns is
    /// not scanned again. The 35m horizontal range is wider than the slab's 20m half-width.
    /// </summary>
    private static void KeepOthersOff(Player p)
    {
        if (_box == null || Time.time < _nextIgnore) return;
        _nextIgnore = Time.time + 0.25f;
        var fc = _box.transform.position;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c == null || c == p) continue;
            var d = c.transform.position - fc;
            d.y = 0f;
            if (d.sqrMagnitude > 35f * 35f) continue;
            // HashSet.Add returns false for a character already handled, so its colliders are
            // skipped.
            if (!_doneChars.Add(c.GetInstanceID())) continue;
            c.GetComponentsInChildren<Collider>(_cols);
            foreach (var cl in _cols)
                if (cl != null && !cl.isTrigger && _ignored.Add(cl.GetInstanceID()))
                    Physics.IgnoreCollision(cl, _box, true);
        }
        // After a reset, nearby characters are scanned again on the next pass.
        if (_ignored.Count > 4000) { _ignored.Clear(); _doneChars.Clear(); }
    }

    /// <summary>
    /// Falls back to the zone's global water level if the liquid query throws, or to -10000 when no
    /// zone system exists; callers treat -10000 as no water.
    /// </summary>
    internal static float WaterLevel(Vector3 at, float waves = 1f)
    {
        try { return Floating.GetLiquidLevel(at, waves, LiquidType.Water); }
        catch { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f; }
    }

    [HarmonyPatch]
    private static class NoSwimPatch
    {
        /// <summary>
        /// Patches every bool instance method declared on Character with either name, including any
        /// overloads.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var m in typeof(Character).GetMethods(System.Reflection.BindingFlags.Instance |
                     System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if ((m.Name == "InLiquidSwimDepth" || m.Name == "IsSwimming") && m.ReturnType == typeof(bool) && m.DeclaringType == typeof(Character))
                    yield return m;
        }

        private static void Postfix(Character __instance, ref bool __result)
        {
            // Only flips a true result to false, and only for the local player, so other
            // characters still swim normally.
            if (__result && OnIce && __instance == Player.m_localPlayer)
                __result = false; // stand on the surface instead of swimming
        }
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    private static class TickPatch
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // The order matters: the caster update may remove the local entry before Tick reads
            // the table, and any exception skips the rest of this tick.
            try { CasterTick(__instance, Time.fixedDeltaTime); Tick(__instance); UpdateSpheres(); }
            catch (System.Exception ex) { if (Plugin.DebugLog.Value) Plugin.Log.LogWarning("Frozen Path: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    private static class RegisterPatch
    {
        private static void Postfix()
        {
            // Reset must come first because it clears the registered flag that Register checks.
            Reset(); // new world load: drop stale effects/objects from the previous one
            Register();
        }
    }

    /// <summary>
    /// Clears OnIce too, so the swim patch stops blocking swimming at once.
    /// </summary>
    private static void Hide()
    {
        OnIce = false;
        if (_floor != null && _floor.activeSelf) _floor.SetActive(false);
        if (_ring != null && _ring.activeSelf) _ring.SetActive(false);
    }
}

// Rotating frost rings with a light, attached to a Frozen Path caster.
internal sealed class FrostSphere : MonoBehaviour
{
    private static readonly Color Ice = new(0.60f, 0.85f, 1f);
    private readonly List<Transform> _rings = new();

    internal static GameObject Create(Transform character)
    {
        var go = new GameObject("ZallaRex_FrozenPathSphere");
        go.transform.SetParent(character, false);
        // Centred one metre above the character's origin.
        go.transform.localPosition = Vector3.up * 1.0f;
        go.AddComponent<FrostSphere>().Build();
        return go;
    }

    private void Build()
    {
        // Three ring planes at different tilts; alpha scales drop by 0.12 per ring, giving 0.75,
        // 0.63 and 0.51.
        var tilts = new[] { new Vector3(90, 0, 0), new Vector3(30, 0, 0), new Vector3(-30, 60, 0) };
        for (int i = 0; i < tilts.Length; i++)
        {
            var pivot = new GameObject("pivot").transform;
            pivot.SetParent(transform, false);
            pivot.localRotation = Quaternion.Euler(tilts[i]);
            var ring = PalVisuals.Quad("ring", PalVisuals.GlowMaterial("pal_ring.png", Ice * (0.75f - i * 0.12f)), pivot);
            ring.transform.localScale = Vector3.one * 2.2f;
            _rings.Add(ring.transform);
        }
        var light = PalVisuals.AddLight(gameObject, 4f, 0.6f);
        if (light != null) light.color = Ice;
    }

    private void Update()
    {
        // counter-rotating rings
        for (int i = 0; i < _rings.Count; i++)
        {
            // Direction alternates per ring and speed grows 40 per index: ring 0 at 90, ring 1 at
            // -130 and ring 2 at 170 degrees per second.
            float spin = (i % 2 == 0 ? 1f : -1f) * (90f + i * 40f) * Time.deltaTime;
            _rings[i].Rotate(0, 0, spin, Space.Self);
        }
    }
}

// A square frost sheet centered on a character at the water level, not
// parented to it (world-space size = radius). Its vertices follow the wave
// height so the sheet stays flush with the water surface.
internal sealed class FrostDisc : MonoBehaviour
{
    /// <summary>
    /// Followed each frame without parenting, so the sheet keeps world rotation and size; the disc
    /// destroys itself once this is gone.
    /// </summary>
    internal Transform Target;
    internal float Radius = 10f;
    /// <summary>
    /// Starts at -1 so the first LateUpdate always builds a mesh.
    /// </summary>
    private float _builtRadius = -1f;
    /// <summary>
    /// Grid cells per side: 25 by 25 vertices and 24 by 24 quads, for 1152 triangles.
    /// </summary>
    private const int N = 24;
    private Mesh _mesh;
    private Vector3[] _verts;
    private Renderer _renderer;
    private int _frame;
    private static Material _mat;

    internal static FrostDisc Create(Transform target)
    {
        var go = new GameObject("ZallaRex_FrozenPathFrost");
        var d = go.AddComponent<FrostDisc>();
        d.Target = target;
        go.AddComponent<MeshFilter>();
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = Material();
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        d._renderer = mr;
        return d;
    }

    /// <summary>
    /// Builds a flat grid spanning -Radius to +Radius on x and z. Example: radius 10 gives a vertex
    /// every 20/24, about 0.83m.
    /// </summary>
    private void BuildMesh()
    {
        _builtRadius = Radius;
        _verts = new Vector3[(N + 1) * (N + 1)];
        var uv = new Vector2[_verts.Length];
        var tris = new List<int>();
        for (int y = 0; y <= N; y++)
            for (int x = 0; x <= N; x++)
            {
                int i = y * (N + 1) + x;
                _verts[i] = new Vector3(((x / (float)N) * 2f - 1f) * Radius, 0f, ((y / (float)N) * 2f - 1f) * Radius);
                uv[i] = new Vector2(x / (float)N, y / (float)N);
            }
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                int i = y * (N + 1) + x;
                // Two triangles per cell, using the vertex to the right (i + 1), the one above (i
                // + N + 1) and the diagonal (i + N + 2).
                tris.Add(i); tris.Add(i + N + 1); tris.Add(i + 1);
                tris.Add(i + 1); tris.Add(i + N + 1); tris.Add(i + N + 2);
            }
        _mesh = new Mesh { name = "ZallaRex_FrostDisc" };
        _mesh.vertices = _verts;
        _mesh.uv = uv;
        _mesh.triangles = tris.ToArray();
        _mesh.RecalculateBounds(); // lets Unity frustum-cull distant meshes
        GetComponent<MeshFilter>().sharedMesh = _mesh;
    }

    /// <summary>
    /// Shared by all discs and built once. The fixed seed gives the same speckle pattern on every
    /// run.
    /// </summary>
    private static Material Material()
    {
        if (_mat != null) return _mat;
        // round frost texture with a bright rim band and a soft fade at the edge
        var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
        tex.wrapMode = TextureWrapMode.Clamp;
        var rnd = new System.Random(7);
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                float nx = (x + 0.5f) / 256f * 2f - 1f, ny = (y + 0.5f) / 256f * 2f - 1f;
                float dist = Mathf.Sqrt(nx * nx + ny * ny);
                // Pixels outside the inscribed circle are fully transparent, which makes the
                // square mesh look round.
                if (dist > 1f) { tex.SetPixel(x, y, Color.clear); continue; }
                float speck = (float)rnd.NextDouble();
                // level frost: uniform cover everywhere (not a dome), with rim band + fade at the edge
                float core = 0.07f + 0.08f * speck * speck;
                // The rim peaks at radius 0.96 and fades to zero 0.035 away on either side; the
                // outer term fades alpha to zero over the last 0.015 before the edge.
                float rim = Mathf.Clamp01(1f - Mathf.Abs(dist - 0.96f) / 0.035f);
                float outer = Mathf.Clamp01((1f - dist) / 0.015f);
                float a = Mathf.Clamp01(core + rim * 0.75f) * outer;
                var c = Color.Lerp(new Color(0.6f, 0.8f, 1f), Color.white, rim * 0.7f + speck * 0.2f);
                c.a = a;
                tex.SetPixel(x, y, c);
            }
        tex.Apply(true);
        // Tries each shader in turn and uses the first one found; the render queue places the
        // sheet among transparent objects.
        _mat = new Material(Shader.Find("Sprites/Default")
            ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
            ?? Shader.Find("UI/Default"))
        { mainTexture = tex, color = Color.white, renderQueue = 3050 };
        return _mat;
    }

    private void LateUpdate()
    {
        if (Target == null) { Destroy(gameObject); return; }
        // Rebuilds only if the radius changed by more than 0.01, so small float noise does not
        // rebuild the mesh.
        if (_mesh == null || Mathf.Abs(_builtRadius - Radius) > 0.01f) BuildMesh();
        var tp = Target.position;
        float water = FrozenPath.WaterLevel(tp, 0f); // calm mean surface
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(tp) : -10000f;
        // Only render where there's water near the character: a valid level,
        // ground not far above it, and the character not high above it.
        bool visible = water > -9000f && water > ground - Radius * 0.5f && tp.y < water + 6f;
        if (_renderer.enabled != visible) _renderer.enabled = visible;
        if (!visible) return;
        // The whole disc sits at the calm level; the per-vertex offsets below add the waves.
        transform.position = new Vector3(tp.x, water, tp.z);
        transform.rotation = Quaternion.identity;
        // every other frame, lift each vertex to the wave height at its position
        if ((_frame++ & 1) == 0)
        {
            for (int y = 0; y <= N; y++)
                for (int x = 0; x <= N; x++)
                {
                    int i = y * (N + 1) + x;
                    var v = _verts[i];
                    float h = FrozenPath.WaterLevel(new Vector3(tp.x + v.x, water, tp.z + v.z), 1f);
                    _verts[i] = new Vector3(v.x, (h - water) + 0.06f, v.z);
                }
            _mesh.vertices = _verts;
            _mesh.RecalculateBounds();
        }
    }
}
