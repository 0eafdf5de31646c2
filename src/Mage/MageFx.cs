/*
 * Builds the mage's spell effects out of the game's own staff missiles: Projectile looks up and
 * caches each staff's missile prefab and item data, and Fire clones that missile, adds hit data,
 * sounds, tint and extra components, and launches it. Lightning falls back to the fire missile and
 * to fire's item data whenever no lightning missile is found, and is then recoloured or given a
 * riding orb. Effects meant for one client are spawned with ZNetView.m_forceDisableInit raised,
 * and the flag's old value is put back afterwards. Element bursts go out as a routed RPC that is
 * registered once on each ZRoutedRpc instance. Harmony patches mark the span of a spell missile's
 * OnHit so that its hits pierce enemies and skip buildings, helper components burst the spell at
 * its range, on its destruction or as a crackling cloud, and Twin Flame rerolls its proc on each
 * counted cast.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ZallaRex.Paladin;
using ZallaRex.UI;
using ZallaRex.Warrior;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// The three staves as elemental spell projectiles. Each is born of the staff's
    /// own missile; its impact effects make the burst.
    /// </summary>
    internal static class MageFx
    {
        /// <summary>
        /// Item prefab names of the three staves; Projectile looks them up in ObjectDB, and they
        /// also serve as keys of both caches below.
        /// </summary>
        public const string FireStaff = "StaffFireball";
        public const string IceStaff = "StaffIceShards";
        public const string LightningStaff = "StaffLightning";

        // How far a spell flies when no range is given.
        public const float SpellRange = 40f;

        /// <summary>
        /// Missile prefab per staff name, stored even when null; a null entry is looked up again on
        /// the next call, so a missing missile is retried rather than remembered.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _proj
            = new Dictionary<string, GameObject>();
        /// <summary>
        /// Item data per staff, filled only by Projectile and only when the item prefab carries an
        /// ItemDrop; Fire needs an entry here before it can launch anything.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData> _items
            = new Dictionary<string, ItemDrop.ItemData>();

        public static void LightningCrash(Vector3 at)
        {
            Fx.PlayFirst(at, "fx_eikthyr_forwardshockwave", "fx_Lightning", "fx_GP_Activation");
        }

        /// <summary>
        /// Eikthyr's shockwave as sound only: spawned locally without a network
        /// view, with its renderers and lights switched off.
        /// </summary>
        public static void ThunderSound(Vector3 at)
        {
            // Without a scene there is no prefab table, so the sound is skipped silently.
            if (ZNetScene.instance == null) { return; }
            GameObject prefab = ZNetScene.instance.GetPrefab("fx_eikthyr_forwardshockwave");
            if (prefab == null) { return; }

            GameObject copy;
            // The flag is global, so its previous value is saved and put back in finally; an
            // exception from Instantiate would otherwise leave it raised for later spawns.
            bool was = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                copy = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            }
            finally { ZNetView.m_forceDisableInit = was; }

            // Only its audio must survive.
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; }
            // Both searches include inactive children, so parts that are enabled later stay hidden
            // too.
            foreach (Light l in copy.GetComponentsInChildren<Light>(true)) { l.enabled = false; }

            Fx.Cleanup(copy);
            Fx.Kill(copy, 5f);
        }

        // Wood of any kind: a standing tree, a log, or a destructible of tree type.
        public static bool IsWoody(IDestructible d)
        {
            // A null d fails both type tests and the cast, so it is not woody.
            if (d is TreeBase || d is TreeLog) { return true; }
            Destructible db = d as Destructible;
            return db != null && db.m_destructibleType == DestructibleType.Tree;
        }

        /// <summary>
        /// A ground-slam burst; a local one plays only on this client.
        /// </summary>
        public static void FireCrash(Vector3 at, bool local = false)
        {
            // The default path goes through Fx.PlayFirst; the local path spawns the same two names
            // without network views.
            if (!local)
            {
                Fx.PlayFirst(at, "fx_troll_groundslam", "fx_GP_Activation");
                return;
            }
            PlayLocal(at, "fx_troll_groundslam", "fx_GP_Activation");
        }

        /// <summary>
        /// Spawns only the first of names whose prefab exists, as a client-only copy: names without
        /// a prefab are skipped and the loop returns after the first spawn, so for the ground slam
        /// pair the second name is used only when the first is missing.
        /// </summary>
        public static void PlayLocal(Vector3 at, params string[] names)
        {
            if (ZNetScene.instance == null) { return; }
            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab == null) { continue; }
                GameObject copy;
                bool was = ZNetView.m_forceDisableInit;
                try
                {
                    ZNetView.m_forceDisableInit = true;
                    copy = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
                }
                finally { ZNetView.m_forceDisableInit = was; }
                Fx.Cleanup(copy);
                Fx.Kill(copy, 5f);
                return;
            }
        }

        /// <summary>The staff's own missile, cached along with its item data.</summary>
        public static GameObject Projectile(string staff)
        {
            GameObject g;
            // A cached live prefab is returned at once; a missing or null entry falls through to a
            // fresh lookup.
            if (_proj.TryGetValue(staff, out g) && g != null) { return g; }
            // Each step of the chain tolerates null, so no ObjectDB, no item prefab, no ItemDrop
            // or no attack projectile all leave p null.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(staff) : null;
            ItemDrop id = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            GameObject p = id != null ? id.m_itemData.m_shared.m_attack.m_attackProjectile : null;
            // The missile is stored even when null, while item data is stored whenever the
            // ItemDrop was found, so a staff can have item data but no missile.
            _proj[staff] = p;
            if (id != null) { _items[staff] = id.m_itemData; }
            // The debug line repeats on every call while the missile stays missing, because a null
            // cache entry never counts as a hit.
            if (p == null && Plugin.DebugLog.Value)
            {
                Plugin.Log.LogInfo("Mage: no projectile for " + staff);
            }
            return p;
        }

        /// <summary>
        /// Lightning's missile; while it has none, the fire missile stands in
        /// and is to be tinted in the storm's colours.
        /// </summary>
        public static GameObject LightningProjectile(out bool tinted)
        {
            // Fire's missile is fetched only when lightning has none; tinted tells the caller
            // which case it got.
            GameObject lightning = Projectile(LightningStaff);
            tinted = lightning == null;
            return lightning ?? Projectile(FireStaff);
        }

        /// <summary>
        /// A visual-only copy of the staff's missile, optionally tinted.
        /// </summary>
        public static GameObject Visual(string staff, Vector3 pos, Quaternion rot, Color? tint = null)
        {
            // Same selection as in Fire, Impact and ImpactSound: lightning falls back to the fire
            // missile.
            GameObject burst = staff == LightningStaff ? LightningProjectile(out _) : Projectile(staff);
            GameObject v = VisualFx.SpawnVisual(burst, pos, rot);
            if (v == null) { return null; }
            // A given tint wins; without one, lightning on the fire fallback still gets the fixed
            // colour (0.5, 0.75, 1) so it is not shown as fire.
            if (tint != null || (staff == LightningStaff && Projectile(LightningStaff) == null))
            {
                VisualFx.Recolor(v, tint ?? new Color(0.5f, 0.75f, 1f), Color.white);
            }
            return v;
        }

        /// <summary>
        /// Plays a staff's impact at pos from its missile's hit effects, scaled by scale; with no
        /// missile, no Projectile, no hit effects, or when creating them throws, it falls back to a
        /// single generic hit effect.
        /// </summary>
        public static void Impact(string staff, Vector3 pos, float scale = 1f, bool local = false)
        {
            GameObject burst = staff == LightningStaff ? LightningProjectile(out _) : Projectile(staff);
            Projectile p = burst != null ? burst.GetComponent<Projectile>() : null;
            bool was = ZNetView.m_forceDisableInit;
            try
            {
                if (p != null && p.m_hitEffects != null)
                {
                    // A local impact spawns its effects without network views.
                    if (local) { ZNetView.m_forceDisableInit = true; }
                    GameObject[] fired = p.m_hitEffects.Create(pos, Quaternion.identity);
                    // The flag is dropped right after Create, before the spawned objects are
                    // touched; finally restores it again on every exit.
                    ZNetView.m_forceDisableInit = was;
                    if (fired != null)
                    {
                        foreach (GameObject g in fired)
                        {
                            if (g == null) { continue; }
                            // Mathf.Approximately skips the multiply for the default of 1; a scale
                            // of 2 doubles each spawned object's current local scale.
                            if (!Mathf.Approximately(scale, 1f)) { g.transform.localScale *= scale; }
                            Fx.Cleanup(g);
                            // Only local copies are passed to Fx.Kill here.
                            if (local) { Fx.Kill(g, 5f); }
                        }
                    }
                    // Returning here skips the fallback below; only the no-effects and exception
                    // paths reach it.
                    return;
                }
            }
            catch (Exception e)
            {
                if (Plugin.DebugLog.Value) { Plugin.Log.LogInfo("Mage impact: " + e.Message); }
            }
            finally { ZNetView.m_forceDisableInit = was; }
            // Ice falls back to frost, fire and lightning to sparks.
            Fx.PlayFirst(pos, staff == IceStaff ? "vfx_frosthit" : "vfx_HitSparks");
        }

        /// <summary>Fire's own blast radius, used to size the other bursts.</summary>
        public static float FireAoe()
        {
            Projectile fire = Projectile(FireStaff)?.GetComponent<Projectile>();
            // A missing fire missile or an aoe of 0.1 or less yields 2.5; a missile aoe of 3 is
            // returned as is.
            return fire != null && fire.m_aoe > 0.1f ? fire.m_aoe : 2.5f;
        }

        /// <summary>
        /// The impact's hit effects with renderers and lights hidden, leaving
        /// only its sound.
        /// </summary>
        public static void ImpactSound(string staff, Vector3 pos)
        {
            // Unlike Impact, the hit effects here are created with the network flag untouched and
            // nothing is scaled.
            GameObject burst = staff == LightningStaff ? LightningProjectile(out _) : Projectile(staff);
            Projectile p = burst != null ? burst.GetComponent<Projectile>() : null;
            if (p == null || p.m_hitEffects == null) { return; }
            try
            {
                GameObject[] fired = p.m_hitEffects.Create(pos, Quaternion.identity);
                if (fired == null) { return; }
                foreach (GameObject g in fired)
                {
                    if (g == null) { continue; }
                    foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; }
                    foreach (Light l in g.GetComponentsInChildren<Light>(true)) { l.enabled = false; }
                    Fx.Cleanup(g);
                }
            }
            catch (Exception e)
            {
                if (Plugin.DebugLog.Value) { Plugin.Log.LogInfo("Impact sound: " + e.Message); }
            }
        }

        // Element bursts are broadcast so that every peer plays them.
        private const string BlastRpc = "ZallaRex_ElementBlast";
        /// <summary>
        /// The ZRoutedRpc instance the blast handler was last registered on, compared by reference
        /// so that each instance is registered once.
        /// </summary>
        private static ZRoutedRpc _blastOn;

        public static void ElementBlast(Vector3 pos, Color color)
        {
            // Short form: a white second colour and no crackle.
            ElementBlast(pos, color, Color.white, false);
        }

        public static void ElementBlast(Vector3 pos, Color color, Color color2, bool crackle)
        {
            // Registering first means the handler exists on this instance before any blast is
            // sent.
            RegisterBlast();
            // With no RPC system the blast plays only here.
            if (ZRoutedRpc.instance == null) { BlastLocal(pos, color, color2, crackle); return; }
            ZPackage pkg = new ZPackage();
            // Field order here is the read order in RegisterBlast: position, two colours as four
            // floats each, crackle, then the quiet flag; changing one side without the other
            // misreads every field after it.
            pkg.Write(pos);
            pkg.Write(color.r); pkg.Write(color.g); pkg.Write(color.b); pkg.Write(color.a);
            pkg.Write(color2.r); pkg.Write(color2.g); pkg.Write(color2.b); pkg.Write(color2.a);
            pkg.Write(crackle);
            // The sender's Fx.Quiet state travels as a bool; receivers that read true run the
            // blast inside Fx.Hush.
            pkg.Write(Fx.Quiet > 0);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BlastRpc, pkg);
        }

        internal static void RegisterBlast()
        {
            ZRoutedRpc z = ZRoutedRpc.instance;
            // No instance yet, or already registered on this very instance: nothing to do.
            if (z == null || z == _blastOn) { return; }
            _blastOn = z;
            z.Register<ZPackage>(BlastRpc, (long sender, ZPackage pkg) =>
            {
                try
                {
                    Vector3 at = pkg.ReadVector3();
                    Color c = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                    Color c2 = new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
                    bool crackle = pkg.ReadBool();
                    // A short or malformed package throws inside the reads and is caught below, so
                    // that message plays nothing.
                    if (pkg.ReadBool()) { using (Fx.Hush()) { BlastLocal(at, c, c2, crackle); } }
                    else { BlastLocal(at, c, c2, crackle); }
                }
                catch (Exception e)
                {
                    if (Plugin.DebugLog.Value) { Plugin.Log.LogInfo("Element blast (received): " + e.Message); }
                }
            });
        }

        private static void BlastLocal(Vector3 pos, Color color, Color color2, bool crackle)
        {
            // The crackle cloud is spawned before the fire check, so a lightning blast still
            // crackles when the fire missile is missing.
            if (crackle) { StaticCloud.Create(pos, 1.6f, 1.3f); }
            // Every element's blast reuses fire's hit effects, recoloured, so its look follows the
            // fire staff's impact.
            Projectile fire = Projectile(FireStaff)?.GetComponent<Projectile>();
            if (fire == null || fire.m_hitEffects == null) { return; }
            bool was = ZNetView.m_forceDisableInit;
            try
            {
                // Blast copies are always client-only: each peer spawns its own when the RPC
                // arrives.
                ZNetView.m_forceDisableInit = true;
                GameObject[] spawned = fire.m_hitEffects.Create(pos, Quaternion.identity);
                ZNetView.m_forceDisableInit = was;
                if (spawned == null) { return; }
                foreach (GameObject g in spawned)
                {
                    if (g == null) { continue; }
                    // Each copy is recoloured with color and color2 before its lifetime is set.
                    VisualFx.Recolor(g, color, color2);
                    Fx.Cleanup(g);
                    Fx.Kill(g, 5f);
                }
            }
            catch (Exception e)
            {
                if (Plugin.DebugLog.Value) { Plugin.Log.LogInfo("Element blast: " + e.Message); }
            }
            finally { ZNetView.m_forceDisableInit = was; }
        }

        /// <summary>
        /// Launches one elemental spell projectile from the staff's missile.
        /// Returns false when the missile or the staff's item data is missing.
        /// </summary>
        public static bool Fire(Player p, string staff, Vector3 from, Vector3 dir,
            float speed, HitData hit, Color? tint = null, Color? burst = null,
            float range = 0f, float share = 0f, bool single = false,
            string castSound = null, string impactSound = null,
            float castVolume = 1f, float impactVolume = 1f, Action<GameObject> made = null)
        {
            // Lightning falls back to the fire missile, and the item data key follows the same
            // fallback, so the fire staff's item data is used with the fire missile.
            GameObject burstProj = staff == LightningStaff ? LightningProjectile(out _) : Projectile(staff);
            ItemDrop.ItemData forge;
            if (burstProj == null || !_items.TryGetValue(
                    staff == LightningStaff && Projectile(LightningStaff) == null ? FireStaff : staff, out forge))
            { return false; }

            try
            {
                // The clone is made with normal network init, unlike the effect copies above, so
                // it can carry a ZNetView and a ZDO.
                GameObject go = UnityEngine.Object.Instantiate(burstProj, from, Quaternion.LookRotation(dir));
                if (tint != null) { VisualFx.Recolor(go, tint.Value, Color.white); }
                IProjectile ip = go.GetComponent<IProjectile>();
                // A prefab without an IProjectile is destroyed at once and reported as a failed
                // launch.
                if (ip == null) { UnityEngine.Object.Destroy(go); return false; }

                // share is handed to SpellPower.AddTo before the skill and attacker are set on the
                // same HitData that Setup receives below.
                SpellPower.AddTo(hit, share);
                // The school talents answer to the spell, whatever its element.
                hit.m_skill = ZallarexSkills.On ? MagicSchools.ByElement(hit.m_damage) : Skills.SkillType.ElementalMagic;
                hit.SetAttacker(p);
                // This marker is what SpellProjectileHitPatch looks for to raise
                // SpellProjectile.Hitting.
                go.AddComponent<SpellProjectile>();
                // Custom sounds replace the missile's own: it is silenced, the
                // cast sound plays here and the impact sound is left to QuietSpell.
                if (castSound != null || impactSound != null)
                {
                    QuietSpell quiet = go.AddComponent<QuietSpell>();
                    quiet.ImpactSound = impactSound;
                    quiet.ImpactVolume = impactVolume;
                    Fx.Silence(go);
                    if (castSound != null) { SpellSounds.Play(castSound, from, castVolume, 1f, 50f); }
                }
                // Velocity is dir times speed, so a dir whose length is not one scales the speed;
                // the missile's rotation came from the same dir.
                ip.Setup(p, dir * speed, -1f, hit, forge, null);

                if (staff == LightningStaff)
                {
                    // The missile itself is hidden; an orb rides on it, and the
                    // other peers are told to dress it the same way.
                    foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; }
                    // The orb is parented keeping its world position, so it follows the missile
                    // from where it spawned.
                    LightningOrb.Create(go.transform.position).transform.SetParent(go.transform, true);
                    // Only a missile with a ZDO can be named to other peers; without one the orb
                    // is shown only here.
                    ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
                    if (zdo != null)
                    {
                        ZPackage pkg = new ZPackage();
                        // The package carries a leading number and then the missile's ZDO id for
                        // PalVisuals.SendPackage.
                        pkg.Write(33);
                        pkg.Write(zdo.m_uid);
                        PalVisuals.SendPackage(pkg);
                    }
                }

                Projectile proj = ip as Projectile;
                if (proj != null)
                {
                    // Gravity and lifetime are set after Setup and only when the IProjectile is a
                    // Projectile.
                    proj.m_gravity = 0f;
                    if (range <= 0f) { range = SpellRange; }
                    // Lifetime is flight time plus two seconds of slack, with no slack for single.
                    // Example: range 40 at speed 20 lasts 2 + 2 = 4 seconds; a speed below 1
                    // counts as 1, so range 40 at speed 0.5 lasts 42.
                    proj.m_ttl = range / Mathf.Max(1f, speed) + (single ? 0f : 2f);
                    if (single)
                    {
                        // One strike on whatever is hit, nothing around it and
                        // nothing spawned on the struck.
                        proj.m_aoe = 0f;
                        proj.m_spawnOnHit = null;
                    }
                    if (burst != null)
                    {
                        // A burst needs an area: a missile with almost none borrows fire's radius,
                        // except a single strike, which keeps its zero.
                        if (proj.m_aoe < 0.1f && !single) { proj.m_aoe = FireAoe(); }
                        ElementBurstOnHit b = go.AddComponent<ElementBurstOnHit>();
                        b.Color = burst.Value;
                        // Storm and ice bursts get their lighter second shade;
                        // other tints keep a white second colour.
                        b.Color2 = burst.Value == StormDark ? StormDark2
                            : burst.Value == IceAqua ? IceAqua2 : Color.white;
                        // Only lightning bursts crackle; the flag reaches StaticCloud through
                        // ElementBlast.
                        b.Crackle = staff == LightningStaff;
                    }
                    // A spell that reaches its full range bursts there.
                    if (!single) { go.AddComponent<SpellRangeBurst>().Init(staff, from, hit, proj.m_aoe, range); }
                }
                // made sees the missile after every component above is in place.
                if (made != null) { made(go); }
                return true;
            }
            catch (Exception e)
            {
                // Any failure after the missile is instantiated is logged as a warning and
                // reported as a failed launch.
                Plugin.Log.LogWarning("Mage projectile: " + e.Message);
                return false;
            }
        }

        // Two shades each for the storm and the ice bursts.
        public static readonly Color StormDark = new Color(0.13f, 0.13f, 0.19f);
        public static readonly Color StormDark2 = new Color(0.24f, 0.24f, 0.33f);
        public static readonly Color IceAqua = new Color(0.10f, 0.85f, 0.90f);
        public static readonly Color IceAqua2 = new Color(0.45f, 1.00f, 0.95f);

        // A new game brings a new routed RPC instance; register the blast again.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class BlastRegisterPatch
        {
            /// <summary>
            /// Runs after Game.Start; clearing _blastOn makes RegisterBlast register on whatever
            /// instance exists now.
            /// </summary>
            private static void Postfix() { MageFx._blastOn = null; MageFx.RegisterBlast(); }
        }
    }

    // A spell missile's hit from the local player pierces the struck enemy.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class SpellProjectilePiercePatch
    {
        /// <summary>
        /// __0 is the incoming HitData; the prefix runs before Character.Damage applies it.
        /// </summary>
        private static void Prefix(Character __instance, HitData __0)
        {
            // Any exception is swallowed so the damage itself still goes ahead.
            try
            {
                // Pierce is skipped outside a spell missile's OnHit, while MageSkill.Pierced is
                // set, for players as targets, and for hits not made by the local player.
                if (!SpellProjectile.Hitting || MageSkill.Pierced || __0 == null
                    || __instance == null || __instance.IsPlayer()) { return; }
                if (!ReferenceEquals(__0.GetAttacker(), Player.m_localPlayer)
                    || Player.m_localPlayer == null) { return; }
                MageSkill.Pierce(__instance, __0);
            }
            catch { }
        }
    }

    /// <summary>
    /// Marker component added by MageFx.Fire; its presence on a Projectile is the test
    /// SpellProjectileHitPatch uses.
    /// </summary>
    internal sealed class SpellProjectile : MonoBehaviour
    {
        // True only while a spell missile is striking.
        [ThreadStatic]
        internal static bool Hitting;
    }

    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class SpellProjectileHitPatch
    {
        private static void Prefix(Projectile __instance)
        {
            // Set on every OnHit, true or false, so a plain missile's hit never inherits a spell's
            // flag.
            SpellProjectile.Hitting = __instance != null
                && __instance.GetComponent<SpellProjectile>() != null;
        }
        /// <summary>
        /// A Harmony finalizer runs even when OnHit throws, so the flag is lowered after every
        /// call.
        /// </summary>
        private static void Finalizer() { SpellProjectile.Hitting = false; }
    }

    /// <summary>
    /// Returning false skips WearNTear.Damage entirely while Hitting is true; any other damage goes
    /// through.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class SpellProjectileBuildingPatch
    {
        // Spell missiles leave buildings unharmed.
        private static bool Prefix() { return !SpellProjectile.Hitting; }
    }

    /// <summary>
    /// Added by Fire when a burst colour is given; its fields are copied into the ElementBlast sent
    /// when the missile is destroyed.
    /// </summary>
    internal sealed class ElementBurstOnHit : MonoBehaviour
    {
        internal Color Color = Color.white;
        internal Color Color2 = Color.white;
        internal bool Crackle;
        /// <summary>
        /// Static and never reset, so once the application starts quitting no instance sends a
        /// blast.
        /// </summary>
        private static bool _quitting;

        private void OnApplicationQuit() { _quitting = true; }

        // The burst plays where the missile dies; a quiet spell's burst is hushed.
        private void OnDestroy()
        {
            // Destruction during shutdown or with no scene sends no blast.
            if (_quitting || ZNetScene.instance == null) { return; }
            if (GetComponent<QuietSpell>() != null)
            {
                // A missile carrying QuietSpell, which Fire adds for custom sounds, sends its
                // blast inside Fx.Hush.
                using (Fx.Hush()) { MageFx.ElementBlast(transform.position, Color, Color2, Crackle); }
            }
            else { MageFx.ElementBlast(transform.position, Color, Color2, Crackle); }
        }
    }

    /// <summary>
    /// Lightning's burst: crackling arcs within a volume that fade along
    /// with its light over the cloud's life.
    /// </summary>
    internal sealed class StaticCloud : MonoBehaviour
    {
        /// <summary>
        /// Head colour of every arc; each arc fades towards a translucent blue at its tail.
        /// </summary>
        private static readonly Color Bright = new Color(0.85f, 0.93f, 1f);
        /// <summary>
        /// Arcs per cloud; each reshape shows each one with a 0.7 chance.
        /// </summary>
        private const int Arcs = 7;

        /// <summary>
        /// Builds a cloud that removes itself after life seconds; BlastLocal uses radius 1.6 and
        /// life 1.3.
        /// </summary>
        internal static void Create(Vector3 at, float radius, float life)
        {
            GameObject go = new GameObject("ZallaRex_StaticCloud");
            go.transform.position = at;
            StaticCloud sc = go.AddComponent<StaticCloud>();
            sc._radius = radius;
            sc._life = life;
            sc.Build();
        }

        private readonly List<LineRenderer> _arcs = new List<LineRenderer>();
        private Light _light;
        private float _radius;
        private float _life;
        private float _age;
        /// <summary>
        /// Countdown to the next reshape; as it starts at zero, the first Update reshapes again at
        /// once.
        /// </summary>
        private float _reshape;

        private void Build()
        {
            for (int i = 0; i < Arcs; i++)
            {
                GameObject a = new GameObject("arc");
                a.transform.SetParent(transform, false);
                LineRenderer lr = a.AddComponent<LineRenderer>();
                lr.sharedMaterial = SpeedLines.GetMaterial();
                // Positions are local, so the arcs move with the cloud object.
                lr.useWorldSpace = false;
                lr.widthMultiplier = 0.05f;
                lr.startColor = Bright;
                lr.endColor = new Color(0.5f, 0.7f, 1f, 0.6f);
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.alignment = LineAlignment.View;
                _arcs.Add(lr);
            }
            // The light may be missing; Update checks for null before touching it.
            _light = PalVisuals.AddLight(gameObject, _radius * 4f, 2.5f);
            if (_light != null) { _light.color = new Color(0.55f, 0.7f, 1f); }
            Reshape();
        }

        private void Reshape()
        {
            foreach (LineRenderer lr in _arcs)
            {
                // With a 0.7 chance per arc on each reshape, the visible count can be anything
                // from zero to seven.
                lr.enabled = UnityEngine.Random.value < 0.7f;
                Vector3 start = UnityEngine.Random.insideUnitSphere * _radius;
                Vector3 end = UnityEngine.Random.insideUnitSphere * _radius;
                lr.positionCount = 6;
                for (int i = 0; i < 6; i++)
                {
                    // Jagged between the two anchors; the ends stay on them so
                    // reshaping never stretches the cloud itself.
                    Vector3 p = Vector3.Lerp(start, end, i / 5f);
                    // Only the four inner points are pushed, by up to a quarter of the radius;
                    // with radius 1.6 that is up to 0.4.
                    if (i > 0 && i < 5) { p += UnityEngine.Random.insideUnitSphere * _radius * 0.25f; }
                    lr.SetPosition(i, p);
                }
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;
            // shown runs from 1 down to 0 over the life. Example: life 1.3 and age 0.65 give 0.5,
            // so arcs are 0.025 wide and the light flickers between 1.25 and 0.3.
            float shown = Mathf.Clamp01(1f - _age / _life);
            _reshape -= Time.deltaTime;
            // Arcs are redrawn after a fresh random interval of 0.04 to 0.09 seconds each time.
            if (_reshape <= 0f) { _reshape = UnityEngine.Random.Range(0.04f, 0.09f); Reshape(); }
            foreach (LineRenderer lr in _arcs) { lr.widthMultiplier = 0.05f * shown; }
            if (_light != null) { _light.intensity = (UnityEngine.Random.value < 0.5f ? 2.5f : 0.6f) * shown; }
            // The object removes itself once age reaches life.
            if (_age >= _life) { Destroy(gameObject); }
        }
    }

    /// <summary>
    /// Ends a spell at its range: the impact plays there, every enemy within
    /// the blast takes the same strike at its own point, and the missile goes.
    /// A range of zero keeps the default range.
    /// </summary>
    internal sealed class SpellRangeBurst : MonoBehaviour
    {
        private string _staff;
        private Vector3 _start;
        private HitData _hit;
        /// <summary>
        /// Default range, replaced by Init only when a positive range is given.
        /// </summary>
        private float _range = MageFx.SpellRange;
        private float _aoe;

        internal void Init(string staff, Vector3 start, HitData hit, float aoe, float range = 0f)
        {
            _staff = staff;
            _start = start;
            _hit = hit;
            // An aoe of 0.1 or less becomes 2, so the range burst always covers some area.
            _aoe = aoe > 0.1f ? aoe : 2f;
            if (range > 0f) { _range = range; }
        }

        private void Update()
        {
            // Squared distances avoid a square root: with range 40 the burst waits until the
            // squared distance reaches 1600, that is 40 units from the start.
            if ((transform.position - _start).sqrMagnitude < _range * _range) { return; }
            Vector3 pos = transform.position;
            if (GetComponent<QuietSpell>() != null) { using (Fx.Hush()) { MageFx.Impact(_staff, pos); } }
            else { MageFx.Impact(_staff, pos); }
            if (_hit != null)
            {
                foreach (Character c in Character.GetAllCharacters())
                {
                    // Reach is aoe plus the character's radius, measured to its centre point;
                    // MageSkill.IsEnemy decides who counts.
                    if (!MageSkill.IsEnemy(c) || Vector3.Distance(c.GetCenterPoint(), pos) > _aoe + c.GetRadius())
                    { continue; }
                    // Each target gets its own clone of the launch HitData, so its point and
                    // direction do not leak to the others.
                    HitData h = _hit.Clone();
                    h.m_point = c.GetCenterPoint();
                    // Direction points away from the burst, or straight up when the centre lies
                    // within 0.1 units of it.
                    h.m_dir = (c.GetCenterPoint() - pos).sqrMagnitude > 0.01f
                        ? (c.GetCenterPoint() - pos).normalized : Vector3.up;
                    // DamagePool.MageSpell is raised around each Damage call and lowered in
                    // finally even if Damage throws; the exception is swallowed so the remaining
                    // characters are still hit.
                    DamagePool.MageSpell = true;
                    try { c.Damage(h); }
                    catch { }
                    finally { DamagePool.MageSpell = false; }
                }
            }
            // Disabled first so no later Update can burst a second time before destruction
            // completes.
            enabled = false;
            ZNetView zv = GetComponent<ZNetView>();
            // A missile with a valid ZNetView is removed through ZNetScene; anything else is
            // destroyed as a plain object.
            if (zv != null && zv.IsValid() && ZNetScene.instance != null)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            else { UnityEngine.Object.Destroy(gameObject); }
        }
    }
    /// <summary>
    /// Twin Flame: a talent proc that makes the next Firebolt fire a second
    /// one right after it, shown as a Ready buff and a glowing ability.
    /// </summary>
    internal static class TwinFlame
    {
        internal const string TalentId = "MF_TwinFlame";
        /// <summary>
        /// Talent stat read as a percent chance of the proc.
        /// </summary>
        internal const string StatKey = "twinflame";
        internal const float Gap = 0.15f;
        /// <summary>
        /// The result of the last roll in Count; Ready also requires the stat still to be above
        /// zero.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Buff hash from SkillEffects.BuffArt; zero until Register runs, and Show does nothing
        /// while it is zero.
        /// </summary>
        internal static int Hash;

        internal static void Register()
        {
            Hash = SkillEffects.BuffArt("twin_flame", "Twin Flame", "talent_MF_TwinFlame.png");
            // The Firebolt ability glows in orange whenever Ready is true.
            ProcGlow.Register("Mage_Firebolt",
                () => Ready, new UnityEngine.Color(1.0f, 0.55f, 0.12f));
        }

        internal static bool Ready => _ready && Talents.Stat(StatKey) > 0f;

        /// <summary>
        /// Uses up and rerolls the proc: returns whether it was ready for this cast, then rolls for
        /// the next. Example: with stat 25, Random.value below 0.25 makes the next cast ready, a 25
        /// percent chance; with stat 0 it is never ready and the buff is removed.
        /// </summary>
        internal static bool Count()
        {
            float c = Talents.Stat(StatKey);
            // Captured before the reroll, so the returned value concerns this cast, not the next.
            bool was = _ready && c > 0f;
            _ready = c > 0f && UnityEngine.Random.value * 100f < c;
            Show(_ready);
            return was;
        }

        private static void Show(bool ready)
        {
            if (Hash == 0) { return; }
            if (!ready) { SkillEffects.Remove(Player.m_localPlayer, Hash); return; }
            // The label is set only when Apply returned a buff.
            SE_ZallaRex_SkillBuff se = SkillEffects.Apply(Hash, 0f, 1, 1,
                "Ready: your next Firebolt fires a second Firebolt right after it.", 0f);
            if (se != null) { se.Label = "Ready"; }
        }
    }
}
