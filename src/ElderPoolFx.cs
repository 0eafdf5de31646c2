/*
 * Turns monster projectile landings into timed ground effects that every client shows. Three build
 * methods scan boss prefabs and fill name sets with the projectile prefab names that count, and
 * the landing hooks check those sets. Each hook filters by config switch, shooter and network
 * ownership. It then derives a radius, a duration and damage per second, and calls Announce, which
 * packs them with the shooter's ZDOID and an effect kind number into one routed RPC. The RPC
 * handler reads the package back in the same order, shows the matching visual and attaches a
 * PoisonPool that gets the same values.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex
{
    /// <summary>
    /// Ground effects left where monster shots land: the Elder's vine shots leave
    /// poison pools, listed monsters' bolts leave frost patches or tar puddles,
    /// Yagluth's meteors leave scorched earth and Moder's bolts burst into ice storms.
    ///
    /// The pool is an effect, not an entity: the shot's owner broadcasts one RPC,
    /// each client spawns the same graphic and a pool component that does the rest.
    /// </summary>
    internal static class ElderPoolFx
    {
        /// <summary>
        /// The ZRoutedRpc the handlers were last registered on; comparing it with the current
        /// instance means registration happens once per instance and again when a new instance
        /// appears.
        /// </summary>
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// RPC name shared by sender and handler; it is also the name of the spawned holder object
        /// for kind 0.
        /// </summary>
        private const string Rpc = "ZallaRex_PoisonPool";
        private const string Boss = "gd_king";
        /// <summary>
        /// Reflection handles on the projectile's damage and owner fields. Either may be null if
        /// the field cannot be found, so every use goes through ?.Invoke or a null check, and
        /// damage then reads as 0 and the owner as none.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, HitData.DamageTypes> ProjDamage = DamageRef();
        private static readonly AccessTools.FieldRef<Projectile, Character> ProjOwner = OwnerRef();
        /// <summary>
        /// Pool tints picked by kind in the handler: 4 fire, 7 pink, 8 steam, 3 tar, 1 ice, and
        /// green for 0 or any other kind without its own visual.
        /// </summary>
        internal static readonly Color Fire = new Color(1f, 0.42f, 0.1f);
        internal static readonly Color Pink = new Color(1f, 0.3f, 0.75f);
        internal static readonly Color Steam = new Color(1f, 0.75f, 0.45f);
        internal static readonly Color Green = new Color(0.45f, 0.85f, 0.2f);
        internal static readonly Color Ice = new Color(0.6f, 0.85f, 1f);
        internal static readonly Color Tar = new Color(0.42f, 0.28f, 0.12f);
        private static AccessTools.FieldRef<Projectile, HitData.DamageTypes> DamageRef()
        {
            // Any exception from the lookup leaves the handle null instead of failing the static
            // initializer.
            try { return AccessTools.FieldRefAccess<Projectile, HitData.DamageTypes>("m_damage"); }
            catch { return null; }
        }
        private static AccessTools.FieldRef<Projectile, Character> OwnerRef()
        {
            try { return AccessTools.FieldRefAccess<Projectile, Character>("m_owner"); }
            catch { return null; }
        }

        // projectile prefab names Elder's attack can fire (learned from the prefab)
        private static readonly HashSet<string> _shots = new HashSet<string>();

        /// <summary>
        /// Learns the Elder's shot names by putting each default item's attack projectile prefab
        /// name into _shots, where duplicates collapse. If the Elder prefab or its item list is
        /// missing, nothing is added and Landed never lays pools.
        /// </summary>
        internal static void Build(Func<string, UnityEngine.GameObject> find, Transform container)
        {
            var humanoid = find(Boss)?.GetComponent<Humanoid>();
            if (humanoid?.m_defaultItems == null) return;
            foreach (var item in humanoid.m_defaultItems)
            {
                // Items without an ItemDrop, attack or projectile yield null and are skipped.
                var proj = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
                if (proj) _shots.Add(proj.name);
            }
            Plugin.Log.LogInfo("Elder poison pools: vine shots are " +
                (_shots.Count > 0 ? string.Join(", ", _shots) : "none found (no pools)"));
        }

        internal static void Register()
        {
            // Returns while no RPC instance exists, so an Announce before the network is up
            // registers nothing and sends nothing.
            if (_registeredOn == ZRoutedRpc.instance || ZRoutedRpc.instance == null) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (_, pkg) =>
            {
                // Any failure while reading or spawning is caught so a bad package cannot break
                // RPC dispatch; the message is logged only with debug logging on.
                try
                {
                    // Reads must follow the write order in Announce: point, radius, seconds, dps,
                    // shooter ZDOID, kind.
                    Vector3 point = pkg.ReadVector3();
                    float radius = pkg.ReadSingle();
                    float seconds = pkg.ReadSingle();
                    float dps = pkg.ReadSingle();
                    ZDOID from = pkg.ReadZDOID();
                    // A package that ends after the ZDOID carries no kind and is treated as kind
                    // 0, the green poison pool.
                    int kind = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
                    // Kinds 2, 5, 6 and 9 have their own visuals. Every other kind draws a tinted
                    // pool, e.g. kind 3 gives a Tar-coloured pool.
                    if (kind == 2) ZallaRex.Mage.BlizzardController.ShowStorm(point, radius, seconds);
                    else if (kind == 5) TornadoShotFx.ShowTornado(point, radius, seconds);
                    else if (kind == 6) AshPopFx.Show(point, radius);
                    else if (kind == 9) SingularityShotFx.Show(point, radius, seconds);
                    else ZallaRex.Paladin.PalVisuals.SpawnPool(point, radius, seconds,
                        kind == 8 ? Steam : kind == 7 ? Pink : kind == 4 ? ElderPoolFx.Fire : kind == 3 ? ElderPoolFx.Tar : kind == 1 ? ElderPoolFx.Ice : ElderPoolFx.Green);
                    // Every kind, storms included, also gets a named holder object at the landing
                    // point carrying a PoisonPool that receives the kind and the same values.
                    var go = new UnityEngine.GameObject(kind == 9 ? "ZallaRex_SingularityShot" : kind == 8 ? "ZallaRex_BoilingWake" : kind == 7 ? "ZallaRex_ShatteredHalo" : kind == 6 ? "ZallaRex_AshPop" : kind == 5 ? "ZallaRex_TornadoShot" : kind == 4 ? "ZallaRex_ScorchedEarth" : kind == 3 ? "ZallaRex_TarPuddle" : kind == 2 ? "ZallaRex_IceStorm" : kind == 1 ? "ZallaRex_IcePatch" : Rpc);
                    go.transform.position = point;
                    go.AddComponent<PoisonPool>().Init(radius, seconds, dps, from, kind);
                }
                catch (Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo("Elder pool: " + e.Message); }
            });
            // The two glow RPCs carry only a projectile ZDOID and pass it to their effect classes.
            // They sit under the same once-per-instance guard.
            ZRoutedRpc.instance.Register<ZDOID>("ZallaRex_TornadoShotGlow", (_, id) => TornadoShotFx.Glow(id));
            ZRoutedRpc.instance.Register<ZDOID>("ZallaRex_SingularityShotGlow", (_, id) => SingularityShotFx.Glow(id));
        }

        /// <summary>
        /// Shorthand for the Elder pool settings held by MonsterAbilities.
        /// </summary>
        private static ConfigEntry<bool> ElderPools => MonsterAbilities.ElderPools;
        private static ConfigEntry<float> ElderPoolPct => MonsterAbilities.ElderPoolPct;
        private static ConfigEntry<float> ElderPoolSize => MonsterAbilities.ElderPoolSize;
        private static ConfigEntry<float> ElderPoolTime => MonsterAbilities.ElderPoolTime;

        // frost patch — a listed monster's bolt frosts the ground where it lands
        private static HashSet<string> _iceWho;
        /// <summary>
        /// Frost patch from a listed non-player shooter. The list is parsed once from a
        /// comma-separated setting, defaulting to Hatchling if the entry is missing, with blanks
        /// dropped. The shooter also needs at least the configured number of stars.
        /// </summary>
        internal static void IceLanded(Projectile proj, Vector3 point)
        {
            if (proj == null || MonsterAbilities.FrostPatch == null || !MonsterAbilities.FrostPatch.Value) return;
            var owner = ProjOwner?.Invoke(proj);
            if (owner == null || owner.IsPlayer()) return;
            if (_iceWho == null)
            {
                _iceWho = new HashSet<string>();
                foreach (var n in (MonsterAbilities.FrostPatchMonsters?.Value ?? "Hatchling").Split(','))
                    if (n.Trim().Length > 0) _iceWho.Add(n.Trim());
            }
            if (!_iceWho.Contains(Utils.GetPrefabName(owner.gameObject))) return;
            var fpNv = proj.GetComponent<ZNetView>();
            // A projectile with a valid network view that this client does not own is skipped, so
            // only one client announces per bolt; a projectile without a view passes.
            if (fpNv != null && fpNv.IsValid() && !fpNv.IsOwner()) return;
            if (MonsterControl.Stars(owner) < MonsterAbilities.FrostPatchLevel.Value) return;
            // The size setting is a diameter halved to a radius, e.g. size 3 gives 1.5, with a
            // floor of 0.15. The patch deals 0 damage and is kind 1, the ice tint.
            Announce(point, Mathf.Max(0.3f, MonsterAbilities.FrostPatchSize.Value) / 2f, Mathf.Max(0.5f, MonsterAbilities.FrostPatchTime.Value), 0f, owner.GetZDOID(), 1);
        }

        // tar puddle — a listed monster's bolt lays a sticky, slowing puddle.
        private static HashSet<string> _tarWho;
        /// <summary>
        /// Same gates as IceLanded, using the tar list (default BlobTar) and the tar level, size
        /// and time settings. It is announced as kind 3 with no damage.
        /// </summary>
        internal static void TarLanded(Projectile proj, Vector3 point)
        {
            if (proj == null || MonsterAbilities.TarPuddle == null || !MonsterAbilities.TarPuddle.Value) return;
            var owner = ProjOwner?.Invoke(proj);
            if (owner == null || owner.IsPlayer()) return;
            if (_tarWho == null)
            {
                _tarWho = new HashSet<string>();
                foreach (var n in (MonsterAbilities.TarPuddleMonsters?.Value ?? "BlobTar").Split(','))
                    if (n.Trim().Length > 0) _tarWho.Add(n.Trim());
            }
            if (!_tarWho.Contains(Utils.GetPrefabName(owner.gameObject))) return;
            var nv = proj.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && !nv.IsOwner()) return;
            if (MonsterControl.Stars(owner) < MonsterAbilities.TarPuddleLevel.Value) return;
            Announce(point, Mathf.Max(0.3f, MonsterAbilities.TarPuddleSize.Value) / 2f, Mathf.Max(0.5f, MonsterAbilities.TarPuddleTime.Value), 0f, owner.GetZDOID(), 3);
        }

        // Yagluth's meteors: learns which of his projectiles are meteors, by the
        // weapon's or the projectile's name.
        internal static void BuildYagluth(Func<string, UnityEngine.GameObject> find, Transform container)
        {
            // Learns meteor names from Yagluth's default items: a projectile counts when the item
            // name or the projectile name contains "meteor" in any letter case.
            var humanoid = find("GoblinKing")?.GetComponent<Humanoid>();
            if (humanoid?.m_defaultItems == null) return;
            foreach (var item in humanoid.m_defaultItems)
            {
                var proj = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
                if (proj == null) continue;
                if (item.name.ToLowerInvariant().Contains("meteor") || proj.name.ToLowerInvariant().Contains("meteor")) _meteors.Add(proj.name);
            }
            Plugin.Log.LogInfo("Yagluth Scorched Earth: meteors are " + (_meteors.Count > 0 ? string.Join(", ", _meteors) : "none found (any of his projectiles named meteor will do)"));
        }

        private static readonly HashSet<string> _meteors = new HashSet<string>();

        /// <summary>A meteor Yagluth calls down: it leaves scorched earth — a
        /// burning pool that keeps burning for a few seconds when it lands.</summary>
        internal static void MeteorLanded(Projectile proj, Vector3 point)
        {
            // Scorched earth: its damage per second is a share of the meteor's impact.
            if (proj == null || MonsterAbilities.ScorchedEarth == null || !MonsterAbilities.ScorchedEarth.Value) return;
            var nm = Utils.GetPrefabName(proj.gameObject);
            // A projectile not learned at build time still counts if its owner is GoblinKing and
            // its prefab name contains "meteor", so an empty learned set does not switch the
            // effect off.
            if (!_meteors.Contains(nm))
            {
                var owner = ProjOwner?.Invoke(proj);
                if (owner == null || Utils.GetPrefabName(owner.gameObject) != "GoblinKing") return;
                if (!nm.ToLowerInvariant().Contains("meteor")) return;
            }
            var nv = proj.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && !nv.IsOwner()) return;
            // Example: 120 total impact damage at ScorchedPct 25 gives 120 × 25 / 100 = 30 per
            // second. A missing damage handle or a zero share gives 0 and nothing is announced.
            float impact = ProjDamage != null ? ProjDamage.Invoke(proj).GetTotalDamage() : 0f;
            float dps = impact * Mathf.Max(0f, MonsterAbilities.ScorchedPct.Value) / 100f;
            if (dps <= 0f) return;
            var owner2 = ProjOwner?.Invoke(proj);
            // Unlike the frost and tar patches, the meteor size is used directly as the radius,
            // with a floor of 0.5; kind 4 is the fire tint.
            Announce(point, Mathf.Max(0.5f, MonsterAbilities.ScorchedSize.Value), Mathf.Max(0.5f, MonsterAbilities.ScorchedTime.Value), dps, owner2 != null ? owner2.GetZDOID() : ZDOID.None, 4);
        }

        // Moder: a bolt from her spit / ice attacks (never her breath) detonates
        // where it lands into an ice storm.
        private static readonly HashSet<string> _moderBolts = new HashSet<string>();
        /// <summary>
        /// Recent storm centres with their start times, kept only on this client and used to
        /// suppress storms that overlap a live one.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, float>> _storms = new List<KeyValuePair<Vector3, float>>();

        /// <summary>
        /// Sorts Moder's projectiles by item name. Breath weapons never count, and spit, shotgun or
        /// ice weapons give the storm bolts. Any other projectile is kept aside and used only if
        /// none of those matched.
        /// </summary>
        internal static void BuildModer(Func<string, UnityEngine.GameObject> find, Transform container)
        {
            var humanoid = find("Dragon")?.GetComponent<Humanoid>();
            if (humanoid?.m_defaultItems == null) return;
            var otherShots = new List<string>();
            foreach (var item in humanoid.m_defaultItems)
            {
                var proj = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile : null;
                if (proj == null) continue;
                var itemName = item.name.ToLowerInvariant();
                if (itemName.Contains("breath")) continue;    // the breath never makes a storm
                if (itemName.Contains("spit") || itemName.Contains("shotgun") || itemName.Contains("ice"))
                    _moderBolts.Add(proj.name);
                else
                    otherShots.Add(proj.name);
            }
            // no spit / shotgun / ice weapon found: every other projectile counts
            if (_moderBolts.Count == 0)
                foreach (var s in otherShots) _moderBolts.Add(s);
            Plugin.Log.LogInfo("Moder Ice Storm: ice bolts are " +
                (_moderBolts.Count > 0 ? string.Join(", ", _moderBolts) : "none found (no storms)"));
        }

        /// <summary>A bolt from Moder detonates into an ice blizzard.</summary>
        internal static void StormLanded(Projectile proj, Vector3 point)
        {
            if (proj == null || MonsterAbilities.IceStorm == null || !MonsterAbilities.IceStorm.Value) return;
            // An empty bolt set means no storms at all.
            if (_moderBolts.Count == 0 || !_moderBolts.Contains(Utils.GetPrefabName(proj.gameObject))) return;
            var stNv = proj.GetComponent<ZNetView>();
            if (stNv != null && stNv.IsValid() && !stNv.IsOwner()) return;
            float radius = Mathf.Max(0.5f, MonsterAbilities.IceStormSize.Value);
            float secs = Mathf.Max(0.5f, MonsterAbilities.IceStormTime.Value);

            // several bolts may land close together — only the first lays a storm
            // while it lasts, the rest are ignored
            float now = Time.time;
            // Example with 6-second storms and radius 5: a bolt at time 10 records a storm. One at
            // time 12 landing 3 m away is within 5 × 0.8 = 4 m and is dropped. By time 17 the
            // first entry is 7 seconds old and is pruned, so a new storm can start there.
            _storms.RemoveAll(k => now - k.Value > secs);
            foreach (var kv in _storms)
                if (Vector3.Distance(kv.Key, point) < radius * 0.8f) return;
            _storms.Add(new KeyValuePair<Vector3, float>(point, now));

            // The storm's damage is a share of the bolt's impact like the others, but a storm is
            // announced even when that share is 0.
            float impact = ProjDamage != null ? ProjDamage.Invoke(proj).GetTotalDamage() : 0f;
            float dps = impact * Mathf.Max(0f, MonsterAbilities.IceStormPct.Value) / 100f;
            var owner = ProjOwner?.Invoke(proj);
            Announce(point, radius, secs, dps, owner != null ? owner.GetZDOID() : ZDOID.None, 2);
        }

        /// <summary>An elder shot landed: only the shot's owner announces the pool.</summary>
        internal static void Landed(Projectile proj, Vector3 point)
        {
            // Pools need the Elder switch on and at least one learned shot name.
            if (proj == null || ElderPools == null || !ElderPools.Value || _shots.Count == 0) return;
            if (!_shots.Contains(Utils.GetPrefabName(proj.gameObject))) return;
            var nv = proj.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && !nv.IsOwner()) return;
            float impact = ProjDamage != null ? ProjDamage.Invoke(proj).GetTotalDamage() : 0f;
            // a share of the shot's impact damage becomes the pool's damage per second
            float dps = impact * Mathf.Max(0f, ElderPoolPct.Value) / 100f;
            // A shot whose share comes to zero lays no pool.
            if (dps <= 0f) return;
            var owner = ProjOwner?.Invoke(proj);
            // The size setting is floored at 0.5 and then halved to a radius. The kind is left at
            // its default 0, the green poison.
            Announce(point, Mathf.Max(0.5f, ElderPoolSize.Value) / 2f, Mathf.Max(0.5f, ElderPoolTime.Value), dps, owner != null ? owner.GetZDOID() : ZDOID.None);
        }

        internal static void Announce(Vector3 point, float radius, float seconds, float dps, ZDOID from, int kind = 0)
        {
            // Registering first ensures the handler exists on this client before any RPC goes out.
            Register();
            var pkg = new ZPackage();
            // The write order is the handler's read order. Kind is written last, which makes it
            // the optional trailing field.
            pkg.Write(point); pkg.Write(radius); pkg.Write(seconds); pkg.Write(dps); pkg.Write(from); pkg.Write(kind);
            // Target 0 addresses every peer; with no RPC instance, nothing is sent.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, Rpc, pkg);
        }
    }
}
