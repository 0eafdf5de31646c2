/*
 * Builds holy-themed visual effects and carries requests for them over the network. Public request
 * methods write a kind number and that kind's arguments into a ZPackage. Send hands the package to
 * ZRoutedRpc under a single RPC name, with target 0L; when no RPC instance exists, it replays the
 * package locally. On each receiver, OnFx reads the kind and calls the matching local spawner or a
 * handler in another class. The spawners build GameObject trees from a shared quad mesh, mesh-only
 * clones of item prefabs and additive glow shells, then attach components such as FadeOut. Static
 * caches hold textures, shaders, materials and recolored effect templates, each filled on first
 * use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ZallaRex.Paladin
{
    public static class PalVisuals
    {
        /// <summary>FX kinds of OnFx that other classes send by name.</summary>
        public enum PalMsg { MeteorFall = 38, FlameWave = 39 }

        /// <summary>
        /// Default tint for the whole class. AddLight gives it to every light, and
        /// TintedGlowMaterial compares against it exactly to decide whether the grayscale copy of a
        /// texture is needed.
        /// </summary>
        public static readonly Color Gold = new Color(1f, 0.84f, 0.45f);
        /// <summary>
        /// Cache keyed by file name for decoded textures, and by "grey:" plus the file name for
        /// grayscale copies. Failed loads are stored as null, so a missing or bad file is not read
        /// again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// LoadImage is found by reflection on first use and reused for every later texture load.
        /// </summary>
        private static System.Reflection.MethodInfo _loadImage;

        /// <summary>
        /// The one RPC name carrying every effect kind. The registration in EnsureRpc and the
        /// invocation in Send must use the same string.
        /// </summary>
        private const string RpcName = "ZallaRex_PalFx";
        /// <summary>
        /// Remembers which ZRoutedRpc instance already holds the handler. The handler is registered
        /// exactly once per instance, and again whenever the instance is replaced.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Texture-space U of the point in the wing image that BuildWings places on the flap pivot.
        /// </summary>
        private const float WingJointU = 0.06f;
        /// <summary>
        /// Texture-space V of that same pivot point. SpawnLance also passes it as the height offset
        /// for the angel quad's TowardCamera.
        /// </summary>
        private const float WingJointV = 0.55f;
        /// <summary>
        /// Built once by LanceMaterial and shared by every lance model afterwards.
        /// </summary>
        private static Material _lanceMat;
        /// <summary>
        /// Cached by SlamEffect only when it finds a non-empty list, so a null here makes the next
        /// call search again.
        /// </summary>
        private static EffectList _slamFx;
        /// <summary>
        /// Inactive parent kept across scene loads. It parks recolored prefab copies, and because
        /// the parent is inactive, the copies stay inactive while they wait to be cloned.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// ParticleSystem and its MinMaxGradient type, looked up by name in the loaded assemblies
        /// and shared by HierarchyScaling and Recolor.
        /// </summary>
        private static Type _psType;
        private static Type _gradType;
        /// <summary>
        /// Layer indices used by GroundY; -1 means they have not been looked up yet. Both are
        /// filled by the same statement.
        /// </summary>
        private static int _terrainLayer = -1;
        private static int _pieceLayer = -1;

        /// <summary>
        /// Decodes an embedded PNG into a clamped, mipmapped RGBA32 texture. The result is cached
        /// per file name. A resource that is missing, cannot be decoded or throws yields null, and
        /// that null is cached too.
        /// </summary>
        public static Texture2D Texture(string file)
        {
            // A cached null is returned as well, so failures are final for the file name.
            if (Tex.TryGetValue(file, out var cached)) return cached;
            Texture2D t = null;
            try
            {
                // The resource name is a fixed prefix plus the file argument, so callers must pass
                // the embedded file name exactly, extension included.
                using (var s = typeof(PalVisuals).Assembly.GetManifestResourceStream("LegacyOfTheEinherjar." + file))
                {
                    if (s != null)
                    {
                        // The buffer is sized from the stream length, so the whole resource is
                        // expected in one Read.
                        var data = new byte[s.Length];
                        s.Read(data, 0, data.Length);
                        // The 2×2 size is a placeholder that LoadImage replaces with the image's
                        // real size. Clamp mode keeps quad edges from sampling the opposite
                        // border.
                        var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp };
                        if (_loadImage == null)
                        {
                            // ImageConversion lives in its own module assembly. The
                            // assembly-qualified lookup is tried first; if it fails, every loaded
                            // assembly is scanned for the type name.
                            var ic = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                            if (ic == null)
                                foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                                    if ((ic = a.GetType("UnityEngine.ImageConversion")) != null) break;
                            // Takes the LoadImage(Texture2D, byte[]) overload. If neither lookup
                            // finds the type, this stays null and every load yields a null
                            // texture.
                            _loadImage = ic?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                        }
                        // LoadImage returns false for data it cannot decode; t then stays null,
                        // and the half-made texture is not cached.
                        if (_loadImage != null && (bool)_loadImage.Invoke(null, new object[] { loaded, data }))
                        { loaded.name = file; t = loaded; }
                    }
                }
            }
            catch (Exception e) { Pal.Warn("texture " + file + ": " + e.Message); }
            // The cache is written on every path, including after an exception, so each file is
            // attempted only once.
            Tex[file] = t;
            return t;
        }

        /// <summary>Grayscale copy of a texture so a Color multiplier renders as a true tint.</summary>
        public static Texture2D GreyTexture(string file)
        {
            // A separate key namespace lets the colored and grayscale versions of one file sit in
            // the same dictionary.
            string key = "grey:" + file;
            if (Tex.TryGetValue(key, out var cached)) return cached;
            // Goes through Texture, so the source is decoded or fetched from the cache first.
            var src = Texture(file);
            // g starts as the source texture. If the source is null or conversion throws before g
            // is reassigned, the cache stores the source (or null) under the grey key.
            var g = src;
            try
            {
                if (src != null)
                {
                    // GetPixels32 needs a CPU-readable texture. Textures created through LoadImage
                    // stay readable by default.
                    var px = src.GetPixels32();
                    for (int i = 0; i < px.Length; i++)
                    {
                        // Uses the brightest channel rather than a luminance weighting. The Gold
                        // pixel (255, 214, 115) becomes 255, which is pure white, so a later color
                        // multiply reproduces the tint at full strength.
                        byte v = (byte)Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b));
                        // Alpha is copied unchanged, so cut-outs and soft edges survive the
                        // conversion.
                        px[i] = new Color32(v, v, v, px[i].a);
                    }
                    g = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, name = key };
                    g.SetPixels32(px);
                    // Apply(true) uploads the pixels and regenerates the mip chain, matching the
                    // mipmapped source.
                    g.Apply(true);
                }
            }
            catch (Exception e) { Pal.Warn("grey texture " + file + ": " + e.Message); }
            Tex[key] = g;
            return g;
        }

        /// <summary>Glow material tinted to <paramref name="color"/> regardless of the source texture's own color.</summary>
        public static Material TintedGlowMaterial(string texFile, Color color)
        {
            // Only a color exactly equal to Gold keeps the original gold-painted texture. Any
            // other color, even a slightly different gold, goes through the grey copy so the
            // texture's own hue does not skew the tint.
            if (color == Gold) return GlowMaterial(texFile, color);
            // A new material is created on every call. Only the textures behind it are cached.
            var m = new Material(GlowShader()) { mainTexture = GreyTexture(texFile) };
            SetColor(m, color);
            // Queue 3100 draws after Unity's default transparent queue (3000). In this class,
            // fissure decals use 3090, back wing layers 3095 and soft materials 3050, so these
            // glows draw over them.
            m.renderQueue = 3100;
            return m;
        }

        private static Shader _shader;
        private static bool _shaderSearched;

        /// <summary>
        /// Picks an additive shader once per process and caches the result, null included. The flag
        /// is set before searching, so whatever the first call finds is kept. That covers the
        /// prefab search, which runs only if ZNetScene.instance exists at that moment.
        /// </summary>
        private static Shader GlowShader()
        {
            if (_shaderSearched) return _shader;
            _shaderSearched = true;
            // Named built-in additive particle shaders are tried first, then alpha-blended
            // Sprites/UI shaders as a last resort.
            foreach (var path in new[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive",
                     "Legacy Shaders/Particles/Additive (Soft)", "Sprites/Default", "UI/Default" })
            {
                var s = Shader.Find(path);
                if (s != null) { _shader = s; break; }
            }
            // A Sprites or UI shader blends by alpha instead of adding light. So when only one of
            // those was found, the loop below looks inside effect prefabs for an additive shader
            // to replace it.
            if (_shader == null || _shader.name.StartsWith("UI") || _shader.name.StartsWith("Sprites"))
            {
                if (ZNetScene.instance != null)
                    foreach (var name in new[] { "vfx_Potion_health_medium", "fx_GP_Activation", "vfx_HealthUpgrade", "vfx_lootspawn" })
                    {
                        var prefab = ZNetScene.instance.GetPrefab(name);
                        if (prefab == null) continue;
                        // Includes inactive children, since effect prefabs often keep renderers
                        // disabled until played.
                        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                        {
                            var s = r.sharedMaterial != null ? r.sharedMaterial.shader : null;
                            // Any shader whose lowercased name contains "add" is accepted.
                            if (s != null && s.name.ToLowerInvariant().Contains("add")) { _shader = s; break; }
                        }
                        // The break above only leaves the renderer loop. This repeats the test to
                        // leave the prefab loop as well; a Sprites or UI fallback does not contain
                        // "add", so the search goes on past it.
                        if (_shader != null && _shader.name.ToLowerInvariant().Contains("add")) break;
                    }
            }
            if (_shader == null) Pal.Warn("no glow shader found; effects may be invisible");
            return _shader;
        }

        /// <summary>
        /// Like TintedGlowMaterial, but always samples the texture's own colors. A non-gold color
        /// therefore mixes with the texture's hue.
        /// </summary>
        public static Material GlowMaterial(string texFile, Color color)
        {
            var m = new Material(GlowShader()) { mainTexture = Texture(texFile) };
            SetColor(m, color);
            m.renderQueue = 3100;
            return m;
        }

        /// <summary>
        /// Writes whichever tint property the runtime-chosen shader exposes. _TintColor receives
        /// 60% of the color and _Color the full color; a null material or a shader with neither
        /// property is left untouched.
        /// </summary>
        public static void SetColor(Material m, Color c)
        {
            if (m == null) return;
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c * 0.6f);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }

        private static Mesh _quadMesh;

        /// <summary>
        /// One unit quad centered at the origin in the XY plane, created once and shared by every
        /// Quad. Its side is 1 with UVs from 0 to 1, so localScale is the world size: scale (4, 16,
        /// 1) gives a quad 4 wide and 16 tall.
        /// </summary>
        private static Mesh QuadMesh()
        {
            if (_quadMesh != null) return _quadMesh;
            _quadMesh = new Mesh { name = "PAL_Quad" };
            _quadMesh.vertices = new[] {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) };
            _quadMesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            _quadMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quadMesh.RecalculateNormals();
            _quadMesh.RecalculateBounds();
            return _quadMesh;
        }

        /// <summary>
        /// Shadows are off in both directions, and worldPositionStays is false, so a parented quad
        /// sits at its parent's origin until moved.
        /// </summary>
        public static GameObject Quad(string name, Material mat, Transform parent = null)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = QuadMesh();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Every light starts Gold, point type and shadowless. Callers that want another color
        /// overwrite l.color on the returned light.
        /// </summary>
        public static Light AddLight(GameObject go, float range, float intensity)
        {
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = Gold;
            l.range = range;
            l.intensity = intensity;
            l.shadows = LightShadows.None;
            return l;
        }

        private static int _groundMask;

        private static int GroundMask
        {
            // 0 doubles as "not computed yet", so the mask is rebuilt on every read if neither
            // layer name exists.
            get { return _groundMask == 0 ? _groundMask = LayerMask.GetMask("terrain", "piece") : _groundMask; }
        }

        /// <summary>Highest ground surface under (or near) a world point. Checks every hit rather than
        /// trusting the first collider, so a caster standing next to a wall or inside a house doesn't get
        /// a slam sunk into the floor.</summary>
        public static float GroundY(Vector3 p, float fallback)
        {
            // Layer indices are resolved once, on the first call.
            if (_terrainLayer < 0) { _terrainLayer = LayerMask.NameToLayer("terrain"); _pieceLayer = LayerMask.NameToLayer("piece"); }
            // The ray starts 15 m above the higher of the point and the fallback and reaches 60 m
            // down, so it covers 15 m above to 45 m below that height. Trigger colliders are
            // skipped.
            var hits = Physics.RaycastAll(new Vector3(p.x, Mathf.Max(p.y, fallback) + 15f, p.z), Vector3.down, 60f, GroundMask, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;
            foreach (var h in hits)
            {
                if (h.collider == null) continue;
                int layer = h.collider.gameObject.layer;
                // Terrain hits always count. A building-piece hit counts only within 2.5 m of the
                // fallback height: with fallback 30, a floor at 30.2 counts, while a roof at 34 or
                // a cellar at 26 is ignored.
                bool isGround = layer == _terrainLayer ||
                                (layer == _pieceLayer && Mathf.Abs(h.point.y - fallback) < 2.5f);
                if (isGround && h.point.y > best) best = h.point.y;
            }
            // With no qualifying hit, the fallback height is returned unchanged.
            return best > float.NegativeInfinity ? best : fallback;
        }

        // ---- server-relayed spawning ------------------------------------

        internal static void EnsureRpc()
        {
            // Returns at once when there is no RPC system yet, or when this instance already has
            // the handler, so repeated calls never register twice.
            if (ZRoutedRpc.instance == null || _registeredOn == ZRoutedRpc.instance) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnFx);
        }

        /// <summary>
        /// Entry point for other classes that build their own packages. The first value written
        /// must be a kind OnFx handles.
        /// </summary>
        internal static void SendPackage(ZPackage pkg) { Send(pkg); }

        private static void Send(ZPackage pkg)
        {
            // Registers the handler on this peer before any package is sent.
            EnsureRpc();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
            else
            {
                // Without an RPC instance, the read position is rewound to the start so OnFx reads
                // the kind first. The effect then plays only on this machine, with sender 0.
                pkg.SetPos(0);
                OnFx(0, pkg);
            }
        }

        /// <summary>
        /// Reads the kind and then the fields in exactly the order the matching request method
        /// wrote them, so a new kind needs matching write and read code. Unknown kinds fall through
        /// silently. An exception drops only this package and is reported through Pal.Warn.
        /// </summary>
        private static void OnFx(long sender, ZPackage pkg)
        {
            try
            {
                int kind = pkg.ReadInt();
                switch (kind)
                {
                    // C# evaluates arguments left to right, so inline Read calls consume fields in
                    // written order: position, then radius, then duration.
                    case 1: SpawnConsecration(pkg.ReadVector3(), pkg.ReadSingle(), pkg.ReadSingle()); break;
                    case 2: LocalBurst(pkg.ReadVector3(), pkg.ReadSingle()); break;
                    case 15:
                    {
                        var p = pkg.ReadVector3();
                        float s = pkg.ReadSingle();
                        var c = pkg.ReadVector3();
                        // Colors travel as a Vector3 of r, g and b; the three-argument Color
                        // constructor restores alpha as 1.
                        LocalBurst(p, s, new Color(c.x, c.y, c.z));
                        break;
                    }
                    // The object initializer sets the position before the component is added, so
                    // ThunderStrikeFx sees the strike point from the start.
                    case 16: new GameObject("ZallaRex_Thunderstrike") { transform = { position = pkg.ReadVector3() } }.AddComponent<ThunderStrikeFx>(); break;
                    case 17:
                    {
                        string n = pkg.ReadString();
                        Vector3 p = pkg.ReadVector3();
                        float g = pkg.ReadSingle();
                        float m = pkg.ReadSingle();
                        float pitch = pkg.ReadSingle();
                        SpellSounds.Local(n, p, g, m, pitch);
                        break;
                    }
                    case 18:
                    {
                        string cue = pkg.ReadString();
                        string tag = pkg.ReadString();
                        Vector3 p = pkg.ReadVector3();
                        float gain = pkg.ReadSingle();
                        float max = pkg.ReadSingle();
                        float pitch = pkg.ReadSingle();
                        // The owner id is passed through unresolved; SpellSounds.LocalLoop decides
                        // what to do with it.
                        var owner = pkg.ReadZDOID();
                        SpellSounds.LocalLoop(cue, tag, p, gain, max, pitch, owner);
                        break;
                    }
                    case 19: SpellSounds.LocalStop(pkg.ReadString()); break;
                    // Find returns null when the character is not loaded here, and each Spawn
                    // method returns early on a null character.
                    case 3: SpawnWings(Find(pkg.ReadZDOID()), pkg.ReadSingle()); break;
                    case 4: SpawnHammer(pkg.ReadVector3(), pkg.ReadVector3(), sender); break;
                    case 5:
                    {
                        var ownerId = pkg.ReadZDOID();
                        int count = pkg.ReadInt();
                        var pts = new List<Vector3>();
                        for (int i = 0; i < count; i++) pts.Add(pkg.ReadVector3());
                        // The hit flag is read only if bytes remain. A package that ends after the
                        // points counts as hitting enemies.
                        bool hits = pkg.GetPos() < pkg.Size() ? pkg.ReadBool() : true;
                        // The as-cast gives null for a character that is not a Player, and
                        // SpawnShieldFlight still flies a generic shield clone in that case.
                        SpawnShieldFlight(Find(ownerId) as Player, pts, hits);
                        break;
                    }
                    case 6: SpawnPillar(pkg.ReadVector3(), pkg.ReadSingle()); break;
                    case 14: SpawnLevelUp(Find(pkg.ReadZDOID())); break;
                    case 7: SpawnSigil(Find(pkg.ReadZDOID()), pkg.ReadSingle()); break;
                    case 8: SpawnLance(Find(pkg.ReadZDOID()), pkg.ReadSingle()); break;
                    case 9: SpawnLanceImpact(pkg.ReadVector3(), pkg.ReadSingle()); break;
                    case 10: SpawnLightHammer(Find(pkg.ReadZDOID()), pkg.ReadSingle()); break;
                    case 12: SpawnWeaponGlow(Find(pkg.ReadZDOID()), pkg.ReadSingle()); break;
                    case 13: EndWeaponGlow(Find(pkg.ReadZDOID()), pkg.ReadVector3()); break;
                    // Kinds 30 and 31 reuse the weapon-glow code with shield set, which selects
                    // the left-hand item and the separate shield dictionary.
                    case 30: SpawnWeaponGlow(Find(pkg.ReadZDOID()), pkg.ReadSingle(), shield: true); break;
                    case 31: EndWeaponGlow(Find(pkg.ReadZDOID()), pkg.ReadVector3(), shield: true); break;
                    case 32:
                    {
                        var t = pkg.ReadZDOID();
                        Vector3 fb = pkg.ReadVector3();
                        // The fallback position is read before drop so the arguments follow the
                        // order JusticeHammer wrote them.
                        SpawnJusticeHammer(Find(t), fb, pkg.ReadSingle());
                        break;
                    }
                    case 33: LightningStaffBolt.Remote(pkg.ReadZDOID()); break;
                    case 34: LightningStaffBolt.DrawStrike(pkg.ReadVector3(), pkg.ReadVector3()); break;
                    case 35:
                    {
                        var owner = pkg.ReadZDOID();
                        int n = pkg.ReadInt();
                        // The count is read into n before the final float, again to keep the
                        // written field order.
                        Mage.SE_ZallaRex_ArcaneBarrier.RemoteShow(owner, n, pkg.ReadSingle());
                        break;
                    }
                    case 36:
                    {
                        var owner = pkg.ReadZDOID();
                        int n = pkg.ReadInt();
                        Mage.SE_ZallaRex_ArcaneBarrier.RemoteHide(owner, n);
                        break;
                    }
                    // This handler and the ArcTether links handler below receive the whole package
                    // and read their own remaining fields.
                    case 37: Mage.FireTornadoController.ShowVisual(pkg); break;
                    case (int)PalMsg.MeteorFall:
                    {
                        Vector3 start = pkg.ReadVector3();
                        Vector3 target = pkg.ReadVector3();
                        float radius = pkg.ReadSingle();
                        Mage.Mage_Meteor.ShowFall(start, target, radius, pkg.ReadSingle());
                        break;
                    }
                    case (int)PalMsg.FlameWave: Mage.FlameWaveFx.Create(pkg.ReadVector3(), pkg.ReadSingle()); break;
                    case 40:
                    {
                        Vector3 at = pkg.ReadVector3();
                        float radius = pkg.ReadSingle();
                        float seconds = pkg.ReadSingle();
                        Mage.Mage_Thunderstorm.ShowStorm(at, radius, seconds, pkg.ReadSingle());
                        break;
                    }
                    case 41:
                    {
                        Vector3 centre = pkg.ReadVector3();
                        float radius = pkg.ReadSingle();
                        float density = pkg.ReadSingle();
                        float duration = pkg.ReadSingle();
                        bool follow = pkg.ReadBool();
                        Mage.BlizzardController.ShowRemote(centre, radius, density, duration, follow, pkg.ReadZDOID());
                        break;
                    }
                    case 42:
                    {
                        int homing = pkg.ReadInt();
                        var owner = pkg.ReadZDOID();
                        Vector3 at = pkg.ReadVector3();
                        Vector3 target = pkg.ReadVector3();
                        float speed = pkg.ReadSingle();
                        Mage.ChainOrbLook.Straight(homing, owner, at, target, speed, pkg.ReadSingle());
                        break;
                    }
                    case 43:
                    {
                        int homing = pkg.ReadInt();
                        var owner = pkg.ReadZDOID();
                        Vector3 aim = pkg.ReadVector3();
                        var target = pkg.ReadZDOID();
                        Mage.ChainOrbLook.Homing(homing, owner, aim, target, pkg.ReadSingle());
                        break;
                    }
                    case 44: Mage.ChainOrbLook.End(pkg.ReadInt(), pkg.ReadVector3()); break;
                    case 45: SE_PAL_Intervention.RemoteShow(pkg.ReadZDOID(), pkg.ReadSingle()); break;
                    case 46: SE_PAL_Intervention.RemoteHide(pkg.ReadZDOID()); break;
                    case 47: ZallaRex.Warrior.SpeedLines.Remote(pkg.ReadZDOID(), pkg.ReadBool()); break;
                    case 48: ZallaRex.Warrior.WeaponTrails.Remote(pkg.ReadZDOID(), pkg.ReadBool()); break;
                    case 49: DivineShieldBubble.RemoteShow(pkg.ReadZDOID(), pkg.ReadSingle()); break;
                    case 50: DivineShieldBubble.RemoteHide(pkg.ReadZDOID()); break;
                    case 51:
                    {
                        var t = Find(pkg.ReadZDOID());
                        if (t != null) HolyFireFlicker(t);
                        break;
                    }
                    case 52:
                    {
                        var t = pkg.ReadZDOID();
                        Vector3 fb = pkg.ReadVector3();
                        SpawnJudgmentSword(Find(t), fb, pkg.ReadSingle());
                        break;
                    }
                    case 65:
                    {
                        Vector3 o = pkg.ReadVector3();
                        Vector3 d = pkg.ReadVector3();
                        var wake = new GameObject("PAL_HolyWake");
                        wake.AddComponent<HolyWakeFx>().Init(o, d, pkg.ReadSingle());
                        break;
                    }
                    case 66:
                    {
                        Vector3 o = pkg.ReadVector3();
                        Vector3 d = pkg.ReadVector3();
                        float range = pkg.ReadSingle();
                        var ground = new GameObject("PAL_HolyGround");
                        ground.AddComponent<HolyGroundFx>().Init(o, d, range, pkg.ReadSingle());
                        break;
                    }
                    case 64:
                    {
                        var t = pkg.ReadZDOID();
                        Vector3 fb = pkg.ReadVector3();
                        SpawnFallingSword(Find(t), fb, pkg.ReadSingle());
                        break;
                    }
                    case 67: FallingSwordFx.PlungeOn(Find(pkg.ReadZDOID())); break;
                    case 63:
                    {
                        var t = pkg.ReadZDOID();
                        Vector3 fb = pkg.ReadVector3();
                        float rise = pkg.ReadSingle();
                        SpawnJudgmentBlade(Find(t), fb, rise, pkg.ReadSingle());
                        break;
                    }
                    case 53: WorldTesting.ApplyWeather(pkg.ReadString()); break;
                    case 54: WorldTesting.ApplyTime(pkg.ReadSingle()); break;
                    case 55: Mage.Cryofreeze.Show(pkg.ReadZDOID(), pkg.ReadSingle()); break;
                    case 56: Mage.Cryofreeze.Hide(pkg.ReadZDOID(), true); break;
                    case 57: Mage.Frostbite.Show(pkg.ReadZDOID(), pkg.ReadSingle()); break;
                    case 58: Mage.ArcTether.Show(pkg.ReadZDOID(), pkg.ReadZDOID()); break;
                    case 59: Mage.ArcTether.Hide(pkg.ReadZDOID()); break;
                    case 62: Mage.ArcTether.ShowLinks(pkg); break;
                    case 60:
                    {
                        var id = pkg.ReadZDOID();
                        float d = pkg.ReadSingle();
                        var c = pkg.ReadVector3();
                        // A tinted glow takes the tint argument, which also turns off the
                        // gold-only sound in SpawnWeaponGlow.
                        SpawnWeaponGlow(Find(id), d, tint: new Color(c.x, c.y, c.z));
                        break;
                    }
                    case 61:
                    {
                        var id = pkg.ReadZDOID();
                        var hit = pkg.ReadVector3();
                        var c = pkg.ReadVector3();
                        EndWeaponGlow(Find(id), hit, tint: new Color(c.x, c.y, c.z));
                        break;
                    }
                    // LightHammerImpact sends ZDOID.None for a null caster. Find then returns
                    // null, so the impact still draws but no hammer parts are ended.
                    case 11: SpawnHammerImpact(Find(pkg.ReadZDOID()), pkg.ReadVector3(), pkg.ReadSingle()); break;
                }
            }
            catch (Exception e) { Pal.Warn("fx: " + e.Message); }
        }

        /// <summary>
        /// Returns null when the scene is missing, the id is None, or the object is not
        /// instantiated on this peer.
        /// </summary>
        private static Character Find(ZDOID id)
        {
            if (ZNetScene.instance == null || id == ZDOID.None) return null;
            var go = ZNetScene.instance.FindInstance(id);
            return go != null ? go.GetComponent<Character>() : null;
        }

        // ---- public spawn requests --------------------------------------

        public static void Consecration(Vector3 pos, float radius, float duration)
        {
            // Writes kind 1 followed by position, radius and duration, the order case 1 reads them
            // in.
            var p = new ZPackage(); p.Write(1); p.Write(pos); p.Write(radius); p.Write(duration); Send(p);
        }

        public static void Burst(Vector3 pos, float scale)
        {
            // Gold burst, kind 2. The colored overload below uses kind 15 and adds an RGB vector.
            var p = new ZPackage(); p.Write(2); p.Write(pos); p.Write(scale); Send(p);
        }

        public static void Thunderstrike(Vector3 groundPos)
        {
            // Only the ground point is sent. ThunderStrikeFx builds everything else.
            var p = new ZPackage(); p.Write(16); p.Write(groundPos); Send(p);
        }

        /// <summary>
        /// A material with no texture, so the result depends entirely on the shader and the color
        /// written by SetColor.
        /// </summary>
        public static Material PlainGlow(Color color)
        {
            var m = new Material(GlowShader());
            SetColor(m, color);
            m.renderQueue = 3100;
            return m;
        }

        private static Shader _soft;
        private static bool _softSearched;

        /// <summary>
        /// Finds an alpha-blended shader once and caches it, null included. Named lookup comes
        /// first; if Shader.Find returns null for every name, loaded shader objects are scanned for
        /// the same names. The outcome is logged once.
        /// </summary>
        public static Shader SoftShader()
        {
            if (_softSearched) return _soft;
            _softSearched = true;
            string[] tryNames = { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "UI/Default" };
            foreach (var n in tryNames)
            {
                // _soft is overwritten on each attempt and stays null if every name fails.
                _soft = Shader.Find(n);
                if (_soft != null) break;
            }
            if (_soft == null)
                foreach (var s in Resources.FindObjectsOfTypeAll<Shader>())
                    if (s != null && Array.IndexOf(tryNames, s.name) >= 0) { _soft = s; break; }
            Plugin.Log.LogInfo("Effects: soft shader " + (_soft != null ? _soft.name : "none (glow fallback)"));
            return _soft;
        }

        /// <summary>Soft-blended material over a grayscale copy of the texture, tinted by <paramref name="color"/>.</summary>
        public static Material SoftMaterial(string texFile, Color color)
        {
            // Falls back to the additive glow shader when no soft shader exists. Unlike SetColor,
            // both tint properties get the full color, not 60%.
            var m = new Material(SoftShader() ?? GlowShader()) { mainTexture = GreyTexture(texFile) };
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", color);
            // Queue 3050 draws before the 3090 to 3100 glows, so additive effects layer on top of
            // soft ones.
            m.renderQueue = 3050;
            return m;
        }

        public static void Burst(Vector3 pos, float scale, Color color)
        {
            var p = new ZPackage(); p.Write(15); p.Write(pos); p.Write(scale); p.Write(new Vector3(color.r, color.g, color.b)); Send(p);
        }

        public static void Wings(Character c, float duration)
        {
            if (c == null) return;
            var p = new ZPackage(); p.Write(3); p.Write(c.GetZDOID()); p.Write(duration); Send(p);
        }

        public static void Hammer(Vector3 from, Vector3 to)
        {
            var p = new ZPackage(); p.Write(4); p.Write(from); p.Write(to); Send(p);
        }

        public static void JusticeHammer(Character target, float drop)
        {
            if (target == null) return;
            var p = new ZPackage(); p.Write(32); p.Write(target.GetZDOID()); p.Write(target.transform.position); p.Write(drop); Send(p);
        }

        public static void JudgmentSword(Character target, float drop)
        {
            if (target == null) return;
            var p = new ZPackage(); p.Write(52); p.Write(target.GetZDOID()); p.Write(target.transform.position); p.Write(drop); Send(p);
        }

        public static void HolyWake(Vector3 origin, Vector3 dir, float range)
        {
            var p = new ZPackage(); p.Write(65); p.Write(origin); p.Write(dir); p.Write(range); Send(p);
        }

        public static void HolyGround(Vector3 origin, Vector3 dir, float range, float seconds)
        {
            var p = new ZPackage(); p.Write(66); p.Write(origin); p.Write(dir); p.Write(range); p.Write(seconds); Send(p);
        }

        public static void FallingSword(Character target, float duration)
        {
            if (target == null) return;
            var p = new ZPackage(); p.Write(64); p.Write(target.GetZDOID()); p.Write(target.transform.position); p.Write(duration); Send(p);
        }

        public static void FallingSwordPlunge(Character target)
        {
            if (target == null) return;
            var p = new ZPackage(); p.Write(67); p.Write(target.GetZDOID()); Send(p);
        }

        public static void JudgmentBlade(Character target, float rise, float size = 1f)
        {
            if (target == null) return;
            var p = new ZPackage(); p.Write(63); p.Write(target.GetZDOID()); p.Write(target.transform.position); p.Write(rise); p.Write(size); Send(p);
        }

        public static void ShieldFlight(Player owner, List<Vector3> points, bool hitsEnemies = true)
        {
            var p = new ZPackage(); p.Write(5); p.Write(owner.GetZDOID()); p.Write(points.Count);
            foreach (var v in points) p.Write(v);
            p.Write(hitsEnemies);
            Send(p);
        }

        public static void Pillar(Vector3 pos, float duration)
        {
            var p = new ZPackage();
            p.Write(6);
            p.Write(pos);
            p.Write(duration);
            Send(p);
        }

        public static void LevelUp(Character c)
        {
            if (c == null) return;
            var p = new ZPackage(); p.Write(14); p.Write(c.GetZDOID()); Send(p);
        }

        public static void Sigil(Character c, float duration)
        {
            if (c == null) return;
            var p = new ZPackage();
            p.Write(7);
            p.Write(c.GetZDOID());
            p.Write(duration);
            Send(p);
        }

        public static void Lance(Character c, float duration)
        {
            if (c == null) return;
            var p = new ZPackage(); p.Write(8); p.Write(c.GetZDOID()); p.Write(duration); Send(p);
        }

        public static void LanceImpact(Vector3 pos, float radius)
        {
            var p = new ZPackage();
            p.Write(9);
            p.Write(pos);
            p.Write(radius);
            Send(p);
        }

        public static void LightHammer(Character c, float windUp)
        {
            if (c == null) return;
            var p = new ZPackage(); p.Write(10); p.Write(c.GetZDOID()); p.Write(windUp); Send(p);
        }

        public static void LightHammerImpact(Character c, Vector3 pos, float radius)
        {
            var p = new ZPackage();
            p.Write(11);
            p.Write(c != null ? c.GetZDOID() : ZDOID.None);
            p.Write(pos);
            p.Write(radius);
            Send(p);
        }

        public static void WeaponGlow(Character c, float duration)
        {
            if (c == null) return;
            var p = new ZPackage(); p.Write(12); p.Write(c.GetZDOID()); p.Write(duration); Send(p);
        }

        public static void WeaponGlowEnd(Character c, Vector3 hitPoint)
        {
            if (c == null) return;
            var p = new ZPackage();
            p.Write(13);
            p.Write(c.GetZDOID());
            p.Write(hitPoint);
            Send(p);
        }

        public static void ShieldGlow(Character c, float duration)
        {
            if (c == null) return;
            var p = new ZPackage();
            p.Write(30);
            p.Write(c.GetZDOID());
            p.Write(duration);
            Send(p);
        }

        public static void ShieldGlowEnd(Character c, Vector3 hitPoint)
        {
            if (c == null) return;
            var p = new ZPackage();
            p.Write(31);
            p.Write(c.GetZDOID());
            p.Write(hitPoint);
            Send(p);
        }

        // ---- local spawning ---------------------------------------------

        // Active weapon glows, ended early so that back-to-back attacks show the second swing.
        private static readonly Dictionary<Character, FadeOut> ActiveGlows = new Dictionary<Character, FadeOut>();
        /// <summary>
        /// Same role as ActiveGlows, for glows on the left-hand item.
        /// </summary>
        private static readonly Dictionary<Character, FadeOut> ActiveShieldGlows = new Dictionary<Character, FadeOut>();
        /// <summary>
        /// Harmony field references into VisEquipment's private item instances; they are read in
        /// SpawnWeaponGlow and SpawnLightHammer.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftItemRef = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");
        /// <summary>
        /// Every FadeOut a light-hammer wind-up created, per character, so SpawnHammerImpact can
        /// end them all when the blow lands.
        /// </summary>
        private static readonly Dictionary<Character, List<FadeOut>> ActiveHammers = new Dictionary<Character, List<FadeOut>>();
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItemInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        /// <summary>
        /// Reflection handle for the same left-item field, used by CloneLeftItem.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LeftItemInstance = AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");

        internal static readonly Color WingTint = new Color(1f, 0.93f, 0.8f);
        /// <summary>
        /// WingTint dimmed to 60%.
        /// </summary>
        internal static readonly Color AngelTint = new Color(1f, 0.93f, 0.8f) * 0.6f;
        internal static readonly Color BladeTint = new Color(1f, 0.92f, 0.7f) * 0.85f;

        /// <summary>
        /// One material per model name, built by ModelMaterial. A cached entry that Unity has
        /// destroyed is rebuilt.
        /// </summary>
        private static readonly Dictionary<string, Material> _modelMats = new Dictionary<string, Material>();

        /// <summary>
        /// Recolored effect templates parked under _holder, one per prefab name.
        /// </summary>
        private static readonly Dictionary<string, GameObject> GoldCopies = new Dictionary<string, GameObject>();

        internal static readonly Color JusticeCore = new Color(1f, 0.95f, 0.78f);

        /// <summary>
        /// Puts a glow on the equipped item, or on the hand if no item is shown. It stores the
        /// FadeOut so EndWeaponGlow can stop it, and shows a burst at the character. With no tint
        /// the glow is gold and plays the strike sound; with a tint, light, motes and burst use
        /// that color and no sound plays.
        /// </summary>
        private static void SpawnWeaponGlow(Character c, float duration, bool shield = false, Color? tint = null)
        {
            if (c == null) return;
            var glows = shield ? ActiveShieldGlows : ActiveGlows;
            // Any glow still showing for this character is ended in 0.1 s before the new one
            // replaces its dictionary entry.
            if (glows.TryGetValue(c, out var prev) && prev != null) prev.EndIn(0.1f);
            var vis = c.GetComponent<VisEquipment>();
            // shield selects the left-hand item instance; otherwise the right.
            GameObject item = vis != null ? (shield ? LeftItemRef(vis) : RightItemInstance(vis)) : null;
            // Attaches to the item's transform when one is shown, else to the matching hand bone.
            // With neither, nothing is built and no entry is stored.
            Transform hand = item != null ? item.transform : vis != null ? (shield ? vis.m_leftHand : vis.m_rightHand) : null;
            if (hand == null) return;
            var go = new GameObject("PAL_WeaponGlow");
            go.transform.SetParent(hand, false);
            if (item != null)
            {
                // A glow-only mesh clone, 7% larger than the item and at its origin, so it forms a
                // shell around the real weapon.
                var copy = GlowCopy(item, (tint ?? Gold) * 0.9f);
                if (copy != null)
                {
                    copy.transform.SetParent(go.transform, false);
                    copy.transform.localScale = Vector3.one * 1.07f;
                }
            }
            go.AddComponent<Motes>().Init(0.25f, 10, 0.7f, 0.09f, false, true, tint);
            var light = AddLight(go, 3.5f, 1.6f);
            // AddLight always sets Gold, so a tint has to overwrite the color afterwards.
            if (tint.HasValue && light != null) light.color = tint.Value;
            go.AddComponent<Pulse>();
            var fade = go.AddComponent<FadeOut>();
            // The third value, 1.6, matches the light intensity given to AddLight just above.
            fade.Init(duration, 0.4f, 1.6f);
            glows[c] = fade;
            LocalBurst(c.transform.position, 0.7f, tint ?? Gold);
            if (!tint.HasValue) PalSound.PlayFile("pal_holy_strike.wav", c.transform.position, 0.7f, 35f, null);
        }

        /// <summary>
        /// Ends the character's glow in 0.15 s and removes it from the dictionary. The hit-point
        /// burst plays even if no glow was registered or the character is null.
        /// </summary>
        private static void EndWeaponGlow(Character c, Vector3 hitPoint, bool shield = false, Color? tint = null)
        {
            var glows = shield ? ActiveShieldGlows : ActiveGlows;
            if (c != null && glows.TryGetValue(c, out var fade))
            {
                if (fade != null) fade.EndIn(0.15f);
                glows.Remove(c);
            }
            LocalBurst(hitPoint, 0.8f, tint ?? Gold);
            if (!tint.HasValue) PalSound.PlayFile("pal_shield_smite.wav", hitPoint, 0.9f, 45f, null);
        }

        /// <summary>
        /// Builds the wind-up for a hammer strike: a glow shell on the held weapon plus a cloned
        /// sledge in the right hand, or at a fixed offset from the body when there is no hand bone.
        /// Each FadeOut is recorded so SpawnHammerImpact can end them early.
        /// </summary>
        private static void SpawnLightHammer(Character c, float maxLife)
        {
            if (c == null) return;
            var vis = c.GetComponent<VisEquipment>();
            var hand = vis != null ? vis.m_rightHand : null;
            var fades = new List<FadeOut>();
            // A fresh list replaces any earlier entry for this character before parts are added.
            ActiveHammers[c] = fades;
            GameObject item = vis != null ? RightItemInstance(vis) : null;
            if (item != null)
            {
                var copy = GlowCopy(item, Gold * 0.8f);
                if (copy != null)
                {
                    // The shell is parented to the item itself, so it follows the weapon, and
                    // fades with its own FadeOut.
                    copy.transform.SetParent(item.transform, false);
                    copy.transform.localScale = Vector3.one * 1.06f;
                    var itemFade = copy.AddComponent<FadeOut>();
                    itemFade.Init(maxLife, 0.2f, 0f);
                    fades.Add(itemFade);
                }
            }
            var go = new GameObject("PAL_LightHammer");
            if (hand != null) go.transform.SetParent(hand, false);
            else
            {
                go.transform.SetParent(c.transform, false);
                go.transform.localPosition = new Vector3(0.3f, 1.3f, 0.3f);
            }
            // The first of these sledge prefabs found in ObjectDB is cloned. With none, only the
            // light and fade are built.
            var hammer = CloneItemVisual("SledgeIron", "SledgeDemolisher", "SledgeStagbreaker");
            if (hammer != null)
            {
                hammer.transform.SetParent(go.transform, false);
                var glow = GlowCopy(hammer, Gold * 1.1f);
                if (glow != null)
                {
                    glow.transform.SetParent(hammer.transform, false);
                    glow.transform.localScale = Vector3.one * 1.05f;
                }
                // Expand gets the hammer transform with 0.2, 2.6 and 0.25, the same call pattern
                // SlamFx uses for its rings.
                go.AddComponent<Expand>().Init(hammer.transform, 0.2f, 2.6f, 0.25f);
            }
            AddLight(go, 6f, 2.5f);
            var fade = go.AddComponent<FadeOut>();
            // 2.5 again matches the light intensity set on the line above.
            fade.Init(maxLife, 0.12f, 2.5f);
            fades.Add(fade);
        }

        /// <summary>
        /// Copies only the meshes of src, then fills every material slot with one shared gold-white
        /// glow material, at least one slot per renderer. Each renderer also gets a Tint holding
        /// the color. Returns null when src has no drawable mesh.
        /// </summary>
        private static GameObject GlowCopy(GameObject src, Color color)
        {
            var copy = StripToMeshes(src);
            if (copy == null) return null;
            copy.name = "PAL_Glow";
            var mat = GlowMaterial("pal_white.png", color);
            foreach (var mr in copy.GetComponentsInChildren<MeshRenderer>(true))
            {
                var mats = new Material[Mathf.Max(1, mr.sharedMaterials.Length)];
                for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                mr.sharedMaterials = mats;
                mr.gameObject.AddComponent<Tint>().C = color;
            }
            return copy;
        }

        private static void SpawnHammerImpact(Character who, Vector3 pos, float radius)
        {
            // Ends every wind-up part in 0.08 s, then forgets the list.
            if (who != null && ActiveHammers.TryGetValue(who, out var fades))
            {
                foreach (var f in fades)
                    if (f != null) f.EndIn(0.08f);
                ActiveHammers.Remove(who);
            }
            var go = new GameObject("PAL_HammerImpact");
            go.transform.position = pos;
            var fissures = new GameObject("fissures");
            fissures.transform.SetParent(go.transform, false);
            var mat = GlowMaterial("pal_fissures.png", Gold);
            mat.renderQueue = 3090;
            var decal = fissures.AddComponent<GroundDecal>();
            decal.PulseSpeed = 9f;
            decal.PulseDepth = 0.25f;
            decal.GrowTime = 0.15f;
            decal.FlashAmount = 2f;
            // Fissures use a fast 9/s pulse and a 0.15 s grow. SpawnConsecration uses the same
            // decal with a slow 1.3/s pulse.
            decal.Build(radius, mat, 0f, 0.05f);
            go.AddComponent<Shafts>().Init(radius * 0.9f);
            go.AddComponent<FadeOut>().Init(1.4f, 0.8f, 0f);
            SlamFx(pos, radius, 1.1f);
            // Effect scale is radius / 4, clamped to 1 through 3: radius 6 gives 1.5, radius 2
            // gives 1 and radius 20 gives 3.
            PlayFirst(pos, Mathf.Clamp(radius / 4f, 1f, 3f), "vfx_sledge_iron_hit", "vfx_sledge_hit", "fx_troll_groundslam", "vfx_troll_groundslam");
            PalSound.SledgeHit(pos, 1f, 1f);
            PalSound.PlayFile("pal_lance_impact.wav", pos, 0.7f, 70f, null);
        }

        /// <summary>
        /// Builds four wing quads: left and right, each with a front layer and a back layer. The
        /// back layer is 12% larger, 0.06 behind, at 40% brightness and in queue 3095, so it draws
        /// before the front (3100) as a halo. Each quad hangs from a pivot carrying a Flap; the
        /// back layer's Flap gets a 0.35 lag.
        /// </summary>
        private static void BuildWings(Transform parent, float size, float open, float amount, float speed)
        {
            var front = GlowMaterial("pal_wing.png", WingTint);
            var back = GlowMaterial("pal_wing.png", WingTint * 0.4f);
            back.renderQueue = 3095;
            for (int side = -1; side <= 1; side += 2)
                for (int layer = 0; layer < 2; layer++)
                {
                    float w = size * (layer == 0 ? 1f : 1.12f);
                    var pivot = new GameObject((side < 0 ? "left" : "right") + layer);
                    pivot.transform.SetParent(parent, false);
                    pivot.transform.localPosition = new Vector3(0f, 0f, layer == 0 ? 0f : -0.06f);
                    var wing = Quad("wing", layer == 0 ? front : back, pivot.transform);
                    // A negative X scale mirrors the same texture for the left wing.
                    wing.transform.localScale = new Vector3(w * side, w, 1f);
                    // Offsets the quad so texture point (WingJointU, WingJointV) lands on the
                    // pivot. With size 2, the right front wing sits at (0.88, −0.1): its left edge
                    // is at −0.12, and 0.06 × 2 further along is 0; its bottom is at −1.1, and
                    // 0.55 × 2 higher is 0.
                    wing.transform.localPosition = new Vector3((0.5f - WingJointU) * w * side, (0.5f - WingJointV) * w, 0f);
                    wing.AddComponent<Tint>().C = layer == 0 ? WingTint : WingTint * 0.4f;
                    var flap = pivot.AddComponent<Flap>();
                    flap.Side = side;
                    flap.Open = open;
                    flap.Amount = amount;
                    flap.Speed = speed;
                    flap.Lag = layer == 0 ? 0f : 0.35f;
                }
        }

        /// <summary>
        /// Everything hangs under one root parented to the character: wings, motes, a gold trail, a
        /// light, a camera-facing angel quad, and a lance holder with a glowing blade quad and a
        /// tip light. The root's single FadeOut sets the lifetime of the whole effect.
        /// </summary>
        private static void SpawnLance(Character c, float duration)
        {
            if (c == null) return;
            var root = new GameObject("PAL_Lance");
            root.transform.SetParent(c.transform, false);
            var wings = new GameObject("wings");
            wings.transform.SetParent(root.transform, false);
            wings.transform.localPosition = new Vector3(0f, 1.2f, -0.3f);
            // Same wing builder as SpawnWings, but with size 2.6, open 5, amount 8 and speed 5
            // instead of 2, 20, 12 and 2.4.
            BuildWings(wings.transform, 2.6f, 5f, 8f, 5f);
            root.AddComponent<Motes>().Init(0.55f, 22, 1.9f, 0.18f, false, true, null);
            var trailGo = new GameObject("trail");
            trailGo.transform.SetParent(root.transform, false);
            trailGo.transform.localPosition = Vector3.up * 1.1f;
            var trail = trailGo.AddComponent<TrailRenderer>();
            trail.sharedMaterial = GlowMaterial("pal_mote.png", Gold);
            trail.time = 0.45f;
            trail.widthMultiplier = 1.4f;
            // Width falls linearly from full at the head of the trail to zero at its tail.
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.95f, 0.7f), 0f), new GradientColorKey(Gold, 1f) },
                         new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = grad;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
            AddLight(root, 7f, 2.2f).transform.localPosition = Vector3.up * 1.2f;
            var angel = Quad("angel", GlowMaterial("pal_angel.png", AngelTint), root.transform);
            // The 2.266667 : 3.4 scale is a 2 : 3 aspect.
            angel.transform.localScale = new Vector3(2.266667f, 3.4f, 1f);
            angel.AddComponent<Tint>().C = AngelTint;
            angel.AddComponent<TowardCamera>().Init(new Vector3(0f, WingJointV, 0f), 0.35f);
            var hold = new GameObject("lanceHold");
            hold.transform.SetParent(root.transform, false);
            hold.transform.localPosition = new Vector3(0.35f, 1f, 0.3f);
            hold.AddComponent<NoFade>();
            hold.AddComponent<PointAlongMotion>();
            // The OBJ lance model is preferred. When it fails to load, a polearm item is cloned
            // and AlignLongAxis stretches its longest axis to 2.8 along +Z.
            if (!BuildLanceModel(hold.transform))
            {
                var vis = CloneItemVisual("AtgeirBlackmetal", "AtgeirIron", "AtgeirBronze", "SpearBronze");
                if (vis != null) AlignLongAxis(vis, hold.transform, 2.8f);
            }
            var blade = new GameObject("lightBlade");
            blade.transform.SetParent(hold.transform, false);
            // The blade at 1.45 and the tip light at 2.2 sit along +Z, the axis that both lance
            // paths point the shaft along.
            blade.transform.localPosition = Vector3.forward * 1.45f;
            var bladeQuad = Quad("blade", GlowMaterial("pal_lance_blade.png", BladeTint), blade.transform);
            bladeQuad.transform.localScale = new Vector3(0.92f, 2.3f, 1f);
            bladeQuad.AddComponent<Tint>().C = BladeTint;
            blade.AddComponent<AxialBillboard>();
            var tip = new GameObject("tip");
            tip.transform.SetParent(hold.transform, false);
            tip.transform.localPosition = Vector3.forward * 2.2f;
            AddLight(tip, 4f, 2.5f);
            root.AddComponent<FadeOut>().Init(duration, 0.3f, 2.2f);
        }

        /// <summary>
        /// Renders the lance mesh twice: lit with LanceMaterial, and as an additive shell 4% wider
        /// and 0.5% longer. Returns false when the mesh does not load, leaving the parent untouched
        /// so the caller can fall back.
        /// </summary>
        private static bool BuildLanceModel(Transform parent)
        {
            var mesh = PalModel.Load("pal_lance.obj");
            if (mesh == null) return false;
            var model = new GameObject("lanceModel");
            model.transform.SetParent(parent, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterial = LanceMaterial();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            var glow = new GameObject("lanceGlow");
            glow.transform.SetParent(parent, false);
            glow.transform.localScale = new Vector3(1.04f, 1.04f, 1.005f);
            glow.AddComponent<MeshFilter>().sharedMesh = mesh;
            var gr = glow.AddComponent<MeshRenderer>();
            gr.sharedMaterial = GlowMaterial("pal_lance_glow.png", Gold * 1.4f);
            gr.shadowCastingMode = ShadowCastingMode.Off;
            gr.receiveShadows = false;
            return true;
        }

        /// <summary>
        /// The mesh is scaled uniformly by length and placed at offset under a NoFade pivot.
        /// SpawnFallingSword passes length 6 at (0, 6, 0). The glow shell is 6% wider in X and Z
        /// but only 1% taller, and uses name + "_emission.png". Returns false and adds nothing when
        /// the mesh is missing; callers test for that through childCount.
        /// </summary>
        private static bool BuildSwordModel(Transform parent, string name, float length, Vector3 offset)
        {
            var mesh = PalModel.Load(name + ".obj");
            if (mesh == null) return false;
            var pivot = new GameObject("pivot");
            pivot.transform.SetParent(parent, false);
            pivot.AddComponent<NoFade>();
            pivot.transform.localPosition = offset;
            pivot.transform.localScale = Vector3.one * length;
            var model = new GameObject(name);
            model.transform.SetParent(pivot.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = model.AddComponent<MeshRenderer>();
            mr.sharedMaterial = ModelMaterial(name);
            mr.shadowCastingMode = ShadowCastingMode.Off;
            var glow = new GameObject(name + "Glow");
            glow.transform.SetParent(pivot.transform, false);
            glow.transform.localScale = new Vector3(1.06f, 1.01f, 1.06f);
            glow.AddComponent<MeshFilter>().sharedMesh = mesh;
            var gr = glow.AddComponent<MeshRenderer>();
            gr.sharedMaterial = GlowMaterial(name + "_emission.png", Gold * 1.2f);
            gr.shadowCastingMode = ShadowCastingMode.Off;
            gr.receiveShadows = false;
            return true;
        }

        private static Material ModelMaterial(string name)
        {
            // Cached per model name; an entry Unity has destroyed is rebuilt.
            if (_modelMats.TryGetValue(name, out var cached) && cached != null) return cached;
            Material src = null;
            // Copies the material of the first sword or polearm prefab found, so the model uses
            // the game's own lit shader. The Standard shader, then the glow shader, are the
            // fallbacks.
            foreach (var item in new[] { "SwordSilver", "SwordIron", "AtgeirBlackmetal" })
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                Renderer r = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (r != null && r.sharedMaterial != null) { src = r.sharedMaterial; break; }
            }
            var m = src != null ? new Material(src) : new Material(Shader.Find("Standard") ?? GlowShader());
            m.name = "PAL_" + name;
            m.mainTexture = Texture(name + "_basecolor.png");
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            // Clears normal, metallic and occlusion maps so the source item's detail textures do
            // not overlay this model's base color.
            foreach (var prop in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap" })
                if (m.HasProperty(prop)) m.SetTexture(prop, null);
            if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", Texture(name + "_emission.png"));
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                // With an emission map the model glows at Gold × 2 through the map's mask; without
                // one, a flat Gold × 0.25 lights the whole surface faintly.
                m.SetColor("_EmissionColor", m.HasProperty("_EmissionMap") ? Gold * 2f : Gold * 0.25f);
            }
            _modelMats[name] = m;
            return m;
        }

        /// <summary>
        /// Same construction as ModelMaterial, using lance textures and polearm prefabs, cached in
        /// a single field.
        /// </summary>
        private static Material LanceMaterial()
        {
            if (_lanceMat != null) return _lanceMat;
            Material src = null;
            foreach (var item in new[] { "AtgeirBlackmetal", "SpearBronze", "AtgeirIron" })
            {
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
                Renderer r = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (r != null && r.sharedMaterial != null) { src = r.sharedMaterial; break; }
            }
            _lanceMat = src != null ? new Material(src) : new Material(Shader.Find("Standard") ?? GlowShader());
            _lanceMat.name = "PAL_Lance";
            _lanceMat.mainTexture = Texture("pal_lance_albedo.png");
            if (_lanceMat.HasProperty("_Color")) _lanceMat.SetColor("_Color", Color.white);
            foreach (var prop in new[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap" })
                if (_lanceMat.HasProperty(prop)) _lanceMat.SetTexture(prop, null);
            if (_lanceMat.HasProperty("_EmissionMap")) _lanceMat.SetTexture("_EmissionMap", Texture("pal_lance_glow.png"));
            if (_lanceMat.HasProperty("_EmissionColor"))
            {
                _lanceMat.EnableKeyword("_EMISSION");
                _lanceMat.SetColor("_EmissionColor", _lanceMat.HasProperty("_EmissionMap") ? Gold * 2f : Gold * 0.25f);
            }
            return _lanceMat;
        }

        /// <summary>
        /// Measures every mesh under vis in vis's own space and finds its longest axis. It then
        /// builds a holder rotated so that axis points along +Z and scaled so the longest side
        /// equals length. Example: a 0.2 × 2 × 0.2 mesh gives axis up, scale 2.8 / 2 = 1.4. The
        /// model is recentered on its bounds, and the holder moves 15% of length forward (0.42 for
        /// 2.8).
        /// </summary>
        private static void AlignLongAxis(GameObject vis, Transform parent, float length)
        {
            var b = new Bounds();
            bool any = false;
            foreach (var mf in vis.GetComponentsInChildren<MeshFilter>())
            {
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i choose the sign on each axis, so 0 to 7 visits all
                    // eight corners; i = 5 is (+, −, +).
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Corners pass through each mesh's transform into vis space, so rotated or
                    // scaled child meshes are measured where they actually appear.
                    var p = vis.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            var size = b.size;
            var axis = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
            // 0.01 is a floor that keeps the division in the scale from reaching zero.
            float longest = Mathf.Max(0.01f, Mathf.Max(size.x, Mathf.Max(size.y, size.z)));
            var holder = new GameObject("lanceModel");
            holder.transform.SetParent(parent, false);
            holder.transform.localRotation = Quaternion.FromToRotation(axis, Vector3.forward);
            holder.transform.localScale = Vector3.one * (length / longest);
            vis.transform.SetParent(holder.transform, false);
            vis.transform.localPosition = -b.center;
            vis.transform.localRotation = Quaternion.identity;
            vis.transform.localScale = Vector3.one;
            holder.transform.localPosition = Vector3.forward * (length * 0.15f);
        }

        /// <summary>
        /// The same fissure, shaft and slam combination as the hammer impact, plus a 14 m pillar
        /// centered 7 m up so its bottom meets the ground. The rumble reach is radius × 3 + 20,
        /// wider than SlamFx's radius × 3 + 15.
        /// </summary>
        private static void SpawnLanceImpact(Vector3 pos, float radius)
        {
            var go = new GameObject("PAL_LanceImpact");
            go.transform.position = pos;
            var fissures = new GameObject("fissures");
            fissures.transform.SetParent(go.transform, false);
            var mat = GlowMaterial("pal_fissures.png", Gold);
            mat.renderQueue = 3090;
            var decal = fissures.AddComponent<GroundDecal>();
            decal.PulseSpeed = 9f;
            decal.PulseDepth = 0.25f;
            decal.GrowTime = 0.18f;
            decal.FlashAmount = 2f;
            decal.Build(radius, mat, 0f, 0.05f);
            go.AddComponent<Shafts>().Init(radius * 0.9f);
            var pillar = Quad("pillar", GlowMaterial("pal_pillar.png", Gold), go.transform);
            pillar.transform.localScale = new Vector3(3f, 14f, 1f);
            pillar.transform.localPosition = Vector3.up * 7f;
            pillar.AddComponent<Billboard>().YOnly = true;
            go.AddComponent<FadeOut>().Init(1.8f, 1f, 0f);
            SlamFx(pos, radius, 1.5f);
            PalSound.PlayFile("pal_lance_impact.wav", pos, 1f, 100f, null);
            PalSound.SledgeHit(pos, 1f, 1f);
            PlayFirst(pos, Mathf.Clamp(radius / 4f, 1f, 3.5f), "vfx_sledge_iron_hit", "vfx_sledge_hit", "fx_troll_groundslam", "vfx_troll_groundslam");
            go.AddComponent<Rumble>().Init(0.6f, radius * 3f + 20f, 1.2f);
        }

        /// <summary>
        /// Instantiates only the first of the named prefabs found in ZNetScene, at the given scale,
        /// and destroys it after 8 s. Missing names are skipped, and if none exist nothing happens.
        /// </summary>
        private static void PlayFirst(Vector3 pos, float scale, params string[] names)
        {
            if (ZNetScene.instance == null) return;
            foreach (var n in names)
            {
                var prefab = ZNetScene.instance.GetPrefab(n);
                if (prefab == null) continue;
                bool networked = prefab.GetComponent<ZNetView>() != null;
                // For a prefab with a ZNetView, ZNetView.m_forceDisableInit is raised only around
                // Instantiate. The finally block lowers it even if Instantiate throws, so later
                // spawns are unaffected.
                if (networked) ZNetView.m_forceDisableInit = true;
                GameObject go;
                try { go = Object.Instantiate(prefab, pos, Quaternion.identity); }
                finally { if (networked) ZNetView.m_forceDisableInit = false; }
                if (!Mathf.Approximately(scale, 1f))
                {
                    // Switches the copy's particle systems to hierarchy scaling before scaling the
                    // root, so the particles grow with the transform.
                    HierarchyScaling(go);
                    go.transform.localScale *= scale;
                }
                Object.Destroy(go, 8f);
                return;
            }
        }

        /// <summary>
        /// The pillar falls first. The ground content is built inactive and handed to Slam with the
        /// same 0.22 s, along with a callback that plays SlamFx at the spot. FadeOut's lifetime
        /// adds those 0.22 s to duration so the drop time is counted on top.
        /// </summary>
        private static void SpawnConsecration(Vector3 pos, float radius, float duration)
        {
            var root = new GameObject("PAL_Consecration");
            root.transform.position = pos;
            var content = new GameObject("content");
            content.transform.SetParent(root.transform, false);
            content.SetActive(false);
            var fissures = new GameObject("fissures");
            fissures.transform.SetParent(content.transform, false);
            var mat = GlowMaterial("pal_fissures.png", Gold);
            mat.renderQueue = 3090;
            var decal = fissures.AddComponent<GroundDecal>();
            decal.PulseSpeed = 1.3f;
            decal.PulseDepth = 0.3f;
            decal.PulsePhase = 1.7f;
            decal.GrowTime = 0.4f;
            decal.FlashAmount = 1.8f;
            // Fissures reach 5% past the radius; the rune decal below uses exactly the radius.
            decal.Build(radius * 1.05f, mat, 0f, 0.04f);
            content.AddComponent<Shafts>().Init(radius);
            var runes = new GameObject("runes");
            runes.transform.SetParent(content.transform, false);
            var runeDecal = runes.AddComponent<GroundDecal>();
            runeDecal.GrowTime = 0.3f;
            runeDecal.FlashAmount = 1.5f;
            runeDecal.Build(radius, GlowMaterial("pal_consecration.png", Gold), 8f, 0.07f);
            // Mote count is 4 × radius clamped to 16 through 60: radius 5 gives 20, radius 2 gives
            // 16 and radius 20 gives 60.
            content.AddComponent<Motes>().Init(radius, Mathf.RoundToInt(Mathf.Clamp(radius * 4f, 16f, 60f)), 1.6f, 0.25f, false, false, null);
            var light = new GameObject("light");
            light.transform.SetParent(content.transform, false);
            light.transform.localPosition = Vector3.up * 1.2f;
            AddLight(light, radius * 1.3f, 1.6f);
            FallingPillar(root.transform, 0.22f, 2.4f);
            PalSound.PlayFile("pal_consecration.wav", pos, 1f, 80f, null);
            root.AddComponent<Slam>().Init(0.22f, content, () => SlamFx(pos, radius, 0.7f));
            root.AddComponent<FadeOut>().Init(duration + 0.22f, 0.6f, 0.5f);
        }

        /// <summary>
        /// Tinted variant built from a pulsing disc, an edge ring, motes and a light, all in the
        /// given color. Unlike SpawnConsecration, it is built directly, with no network message or
        /// drop delay.
        /// </summary>
        internal static void SpawnPool(Vector3 pos, float radius, float duration, Color color)
        {
            var root = new GameObject("ZallaRex_Pool");
            root.transform.position = pos;
            var disc = new GameObject("disc");
            disc.transform.SetParent(root.transform, false);
            var mat = TintedGlowMaterial("pal_mote.png", color);
            mat.renderQueue = 3090;
            var discDecal = disc.AddComponent<GroundDecal>();
            discDecal.PulseSpeed = 1.1f;
            discDecal.PulseDepth = 0.25f;
            discDecal.GrowTime = 0.25f;
            discDecal.FlashAmount = 1.2f;
            // The disc reaches 15% past the radius so the edge ring at exactly the radius sits
            // inside its glow.
            discDecal.Build(radius * 1.15f, mat, 6f, 0.05f);
            var edge = new GameObject("edge");
            edge.transform.SetParent(root.transform, false);
            var edgeDecal = edge.AddComponent<GroundDecal>();
            edgeDecal.GrowTime = 0.25f;
            edgeDecal.Build(radius, TintedGlowMaterial("pal_ring.png", color), -10f, 0.06f);
            // Motes number 6 × radius clamped to 10 through 40: radius 3 gives 18.
            root.AddComponent<Motes>().Init(radius * 0.9f, Mathf.RoundToInt(Mathf.Clamp(radius * 6f, 10f, 40f)), 1.2f, 0.18f, false, false, color);
            var lightGo = new GameObject("light");
            lightGo.transform.SetParent(root.transform, false);
            lightGo.transform.localPosition = Vector3.up * 0.8f;
            var light = AddLight(lightGo, radius * 1.4f, 1.2f);
            if (light != null) light.color = color;
            root.AddComponent<FadeOut>().Init(duration, 0.5f, 1.2f);
        }

        /// <summary>
        /// A 16 m camera-facing pillar that rotates about Y only, with Drop given the fall time and
        /// width. Callers attach it to a root that has its own FadeOut.
        /// </summary>
        private static void FallingPillar(Transform parent, float time, float width)
        {
            var pillar = Quad("pillar", GlowMaterial("pal_pillar.png", Gold), parent);
            pillar.transform.localScale = new Vector3(width, 16f, 1f);
            pillar.AddComponent<Billboard>().YOnly = true;
            pillar.AddComponent<Drop>().Init(time, width);
        }

        /// <summary>
        /// Shared impact flash. Two quad rings are laid flat by a 90° X rotation and given to
        /// Expand. It also adds motes, a light, a FadeOut, a Rumble and a camera shake, plus the
        /// sledge hit effect list and a recolored copy of fx_GP_Activation. Example with radius 4
        /// and weight 1.1: outer ring target 9.2, inner 6, 15 motes, light range 10 at intensity
        /// 5.5, shake reach 27.
        /// </summary>
        internal static void SlamFx(Vector3 pos, float radius, float weight)
        {
            var go = new GameObject("PAL_Slam");
            go.transform.position = pos;
            var ring = Quad("ring", GlowMaterial("pal_ring.png", Gold), go.transform);
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ring.transform.localPosition = Vector3.up * 0.3f;
            go.AddComponent<Expand>().Init(ring.transform, 1f, radius * 2.3f, 0.35f);
            var ring2 = new GameObject("ring2");
            ring2.transform.SetParent(go.transform, false);
            var inner = Quad("ring", GlowMaterial("pal_ring.png", Gold), ring2.transform);
            inner.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            inner.transform.localPosition = Vector3.up * 0.2f;
            ring2.AddComponent<Expand>().Init(inner.transform, 0.5f, radius * 1.5f, 0.7f);
            // Mote count is 3 × radius clamped to 15 through 45; the spawn radius never drops
            // below 1.5.
            go.AddComponent<Motes>().Init(Mathf.Max(1.5f, radius * 0.5f), Mathf.RoundToInt(Mathf.Clamp(radius * 3f, 15f, 45f)), 2.6f, 0.32f, true, false, null);
            AddLight(go, radius * 2.5f, 5f * weight).transform.localPosition = Vector3.up * 1.5f;
            // The FadeOut's third value, 5 × weight, matches the light intensity set just above.
            go.AddComponent<FadeOut>().Init(1f, 0.8f, 5f * weight);
            go.AddComponent<Rumble>().Init(weight * 0.5f, radius * 3f + 15f, 0.6f);
            PlayEffect(SlamEffect(), pos, Mathf.Clamp(radius / 4f, 1f, 3.5f));
            var gold = GoldFx("fx_GP_Activation");
            if (gold != null) Object.Instantiate(gold, pos, Quaternion.identity);
            GameCamera.instance?.AddShake(pos, radius * 3f + 15f, weight, false);
        }

        /// <summary>
        /// Searches the sledge prefabs in order. For each one, it checks the attack's terrain-hit
        /// list, the item's terrain-hit list, then the attack and item hit lists, and keeps the
        /// first non-empty list. It returns null without caching when ObjectDB is missing or
        /// nothing matches.
        /// </summary>
        private static EffectList SlamEffect()
        {
            if (_slamFx != null || ObjectDB.instance == null) return _slamFx;
            foreach (var item in new[] { "SledgeDemolisher", "SledgeIron", "SledgeStagbreaker" })
            {
                var prefab = ObjectDB.instance.GetItemPrefab(item);
                var shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared : null;
                if (shared == null) continue;
                foreach (var list in new[] { shared.m_attack?.m_hitTerrainEffect, shared.m_hitTerrainEffect, shared.m_attack?.m_hitEffect, shared.m_hitEffect })
                    if (list?.m_effectPrefabs != null && list.m_effectPrefabs.Length != 0) return _slamFx = list;
            }
            return null;
        }

        /// <summary>
        /// Plays every enabled, non-networked prefab in the list at a random yaw, with particle
        /// systems switched to hierarchy scaling when scale is not 1.
        /// </summary>
        private static void PlayEffect(EffectList list, Vector3 pos, float scale)
        {
            if (list?.m_effectPrefabs == null) return;
            foreach (var fx in list.m_effectPrefabs)
            {
                if (fx == null || !fx.m_enabled || fx.m_prefab == null || fx.m_prefab.GetComponent<ZNetView>() != null) continue;
                var go = Object.Instantiate(fx.m_prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                if (!Mathf.Approximately(scale, 1f))
                {
                    HierarchyScaling(go);
                    go.transform.localScale *= scale;
                }
            }
        }

        /// <summary>
        /// Builds a recolored template of a scene prefab once and parks it under the inactive
        /// holder, so callers Instantiate the template instead of the original. Returns null for a
        /// missing or networked prefab.
        /// </summary>
        private static GameObject GoldFx(string name)
        {
            if (GoldCopies.TryGetValue(name, out var copy) && copy != null) return copy;
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (prefab == null || prefab.GetComponent<ZNetView>() != null) return null;
            if (_holder == null)
            {
                _holder = new GameObject("PAL_FxHolder");
                _holder.SetActive(false);
                // Kept across scene loads so parked templates survive level changes.
                Object.DontDestroyOnLoad(_holder);
            }
            copy = Object.Instantiate(prefab, _holder.transform, false);
            copy.name = name + "_PalGold";
            Recolor(copy, new Color(1f, 0.78f, 0.3f), new Color(1f, 0.93f, 0.6f));
            GoldCopies[name] = copy;
            return copy;
        }

        /// <summary>
        /// Sets main.scalingMode to enum value 0 on every particle system under go, inactive ones
        /// included. In Unity's ParticleSystemScalingMode, 0 is Hierarchy. ParticleSystem is
        /// reached by reflection, and a system whose module cannot be set is skipped.
        /// </summary>
        private static void HierarchyScaling(GameObject go)
        {
            if (_psType == null)
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (_psType == null) _psType = asm.GetType("UnityEngine.ParticleSystem");
                    if (_gradType == null) _gradType = asm.GetType("UnityEngine.ParticleSystem+MinMaxGradient");
                }
            if (_psType == null) return;
            var main = _psType.GetProperty("main");
            foreach (var ps in go.GetComponentsInChildren(_psType, true))
            {
                try
                {
                    object module = main.GetValue(ps, null);
                    var mode = module.GetType().GetProperty("scalingMode");
                    // Enum.ToObject converts 0 to the property's own enum type, so the setter
                    // accepts it.
                    mode.SetValue(module, Enum.ToObject(mode.PropertyType, 0), null);
                }
                catch { }
            }
        }

        internal static void LocalBurst(Vector3 pos, float scale)
        {
            LocalBurst(pos, scale, Gold);
        }

        /// <summary>
        /// A flat ring growing from 0.5 × scale to 3.5 × scale, 18 motes and a light of range 6 ×
        /// scale, all in the given color, gone within 1.2 s. Scale 0.7 gives a ring ending near
        /// 2.45 and a light range of 4.2.
        /// </summary>
        internal static void LocalBurst(Vector3 pos, float scale, Color color)
        {
            var go = new GameObject("PAL_Burst");
            go.transform.position = pos;
            // Goes through TintedGlowMaterial, so a gold burst keeps the original texture and any
            // other color uses the grey copy.
            var ring = Quad("ring", TintedGlowMaterial("pal_ring.png", color), go.transform);
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ring.transform.localPosition = Vector3.up * 0.15f;
            go.AddComponent<Expand>().Init(ring.transform, 0.5f * scale, 3.5f * scale, 0.6f);
            go.AddComponent<Motes>().Init(1.2f * scale, 18, 2.2f, 0.3f, true, false, color);
            AddLight(go, 6f * scale, 2.5f).color = color;
            go.AddComponent<FadeOut>().Init(1.2f, 0.6f, 2.5f);
        }

        /// <summary>
        /// Wings sit 1.45 up and 0.3 behind the character's root and move with it, since they are
        /// parented to it.
        /// </summary>
        private static void SpawnWings(Character c, float duration)
        {
            if (c == null) return;
            var go = new GameObject("PAL_Wings");
            go.transform.SetParent(c.transform, false);
            go.transform.localPosition = new Vector3(0f, 1.45f, -0.3f);
            BuildWings(go.transform, 2f, 20f, 12f, 2.4f);
            AddLight(go, 5f, 1.4f);
            go.AddComponent<FadeOut>().Init(duration, 0.8f, 1.4f);
        }

        private static void SpawnPillar(Vector3 pos, float duration)
        {
            var go = new GameObject("PAL_Pillar");
            go.transform.position = pos;
            var pillar = Quad("pillar", GlowMaterial("pal_pillar.png", Gold), go.transform);
            pillar.transform.localScale = new Vector3(4f, 16f, 1f);
            pillar.transform.localPosition = Vector3.up * 8f;
            pillar.AddComponent<Billboard>().YOnly = true;
            AddLight(go, 18f, 3f);
            // Lifetime is capped at 3 s: duration 10 still fades after 3.
            go.AddComponent<FadeOut>().Init(Mathf.Min(duration, 3f), 1.2f, 3f);
            LocalBurst(pos, 2.5f);
        }

        /// <summary>
        /// A Follow keeps the effect on the character. The pillar falls, and the hidden beam is
        /// given to Slam with the same 0.3 s and a burst callback.
        /// </summary>
        private static void SpawnLevelUp(Character c)
        {
            if (c == null) return;
            var root = new GameObject("ZallaRex_LevelUp");
            root.AddComponent<Follow>().Init(c, Vector3.zero, false);
            FallingPillar(root.transform, 0.3f, 2.2f);
            var beam = Quad("beam", GlowMaterial("pal_pillar.png", Gold), root.transform);
            beam.transform.localScale = new Vector3(2.2f, 16f, 1f);
            beam.transform.localPosition = Vector3.up * 8f;
            beam.AddComponent<Billboard>().YOnly = true;
            beam.SetActive(false);
            AddLight(root, 10f, 3f).transform.localPosition = Vector3.up * 2f;
            root.AddComponent<Slam>().Init(0.3f, beam, () =>
                LocalBurst(c != null ? c.transform.position : root.transform.position, 1.2f));
            root.AddComponent<FadeOut>().Init(2f, 1.2f, 3f);
        }

        private static void SpawnSigil(Character c, float duration)
        {
            if (c == null) return;
            var go = new GameObject("PAL_Sigil");
            go.AddComponent<Follow>().Init(c, Vector3.up * 0.8f, true);
            var sigil = Quad("sigil", GlowMaterial("pal_sigil.png", Gold), go.transform);
            sigil.transform.localScale = Vector3.one * 0.9f;
            sigil.AddComponent<Billboard>();
            go.AddComponent<FadeOut>().Init(duration, 0.4f, 0f);
        }

        /// <summary>
        /// Returns the halo with no FadeOut, so the caller owns it and must destroy it. A null
        /// character gives null.
        /// </summary>
        public static GameObject Halo(Character c)
        {
            if (c == null) return null;
            var go = new GameObject("PAL_Halo");
            go.AddComponent<Follow>().Init(c, Vector3.up * 0.35f, true);
            var halo = Quad("halo", GlowMaterial("pal_ring.png", Gold), go.transform);
            halo.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            halo.transform.localScale = Vector3.one * 0.6f;
            return go;
        }

        public static void HolyFireFlicker(Character c)
        {
            if (c == null) return;
            var go = new GameObject("PAL_HolyFire") { transform = { position = c.transform.position } };
            // Motes spread over the character's radius, but never less than 0.4.
            go.AddComponent<Motes>().Init(Mathf.Max(0.4f, c.GetRadius()), 8, 1.4f, 0.22f, true, false, null);
            go.AddComponent<FadeOut>().Init(0.9f, 0.5f, 0f);
        }

        /// <summary>
        /// Flies a cloned sledge, or a glowing quad when no item prefab exists, between the two
        /// points with Flight.
        /// </summary>
        private static void SpawnHammer(Vector3 from, Vector3 to, long sender)
        {
            var go = CloneItemVisual("SledgeIron", "MaceIron", "SledgeStagbreaker");
            if (go == null) go = Quad("hammer", GlowMaterial("pal_mote.png", Gold), null);
            AddLight(go, 4f, 2f);
            go.AddComponent<Flight>().Init(new List<Vector3> { from, to }, 40f, 900f, null);
        }

        /// <summary>
        /// Builds a glowing hammer that JusticeHammerFx moves, with mode 0. The cloned meshes are
        /// hidden and only two glow shells show: a bright core and a dimmer halo 6% larger. The
        /// model is rotated so its head points down, then shifted so it is centered in X and Z with
        /// its lowest point at the root's origin.
        /// </summary>
        private static void SpawnJusticeHammer(Character target, Vector3 fallback, float drop)
        {
            var root = new GameObject("PAL_JusticeHammer");
            var vis = CloneItemVisual("SledgeDemolisher", "SledgeIron", "SledgeStagbreaker");
            if (vis != null)
            {
                var pivot = new GameObject("pivot");
                pivot.transform.SetParent(root.transform, false);
                // The renderer list is taken before the glow shells are parented under vis, so
                // disabling it hides only the cloned meshes and leaves the shells visible.
                var renderers = new List<MeshRenderer>(vis.GetComponentsInChildren<MeshRenderer>(true));
                var core = GlowCopy(vis, JusticeCore * 1.15f);
                var halo = GlowCopy(vis, Gold * 0.5f);
                foreach (var r in renderers) r.enabled = false;
                vis.transform.SetParent(pivot.transform, false);
                if (core != null) core.transform.SetParent(vis.transform, false);
                if (halo != null)
                {
                    halo.transform.SetParent(vis.transform, false);
                    halo.transform.localScale = Vector3.one * 1.06f;
                }
                var local = MeshBounds(vis.transform, vis.transform);
                var ext = local.extents;
                // The longest extent picks the axis. Its sign comes from which side of the origin
                // the bounds center lies on: extents (0.1, 0.8, 0.1) with center y 0.5 give axis 1
                // and head (0, 1, 0), which the rotation then turns to point down.
                int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
                var head = Vector3.zero;
                head[axis] = local.center[axis] >= 0f ? 1f : -1f;
                pivot.transform.localRotation = Quaternion.FromToRotation(head, Vector3.down);
                // The bounds are measured again in root space after rotation, so the offset uses
                // the model as it now stands.
                var placed = MeshBounds(vis.transform, root.transform);
                pivot.transform.localPosition = new Vector3(-placed.center.x, -placed.min.y, -placed.center.z);
            }
            else
            {
                Quad("hammer", GlowMaterial("pal_mote.png", Gold), root.transform).transform.localScale = Vector3.one * 1.5f;
            }
            AddLight(root, 7f, 3f).color = JusticeCore;
            root.AddComponent<FadeOut>().Init(drop + 0.6f, 0.2f, 3f);
            root.AddComponent<JusticeHammerFx>().Init(target, fallback, drop, 0f);
        }

        /// <summary>
        /// Same placement as the hammer, but the cloned sword stays visible at 1.4 scale with one
        /// glow shell. JusticeHammerFx gets mode 1 when a model was built and 0 for the fallback
        /// quad. A Destroy timer at drop + 1.2 backs up the FadeOut.
        /// </summary>
        private static void SpawnJudgmentSword(Character target, Vector3 fallback, float drop)
        {
            var root = new GameObject("PAL_JudgmentSword");
            var vis = CloneItemVisual("THSwordSlayerBlood", "THSwordSlayer", "THSwordKrom");
            float mode = 0f;
            if (vis != null)
            {
                var pivot = new GameObject("pivot");
                pivot.transform.SetParent(root.transform, false);
                pivot.AddComponent<NoFade>();
                var glow = GlowCopy(vis, Gold * 0.45f);
                vis.transform.SetParent(pivot.transform, false);
                vis.transform.localScale = Vector3.one * 1.4f;
                var local = MeshBounds(vis.transform, vis.transform);
                var ext = local.extents;
                int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
                var tip = Vector3.zero;
                tip[axis] = local.center[axis] >= 0f ? 1f : -1f;
                pivot.transform.localRotation = Quaternion.FromToRotation(tip, Vector3.down);
                var placed = MeshBounds(vis.transform, root.transform);
                pivot.transform.localPosition = new Vector3(-placed.center.x, -placed.min.y, -placed.center.z);
                // The shell is parented after measuring, so its 6% larger meshes do not enter the
                // bounds used for placement.
                if (glow != null)
                {
                    glow.transform.SetParent(vis.transform, false);
                    glow.transform.localScale = Vector3.one * 1.06f;
                }
                mode = 1f;
            }
            else
            {
                Quad("sword", GlowMaterial("pal_mote.png", Gold), root.transform).transform.localScale = Vector3.one * 1.5f;
            }
            AddLight(root, 6f, 2.5f).color = JusticeCore;
            root.AddComponent<FadeOut>().Init(drop + 1.1f, 0.35f, 2.5f);
            Object.Destroy(root, drop + 1.2f);
            root.AddComponent<JusticeHammerFx>().Init(target, fallback, drop, mode);
        }

        /// <summary>
        /// BuildSwordModel is tried first. On success vis is null and the root already has a child,
        /// so the clone path is skipped. Otherwise a two-handed sword is cloned at 3.2 scale, tip
        /// down and resting at the root's origin. The light is handed to FallingSwordFx, and
        /// lifetime is duration + 0.9.
        /// </summary>
        private static void SpawnFallingSword(Character target, Vector3 fallback, float duration)
        {
            var root = new GameObject("PAL_FallingSword");
            var vis = BuildSwordModel(root.transform, "pal_final_verdict", 6f, new Vector3(0f, 6f, 0f))
                ? null
                : CloneItemVisual("THSwordKrom", "THSwordSlayer", "THSwordSlayerBlood");
            // childCount is what tells whether BuildSwordModel added its pivot.
            if (root.transform.childCount <= 0)
            {
                if (vis != null)
                {
                    var pivot = new GameObject("pivot");
                    pivot.transform.SetParent(root.transform, false);
                    pivot.AddComponent<NoFade>();
                    var glow = GlowCopy(vis, Gold * 0.6f);
                    vis.transform.SetParent(pivot.transform, false);
                    vis.transform.localScale = Vector3.one * 3.2f;
                    var local = MeshBounds(vis.transform, vis.transform);
                    var ext = local.extents;
                    int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
                    var tip = Vector3.zero;
                    tip[axis] = local.center[axis] >= 0f ? 1f : -1f;
                    pivot.transform.localRotation = Quaternion.FromToRotation(tip, Vector3.down);
                    var placed = MeshBounds(vis.transform, root.transform);
                    pivot.transform.localPosition = new Vector3(-placed.center.x, -placed.min.y, -placed.center.z);
                    if (glow != null)
                    {
                        glow.transform.SetParent(vis.transform, false);
                        glow.transform.localScale = Vector3.one * 1.06f;
                    }
                }
                else
                {
                    Quad("sword", GlowMaterial("pal_mote.png", Gold), root.transform).transform.localScale = Vector3.one * 3f;
                }
            }
            var light = AddLight(root, 8f, 1.5f);
            light.color = JusticeCore;
            float life = duration + 0.9f;
            root.AddComponent<FadeOut>().Init(life, 0.4f, 3.5f);
            Object.Destroy(root, life + 0.1f);
            root.AddComponent<FallingSwordFx>().Init(target, fallback, duration, light);
        }

        /// <summary>
        /// Builds a blade that BladeRiseFx raises. The OBJ model is placed so its full length, 4.4
        /// × clamped size, sits below the root. The cloned fallback points up with its top at the
        /// root. Either path gives BladeRiseFx the blade length. A burst and a separate
        /// BladeEruptFx start at the fallback point at once.
        /// </summary>
        private static void SpawnJudgmentBlade(Character target, Vector3 fallback, float rise, float size)
        {
            var root = new GameObject("PAL_JudgmentBlade");
            float bladeLength = 1.6f;
            // Model size is clamped to 0.2 through 2; size 1 gives a 4.4 m model offset 4.4 below
            // the root.
            float modelLength = 4.4f * Mathf.Clamp(size, 0.2f, 2f);
            var vis = BuildSwordModel(root.transform, "pal_judgment_blade", modelLength, new Vector3(0f, -modelLength, 0f))
                ? null
                : CloneItemVisual("SwordSilver", "SwordIron", "SwordBronze");
            if (root.transform.childCount > 0)
            {
                bladeLength = modelLength;
            }
            else if (vis != null)
            {
                var pivot = new GameObject("pivot");
                pivot.transform.SetParent(root.transform, false);
                pivot.AddComponent<NoFade>();
                var glow = GlowCopy(vis, Gold * 0.65f);
                vis.transform.SetParent(pivot.transform, false);
                vis.transform.localScale = Vector3.one * 4f * Mathf.Clamp(size, 0.2f, 2f);
                var local = MeshBounds(vis.transform, vis.transform);
                var ext = local.extents;
                int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
                var tip = Vector3.zero;
                tip[axis] = local.center[axis] >= 0f ? 1f : -1f;
                pivot.transform.localRotation = Quaternion.FromToRotation(tip, Vector3.up);
                var placed = MeshBounds(vis.transform, root.transform);
                // max.y is used this time, so the clone's top sits at the root and the blade hangs
                // below, ready to rise.
                pivot.transform.localPosition = new Vector3(-placed.center.x, -placed.max.y, -placed.center.z);
                // The measured height becomes the rise length, never below 0.8.
                bladeLength = Mathf.Max(0.8f, placed.size.y);
                if (glow != null)
                {
                    glow.transform.SetParent(vis.transform, false);
                    glow.transform.localScale = Vector3.one * 1.06f;
                }
            }
            else
            {
                Quad("sword", GlowMaterial("pal_mote.png", Gold), root.transform).transform.localScale = Vector3.one * 3f * Mathf.Clamp(size, 0.2f, 2f);
            }
            AddLight(root, 10f * size, 4f).color = JusticeCore;
            float life = rise + 1f;
            root.AddComponent<FadeOut>().Init(life, 0.4f, 4f);
            Object.Destroy(root, life + 0.1f);
            root.AddComponent<BladeRiseFx>().Init(target, fallback, rise, bladeLength);
            LocalBurst(fallback + Vector3.up * 0.1f, 1.4f * size, JusticeCore);
            new GameObject("PAL_BladeErupt").AddComponent<BladeEruptFx>().Init(target, fallback, rise, size);
        }

        /// <summary>
        /// Ground eruption with fissures, shafts, a light, a flame effect, a ground-slam prefab and
        /// thrown rocks. Rocks are Stone or Flint clones with glow shells. Size is clamped to 0.3
        /// through 2 and rock count is round(10 × size): size 1 throws 10, size 0.3 throws 3. If
        /// neither rock prefab exists, the loop stops at the first try.
        /// </summary>
        internal static void BladeErupt(Vector3 pos, float size)
        {
            size = Mathf.Clamp(size, 0.3f, 2f);
            var go = new GameObject("PAL_BladeEruptGround");
            go.transform.position = pos;
            var fissures = new GameObject("fissures");
            fissures.transform.SetParent(go.transform, false);
            var mat = GlowMaterial("pal_fissures.png", Gold);
            mat.renderQueue = 3090;
            var decal = fissures.AddComponent<GroundDecal>();
            decal.PulseSpeed = 7f;
            decal.PulseDepth = 0.3f;
            decal.GrowTime = 0.12f;
            decal.FlashAmount = 2.5f;
            decal.Build(3.2f * size, mat, 0f, 0.05f);
            go.AddComponent<Shafts>().Init(2.6f * size);
            go.AddComponent<FadeOut>().Init(1.8f, 1f, 0f);
            AddLight(go, 12f * size, 6f).color = new Color(1f, 0.88f, 0.6f);
            var flames = new GameObject("PAL_BladeEruptFlames") { transform = { position = pos } };
            flames.AddComponent<EruptFlamesFx>().Init(size);
            Object.Destroy(flames, 2f);
            int count = Mathf.RoundToInt(10f * size);
            for (int i = 0; i < count; i++)
            {
                var vis = CloneItemVisual("Stone", "Flint");
                if (vis == null) break;
                var rock = new GameObject("rock");
                rock.transform.position = pos + new Vector3(Random.Range(-0.8f, 0.8f), 0.2f, Random.Range(-0.8f, 0.8f)) * size;
                vis.transform.SetParent(rock.transform, false);
                vis.transform.localPosition = Vector3.zero;
                rock.transform.localScale = Vector3.one * Random.Range(1.2f, 3f) * size;
                var glow = GlowCopy(vis, Gold * 0.5f);
                if (glow != null)
                {
                    glow.transform.SetParent(vis.transform, false);
                    glow.transform.localScale = Vector3.one * 1.08f;
                }
                var outward = rock.transform.position - pos;
                outward.y = 0f;
                // Horizontal speed is 2 to 5 × size, outward from the center; upward speed is 6 to
                // 11 × √size. At size 2 that is 4 to 10 sideways and about 8.5 to 15.6 up. A rock
                // within 0.1 m of center horizontally takes a random unit direction instead.
                var velocity = (outward.sqrMagnitude > 0.01f ? outward.normalized : Random.onUnitSphere) * Random.Range(2f, 5f) * size
                               + Vector3.up * Random.Range(6f, 11f) * Mathf.Sqrt(size);
                rock.AddComponent<FlyingRock>().Init(velocity, Random.Range(1.2f, 1.8f));
            }
            // Effect scale is size × 1.3 clamped to 0.6 through 2.5.
            PlayFirst(pos, Mathf.Clamp(size * 1.3f, 0.6f, 2.5f), "vfx_RockDestroyed_large", "vfx_RockDestroyed", "vfx_rock_destroyed", "fx_troll_groundslam", "vfx_sledge_hit");
        }

        /// <summary>
        /// Axis-aligned bounds, in space's coordinates, of all eight corners of every mesh under
        /// of, inactive ones included. Meshes that are null are skipped, and with no meshes the
        /// result is a zero-size box at the origin.
        /// </summary>
        private static Bounds MeshBounds(Transform of, Transform space)
        {
            bool any = false;
            var b = new Bounds();
            foreach (var mf in of.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = space.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        /// <summary>
        /// Needs at least two points; fewer gives neither sound nor visual. A generic shield prefab
        /// is cloned first; the owner's own left-hand item is used only if none of those exist. The
        /// shield is laid flat, spun at 1100°/s and given three rim trails and a wake, then flown
        /// along the points at speed 35.
        /// </summary>
        private static void SpawnShieldFlight(Player owner, List<Vector3> pts, bool hitsEnemies)
        {
            if (pts == null || pts.Count < 2) return;
            PalSound.PlayFile("pal_shield_throw.wav", pts[0], 0.35f, 45f, null);
            var vis = CloneItemVisual("ShieldBanded", "ShieldWood", "ShieldBronzeBuckler");
            if (vis == null && owner != null) vis = CloneLeftItem(owner);
            if (vis == null) return;
            var root = new GameObject("PAL_ShieldThrow");
            var spinner = new GameObject("spinner");
            spinner.transform.SetParent(root.transform, false);
            float width = LayFlat(vis, spinner.transform);
            spinner.AddComponent<Spin>().DegreesPerSecond = 1100f;
            AddLight(root, 4f, 2f);
            // Rim trails sit at 55% of the shield width, at least 0.3 out: width 0.8 gives 0.44.
            // The three are 120° apart.
            float rim = Mathf.Max(0.3f, width * 0.55f);
            var streak = GlowMaterial("pal_streak.png", new Color(1f, 0.97f, 0.88f));
            for (int i = 0; i < 3; i++)
            {
                var line = new GameObject("rimLine");
                line.transform.SetParent(spinner.transform, false);
                float angle = i * Mathf.PI * 2f / 3f;
                line.transform.localPosition = new Vector3(Mathf.Cos(angle) * rim, 0f, Mathf.Sin(angle) * rim);
                AddTrail(line, streak, 0.16f, 0.07f, 0.55f);
            }
            var wake = new GameObject("wake");
            wake.transform.SetParent(root.transform, false);
            AddTrail(wake, streak, 0.3f, width * 0.7f, 0.25f);
            int last = pts.Count - 1;
            root.AddComponent<Flight>().Init(pts, 35f, 0f, i =>
            {
                // Reaching the last point plays nothing. Every earlier point plays a bounce sound,
                // plus the smite sound when the throw hits enemies.
                if (i >= last) return;
                PalSound.PlayFile("pal_shield_bounce.wav", pts[i], 1f, 45f, null);
                if (hitsEnemies) PalSound.PlayFile("pal_shield_smite.wav", pts[i], 0.9f, 50f, null);
            });
        }

        /// <summary>
        /// Width falls linearly to zero along the trail, and alpha falls from the given value to
        /// zero.
        /// </summary>
        private static void AddTrail(GameObject go, Material mat, float time, float width, float alpha)
        {
            var trail = go.AddComponent<TrailRenderer>();
            trail.sharedMaterial = mat;
            trail.time = time;
            trail.widthMultiplier = width;
            trail.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
            trail.minVertexDistance = 0.05f;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.9f, 0.65f), 1f) },
                         new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(0f, 1f) });
            trail.colorGradient = grad;
            trail.shadowCastingMode = ShadowCastingMode.Off;
            trail.receiveShadows = false;
        }

        /// <summary>
        /// Picks the mesh with the largest surface (the sum of its scaled bounds' face products)
        /// and treats its thinnest local axis as the face normal. That normal is turned to world up
        /// and the mesh's bounds center moved to the origin. Returns that mesh's largest scaled
        /// side as the width: 0.8 × 0.8 × 0.05 bounds give normal Z and width 0.8. With no mesh,
        /// vis is parented unrotated and 1 is returned.
        /// </summary>
        private static float LayFlat(GameObject vis, Transform parent)
        {
            MeshFilter best = null;
            float bestArea = -1f;
            foreach (var mf in vis.GetComponentsInChildren<MeshFilter>())
            {
                if (mf.sharedMesh == null) continue;
                var s = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                float area = s.x * s.y + s.y * s.z + s.x * s.z;
                if (area > bestArea) { bestArea = area; best = mf; }
            }
            var flat = new GameObject("flat");
            flat.transform.SetParent(parent, false);
            if (best == null)
            {
                vis.transform.SetParent(flat.transform, false);
                return 1f;
            }
            var b = best.sharedMesh.bounds;
            var size = b.size;
            var thin = size.x <= size.y && size.x <= size.z ? Vector3.right : size.y <= size.z ? Vector3.up : Vector3.forward;
            var normal = vis.transform.InverseTransformDirection(best.transform.TransformDirection(thin)).normalized;
            var center = vis.transform.InverseTransformPoint(best.transform.TransformPoint(b.center));
            var worldSize = Vector3.Scale(size, best.transform.lossyScale);
            flat.transform.localRotation = Quaternion.FromToRotation(normal, Vector3.up);
            vis.transform.SetParent(flat.transform, false);
            vis.transform.localPosition = -center;
            vis.transform.localRotation = Quaternion.identity;
            vis.transform.localScale = Vector3.one;
            return Mathf.Max(worldSize.x, Mathf.Max(worldSize.y, worldSize.z));
        }

        /// <summary>
        /// Tries each item name in order and clones the prefab's "attach" child when it has one,
        /// else the whole prefab. Returns the first clone that contains a drawable mesh, or null
        /// when ObjectDB is missing or nothing qualifies.
        /// </summary>
        public static GameObject CloneItemVisual(params string[] items)
        {
            if (ObjectDB.instance == null) return null;
            foreach (var item in items)
            {
                var prefab = ObjectDB.instance.GetItemPrefab(item);
                if (prefab == null) continue;
                var copy = StripToMeshes((prefab.transform.Find("attach") ?? prefab.transform).gameObject);
                if (copy != null) return copy;
            }
            return null;
        }

        public static GameObject CloneLeftItem(Player p)
        {
            var vis = p != null ? p.GetComponent<VisEquipment>() : null;
            // Reads the private left-item field through reflection; null when the player,
            // equipment or item is missing.
            var item = vis != null ? LeftItemInstance?.GetValue(vis) as GameObject : null;
            return item != null ? StripToMeshes(item) : null;
        }

        /// <summary>
        /// Copies every MeshFilter that has a MeshRenderer into a flat set of children. Position
        /// and rotation are taken relative to src, and scale is the world scale. No scripts,
        /// colliders or network views are carried over. Each material is duplicated, pulled 60%
        /// toward Gold and given gold emission: white becomes (1, 0.904, 0.67). An empty result is
        /// destroyed and null returned.
        /// </summary>
        private static GameObject StripToMeshes(GameObject src)
        {
            var root = new GameObject("PAL_Thrown");
            foreach (var mf in src.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || mf.sharedMesh == null) continue;
                var part = new GameObject(mf.name);
                part.transform.SetParent(root.transform, false);
                part.transform.localPosition = src.transform.InverseTransformPoint(mf.transform.position);
                part.transform.localRotation = Quaternion.Inverse(src.transform.rotation) * mf.transform.rotation;
                part.transform.localScale = mf.transform.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                var renderer = part.AddComponent<MeshRenderer>();
                var srcMats = mr.sharedMaterials;
                var mats = new Material[srcMats.Length];
                for (int i = 0; i < srcMats.Length; i++)
                {
                    // A null material slot stays null in the copy, keeping slot indices aligned
                    // with submeshes.
                    if (srcMats[i] == null) continue;
                    mats[i] = new Material(srcMats[i]);
                    if (mats[i].HasProperty("_Color")) mats[i].SetColor("_Color", Color.Lerp(mats[i].GetColor("_Color"), Gold, 0.6f));
                    if (mats[i].HasProperty("_EmissionColor"))
                    {
                        mats[i].EnableKeyword("_EMISSION");
                        mats[i].SetColor("_EmissionColor", Gold * 0.9f);
                    }
                }
                renderer.sharedMaterials = mats;
            }
            if (root.transform.childCount == 0)
            {
                Object.Destroy(root);
                return null;
            }
            return root;
        }

        /// <summary>
        /// Replaces each non-networked prefab in the list with a recolored copy parked under the
        /// holder. The EffectList itself changes, so every later use of it plays the gold copies. A
        /// second call on the same list recolors those copies again and parks another set.
        /// </summary>
        public static void Goldify(EffectList list)
        {
            if (list?.m_effectPrefabs == null) return;
            if (_holder == null)
            {
                _holder = new GameObject("PAL_FxHolder");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder);
            }
            foreach (var fx in list.m_effectPrefabs)
            {
                if (fx?.m_prefab == null || fx.m_prefab.GetComponent<ZNetView>() != null) continue;
                var copy = Object.Instantiate(fx.m_prefab, _holder.transform, false);
                copy.name = fx.m_prefab.name + "_PalGold";
                Recolor(copy, new Color(1f, 0.78f, 0.3f), new Color(1f, 0.93f, 0.6f));
                fx.m_prefab = copy;
            }
        }

        /// <summary>
        /// Sets every particle system's start color to a random pick between a and b, and gives
        /// materials and lights the midpoint color. With the gold pair used in this class, the
        /// midpoint is (1, 0.855, 0.45). Materials are duplicated, and original alpha values are
        /// kept.
        /// </summary>
        public static void Recolor(GameObject root, Color a, Color b)
        {
            if (_psType == null)
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (_psType == null) _psType = asm.GetType("UnityEngine.ParticleSystem");
                    if (_gradType == null) _gradType = asm.GetType("UnityEngine.ParticleSystem+MinMaxGradient");
                }
            if (_psType != null && _gradType != null)
            {
                var main = _psType.GetProperty("main");
                foreach (var ps in root.GetComponentsInChildren(_psType, true))
                {
                    try
                    {
                        object module = main.GetValue(ps, null);
                        // MinMaxGradient built from two colors means a random color between them
                        // for each particle. A system that fails is skipped.
                        module.GetType().GetProperty("startColor").SetValue(module, Activator.CreateInstance(_gradType, new object[] { a, b }), null);
                    }
                    catch { }
                }
            }
            var mid = Color.Lerp(a, b, 0.5f);
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    var m = new Material(mats[i]);
                    if (m.HasProperty("_TintColor"))
                    {
                        var tint = m.GetColor("_TintColor");
                        m.SetColor("_TintColor", new Color(mid.r, mid.g, mid.b, tint.a));
                    }
                    if (m.HasProperty("_Color"))
                    {
                        var col = m.GetColor("_Color");
                        m.SetColor("_Color", new Color(mid.r, mid.g, mid.b, col.a));
                    }
                    // Emission takes 80% of the midpoint color.
                    if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", mid * 0.8f);
                    mats[i] = m;
                }
                r.sharedMaterials = mats;
            }
            foreach (var l in root.GetComponentsInChildren<Light>(true)) l.color = mid;
        }
    }
}
