/*
 * Freezes the local player in place and draws an ice cocoon around anyone who is encased. Register
 * creates the status hash and a hit hook, and Patch attaches Harmony locks that zero movement
 * input, cancel sideways drift, block actions and void damage while Encased is true. Begin clears
 * debuffs, starts a local clock, adds the status and stops the body; BreakFree or the status's
 * Stop ends the freeze. The owning client sends an on or off package keyed by ZDOID. Show and Hide
 * build and remove the cocoon objects through the shared Shown dictionary, and the status heals
 * its local holder once per second.
 */
using System.Collections.Generic;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex.Mage
{
    // Cryofreeze encases its target in ice: while the status holds, the local
    // player's controls and velocity are held still every frame, actions are
    // blocked and incoming damage is nullified.
    internal static class Cryofreeze
    {
        /// <summary>
        /// Tint colour for the fallback shield effects, their emission and their lights.
        /// </summary>
        internal static readonly Color Ice = new Color(0.72f, 0.93f, 1f);

        internal const string TalentId = "MR_Cryofreeze";
        /// <summary>
        /// Stays 0 until Register runs, and Encased treats 0 as "no status".
        /// </summary>
        internal static int Hash;

        // A clientside clock first, a status second: the buff syncs in over
        // one round trip, and the player must already be can't-move on the
        // first draggable frame.
        private static float _until;
        /// <summary>
        /// Accessor for Character's private m_body, so the freeze can read and set its velocity
        /// directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
        // Who's currently displaying an ice cocoon -> the objects we made (so
        // un-encasing removes exactly those).
        private static readonly Dictionary<ZDOID, GameObject[]> Shown = new Dictionary<ZDOID, GameObject[]>();

        /// <summary>
        /// Built once, lazily, by BuildIce and shared by every cocoon; if either stays null, Show
        /// uses the shield fallback instead.
        /// </summary>
        private static Mesh _iceMesh;
        private static Material _iceMat;
        /// <summary>
        /// Set before the first load attempt, so a failed load is never retried and later casts go
        /// straight to the fallback.
        /// </summary>
        private static bool _iceTried;
        /// <summary>
        /// Scale applied to the emission texture before it is added to the base colour; an emission
        /// channel of 0.8 adds 0.28.
        /// </summary>
        private const float GlowGain = 0.35f;

        /// <summary>
        /// Zeroes the local clock, so Encased depends only on whether the synced status is present.
        /// </summary>
        internal static void Cleared() => _until = 0f;

        /// <summary>Client-predictive: held still right now (local clock), or the
        /// synced status on the local player.</summary>
        internal static bool Encased
        {
            get
            {
                // A missing or dead local player is never encased, so none of the locks apply to
                // them.
                Player p = Player.m_localPlayer;
                if (p == null || p.IsDead()) return false;
                // The clock covers the time before the status arrives. Once the status is present,
                // either check alone keeps the player frozen.
                if (Time.time < _until) return true;
                // A zero Hash or any exception from the status manager counts as not encased.
                try { return Hash != 0 && p.GetSEMan().HaveStatusEffect(Hash); }
                catch { return false; }
            }
        }

        /// <summary>Hash + hit plumbing only.</summary>
        internal static void Register()
        {
            // Must run before Begin or Patch matter: until it does, Hash is 0 and only the local
            // clock can freeze the player.
            Hash = SkillEffects.Add<SE_ZallaRex_Cryofreeze>("cryofreeze", "Cryofreeze", "dmg_frost");
            // Front of the stack: frozen means frozen, whatever the rest of it does.
            SkillEffects.BeforeHitOnMe.Insert(0, OnHitMe);
        }

        /// <summary>The prefix/postfix locks on Player/Character members.</summary>
        internal static void Patch(Harmony h)
        {
            // Sums the 1s returned by the eight Try calls, so the log shows how many hooks
            // attached.
            int ok = 0;
            ok += Try(h, typeof(Player),    "SetControls", "ControlsPrefix", -1);
            ok += Try(h, typeof(Player),    "UseItem",     "BlockPrefix");
            ok += Try(h, typeof(Player),    "Interact",    "BlockPrefix");
            ok += Try(h, typeof(Player),    "StartAttack", "BlockPrefix");
            ok += Try(h, typeof(Character), "Jump",        "BlockPrefix");
            ok += Try(h, typeof(Player),    "Dodge",       "BlockPrefix");
            // Priority 800 is above Harmony's default of 400, so this prefix runs before
            // default-priority prefixes on ApplyDamage.
            ok += Try(h, typeof(Character), "ApplyDamage", "NoDamagePrefix", 800);
            // Frozen means FROZEN: a swimming/diving/lifted holder's buoyancy
            // would drift them while they can't issue the counter-input to
            // stop it.
            ok += Try(h, typeof(Character), "UpdateWalking", null, -1, "HoldStillPostfix");
            Plugin.Log.LogInfo($"Cryofreeze: {ok} of 8 locks attached");
        }

        /// <summary>
        /// Returns 1 if the patch attached and 0 if the method is missing or patching throws, so
        /// one failed lock never stops the rest. A negative priority keeps Harmony's default.
        /// </summary>
        private static int Try(Harmony h, System.Type type, string method, string prefix, int priority = -1, string postfix = null)
        {
            try
            {
                var m = AccessTools.Method(type, method);
                if (m == null) { Plugin.Log.LogWarning($"Cryofreeze: {type.Name}.{method} not found (game update?)"); return 0; }
                // Patch where the method is DECLARED, not through a derived
                // type's inherited MethodInfo.
                if (m.DeclaringType != null && m.DeclaringType != type)
                    m = AccessTools.Method(m.DeclaringType, method) ?? m;
                HarmonyMethod pre = prefix != null ? new HarmonyMethod(typeof(Cryofreeze), prefix) : null;
                if (pre != null && priority >= 0) pre.priority = priority;
                HarmonyMethod post = postfix != null ? new HarmonyMethod(typeof(Cryofreeze), postfix) : null;
                h.Patch(m, prefix: pre, postfix: post);
                return 1;
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"Cryofreeze ({type.Name}.{method}): {e.Message}"); return 0; }
        }

        /// <summary>
        /// Overwrites the first argument before SetControls runs, so the original method sees no
        /// movement input from the local player.
        /// </summary>
        private static void ControlsPrefix(Player __instance, ref Vector3 __0)
        {
            if (__instance == Player.m_localPlayer && Encased) __0 = Vector3.zero;
        }

        private static void HoldStillPostfix(Character __instance)
        {
            // The cast to object makes this a plain reference comparison, so only the local
            // player's walking update is touched.
            if ((object)__instance != Player.m_localPlayer || !Encased) return;
            Rigidbody rb = Body(__instance);
            if (rb == null) return;
            // Planted: gravity may still settle us, but no drift along the way.
            Vector3 v = rb.linearVelocity;
            // Removes sideways movement and any upward velocity but keeps falling: (3, 2, -1)
            // becomes (0, 0, 0) and (1, -4, 0) becomes (0, -4, 0).
            rb.linearVelocity = new Vector3(0f, Mathf.Min(0f, v.y), 0f);
        }

        /// <summary>
        /// Returning false skips ApplyDamage for the encased local player. Zeroing the hit first
        /// also leaves nothing for other patches that read it.
        /// </summary>
        private static bool NoDamagePrefix(Character __instance, HitData __0)
        {
            if ((object)__instance != Player.m_localPlayer || !Encased) return true;
            if (__0 != null)
            {
                __0.ApplyModifier(0f);
                __0.m_pushForce = 0f;
                __0.m_staggerMultiplier = 0f;
            }
            return false;
        }

        /// <summary>
        /// Shared by all five action patches. It returns false, which skips the original call, only
        /// when the instance is the local player and Encased is true.
        /// </summary>
        private static bool BlockPrefix(object __instance) =>
            __instance != Player.m_localPlayer || !Encased;

        /// <summary>
        /// Runs first among the BeforeHitOnMe handlers, so the hit is already empty of damage,
        /// push, stagger and status by the time later handlers read it.
        /// </summary>
        private static void OnHitMe(HitData hit)
        {
            if (hit == null || !Encased) return;
            hit.ApplyModifier(0f);
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_statusEffectHash = 0;      // no on-hit statuses through the ice
        }

        // ---- lifecycle ----

        internal static void Begin(Player p, float seconds)
        {
            // Debuffs are stripped before the status goes on, so nothing that was already applied
            // carries into the freeze.
            ClearDebuffs(p);
            // The clock is set before the status is added, so Encased is true immediately, even
            // before the status syncs.
            _until = Time.time + seconds;
            p.GetSEMan().AddStatusEffect(Hash, true, 0, seconds);
            // Clears any momentum the player had; the empty catch covers a missing body.
            try { Body(p).linearVelocity = Vector3.zero; } catch { }
        }

        /// <summary>Client-predictive escape (called before the cast goes out).</summary>
        internal static void BreakFree()
        {
            Player p = Player.m_localPlayer;
            // The clock is zeroed first, so the player is freed locally even if removing the
            // status throws.
            _until = 0f;
            try { p?.GetSEMan().RemoveStatusEffect(Hash, false); } catch { }
        }

        /// <summary>Removes the player's debuffs when the freeze begins.</summary>
        private static void ClearDebuffs(Player p)
        {
            // Hashes are collected first and removed afterwards, because removing effects inside
            // the foreach would change the list being enumerated.
            List<int> hashes = new List<int>();
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            {
                if (se == null) continue;
                if (ZallaRex.UI.Plate.IsDebuff(se) || se is SE_ZallaRex_SkillDebuff || se is SE_ZallaRex_SkillDot)
                    hashes.Add(se.NameHash());
            }
            foreach (int h in hashes)
                try { p.GetSEMan().RemoveStatusEffect(h, true);
                } catch { }
        }

        // ---- an actor encased in an ice cocoon ----

        internal static void Announce(Character c, bool on, float ttl)
        {
            try
            {
                var nv = c != null ? c.GetComponent<ZNetView>() : null;
                // Only the owner of the network view sends, so each change is announced by one
                // client only.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                var pkg = new ZPackage();
                // The package holds a code that marks on or off, then the character's ZDOID, and
                // the duration only when turning on.
                pkg.Write(on ? 55 : 56);
                pkg.Write(c.GetZDOID());
                if (on) pkg.Write(ttl);
                PalVisuals.SendPackage(pkg);
            }
            catch (System.Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"Cryofreeze sync: {e.Message}"); }
        }

        internal static void Show(ZDOID id, float ttl)
        {
            try
            {
                // Removes any earlier cocoon for the same id without the shatter effect, so
                // repeated announcements never stack objects.
                Hide(id, shatter: false);
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c == null) return;
                // The ice cocoon - a sphere that grows over the beginning of the freeze
                // (BuildIce's IceGrow).
                GameObject[] made = null;
                GameObject ice = BuildIce(c, ttl);
                if (ice != null) made = new[] { ice };
                else
                {
                    // Fallback (no cocoon): the staff shield's start effects wearing
                    // the ice-blue tint.
                    StatusEffect shield = ObjectDB.instance != null
                        ? ObjectDB.instance.GetStatusEffect("Staff_shield".GetStableHashCode()) : null;
                    if (shield?.m_startEffects != null)
                    {
                        // The init-disable flag is raised only while the effects are created, so
                        // the spawned objects skip network view setup. The finally block restores
                        // the previous value even if creation throws.
                        bool prev = ZNetView.m_forceDisableInit;
                        try
                        {
                            ZNetView.m_forceDisableInit = true;
                            using (Fx.Hush()) { made = shield.m_startEffects.Create(c.GetCenterPoint(), c.transform.rotation, c.transform, 1.1f); }
                        }
                        finally { ZNetView.m_forceDisableInit = prev; }
                        Tint(made);
                        if (made != null)
                            foreach (GameObject obj in made)
                                if (obj != null) Fx.Kill(obj, ttl + 0.5f);
                    }
                }
                // Stored even when null, so Hide still clears the entry and plays the shatter.
                Shown[id] = made;
                using (Fx.Hush()) { MageFx.Impact("StaffIceShards", c.GetCenterPoint(), 1.3f, true); }
                SpellSounds.Play("zallarex_frozenpath", c.GetCenterPoint(), 1f, 0.8f, 40f);
            }
            catch (System.Exception e) { if (Plugin.DebugLog.Value) Plugin.Log.LogInfo($"Cryofreeze show: {e.Message}"); }
        }

        /// <summary>
        /// Recolors each effect. Particle renderers are skipped, and every material's colour
        /// properties are set to Ice with an alpha of at least 0.55, so faint effects stay visible.
        /// </summary>
        private static void Tint(GameObject[] made)
        {
            if (made == null) return;
            foreach (GameObject go in made)
            {
                if (go == null) continue;
                try
                {
                    ZallaRex.Warrior.VisualFx.Recolor(go, Ice, Color.white);
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r is ParticleSystemRenderer) continue;
                        // Renderer.materials hands back per-renderer material instances, so this
                        // tint does not change the shared shield materials.
                        foreach (Material m in r.materials)
                        {
                            if (m == null) continue;
                            foreach (string prop in new[] { "_Color", "_TintColor", "_BaseColor" })
                                if (m.HasProperty(prop))
                                {
                                    Color c = m.GetColor(prop);
                                    m.SetColor(prop, new Color(Ice.r, Ice.g, Ice.b, Mathf.Max(c.a, 0.55f)));
                                }
                            // Emission is set 20% brighter than Ice, so the shell glows over its
                            // base tint.
                            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Ice * 1.2f);
                        }
                    }
                    foreach (var l in go.GetComponentsInChildren<Light>(true)) l.color = Ice;
                }
                catch { }
            }
        }

        internal static void Hide(ZDOID id, bool shatter = true)
        {
            // Objects are destroyed at once. With shatter false this only clears old visuals, and
            // with shatter true it also plays shards and a sound at the character if it can still
            // be found.
            if (Shown.TryGetValue(id, out GameObject[] made))
            {
                Shown.Remove(id);
                if (made != null) foreach (GameObject go in made) if (go != null) Fx.Kill(go, 0f);
            }
            if (!shatter) return;
            try
            {
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c == null) return;
                using (Fx.Hush()) { MageFx.Impact("StaffIceShards", c.GetCenterPoint(), 1.3f, true); }
                SpellSounds.Play("zallarex_ice_impact", c.GetCenterPoint(), 1f, 0.9f, 40f);
            }
            catch { }
        }

        /// <summary>The ice cocoon around an encased character: the embedded ice mesh
        /// wearing its base color with the emission folded in, parented to the actor
        /// and growing over the first 0.25s.</summary>
        private static GameObject BuildIce(Character c, float ttl)
        {
            if (!_iceTried)
            {
                _iceTried = true;
                try
                {
                    _iceMesh = PalModel.Load("cryofreeze_ice.obj");
                    var baseCol = GameData.EmbeddedTexture("cryofreeze_ice_basecolor.png");
                    var emission = GameData.EmbeddedTexture("cryofreeze_ice_emission.png");
                    Shader soft = PalVisuals.SoftShader();
                    if (_iceMesh != null && baseCol != null && soft != null)
                    {
                        // Fold the emission (scaled by GlowGain) flat into the colors' RGB
                        // when both textures share a size.
                        Texture2D colored = baseCol;
                        // The emission is folded in only when both textures have the same size;
                        // otherwise the base texture is used unchanged.
                        if (emission != null && emission.width == baseCol.width && emission.height == baseCol.height)
                        {
                            Color[] baseP = baseCol.GetPixels();
                            Color[] emis = emission.GetPixels();
                            for (int i = 0; i < baseP.Length; i++)
                            {
                                Color g = emis[i] * GlowGain;
                                // Adds the scaled emission to each channel, clamped at 1, and
                                // raises alpha to the brightest glow channel. For example, base
                                // (0.5, 0.6, 0.7, 0.3) with emission (0.4, 0.8, 1) gives (0.64,
                                // 0.88, 1, 0.35).
                                baseP[i] = new Color(Mathf.Min(1f, baseP[i].r + g.r), Mathf.Min(1f, baseP[i].g + g.g), Mathf.Min(1f, baseP[i].b + g.b), Mathf.Max(baseP[i].a, Mathf.Max(g.r, Mathf.Max(g.g, g.b))));
                            }
                            colored = new Texture2D(baseCol.width, baseCol.height, TextureFormat.RGBA32, true)
                            { wrapMode = TextureWrapMode.Clamp };
                            colored.SetPixels(baseP);
                            // Builds mipmaps and releases the CPU copy of the pixels, so the
                            // texture can't be read back later.
                            colored.Apply(true, true);
                        }
                        _iceMat = new Material(soft)
                        {
                            mainTexture = colored,
                            renderQueue = 3010
                        };
                        if (_iceMat.HasProperty("_Color")) _iceMat.SetColor("_Color", Color.white);
                        if (_iceMat.HasProperty("_TintColor")) _iceMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                    }
                    else Plugin.Log.LogWarning("Cryofreeze: ice model or texture missing; using the bubble instead.");
                }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Cryofreeze ice: {e.Message}"); _iceMesh = null; }
            }
            if (_iceMesh == null || _iceMat == null) return null;
            var go = new GameObject("ZallaRex_CryofreezeIce");
            // Parenting without keeping world position lets the cocoon follow the character at its
            // origin.
            go.transform.SetParent(c.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.AddComponent<MeshFilter>().sharedMesh = _iceMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _iceMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            go.AddComponent<IceGrow>();
            // Outlives the status by half a second; Hide may destroy it earlier.
            Fx.Kill(go, ttl + 0.5f);
            return go;
        }

        /// <summary>Pops out over the first 0.25s: the width starts at 0.85 of full
        /// size, the height grows from nearly flat.</summary>
        private sealed class IceGrow : MonoBehaviour
        {
            /// <summary>
            /// Growth progress, where 1 means 0.25 seconds have passed.
            /// </summary>
            private float _t;
#pragma warning disable IDE0051
            private void Update()
            {
                _t += Time.deltaTime / 0.25f;
                // At 0.125 seconds, _t is 0.5 and k is 0.5, so the scale is (0.925, 0.5, 0.925).
                // The height never drops below 0.05.
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t));
                transform.localScale = new Vector3(0.85f + 0.15f * k, Mathf.Max(0.05f, k), 0.85f + 0.15f * k);
                // Snaps to full size and disables the component, so Update stops running once
                // growth is done.
                if (_t >= 1f) { transform.localScale = Vector3.one; enabled = false; }
            }
#pragma warning restore IDE0051
        }
    }

    /// <summary>The ice cocoon status. Remaining time syncs as the SE ttl; only the
    /// local player gets the client locks and the healing.</summary>
    public class SE_ZallaRex_Cryofreeze : StatusEffect
    {
        private float _healTick;
        private float _healed;

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            // A positive skillLevel is used as the duration in seconds, replacing the default ttl.
            if (skillLevel > 0f) m_ttl = skillLevel;
        }

        public override void Setup(Character character)
        {
            base.Setup(character);
            _healTick = 0f; _healed = 0f;
            // Announces with at least the configured Duration, or 10 seconds if there is no
            // config, so remote cocoons never end before the status does.
            Cryofreeze.Announce(character, true, Mathf.Max(m_ttl, Mage_Cryofreeze.Instance?.Duration.Value ?? 10f));
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            // Only the local, living holder heals; remote copies of the status just keep running.
            if (m_character == null || m_character != Player.m_localPlayer || m_character.IsDead()) return;
            _healTick += dt;
            if (_healTick < 1f) return;
            // Subtracting 1 instead of resetting keeps the leftover time, so ticks stay on
            // one-second steps.
            _healTick -= 1f;
            float ttl = m_ttl > 0f ? m_ttl : 10f;
            float pct = (Mage_Cryofreeze.Instance?.HealPct.Value ?? 50f) / 100f;
            float target = m_character.GetMaxHealth() * pct;
            // With 200 max health, a 50% setting and a 10-second ttl, the target is 100, so 10 is
            // healed per tick; the last tick is capped at whatever remains of the target.
            float add = Mathf.Min(target / ttl, target - _healed);
            if (add <= 0f) return;
            _healed += add;
            m_character.Heal(add, true);
        }

        public override void Stop()
        {
            // Announces off on every stop; Announce itself sends only from the owner, which
            // removes the cocoon everywhere.
            Cryofreeze.Announce(m_character, false, 0f);
            if (m_character != null && m_character == Player.m_localPlayer)
            {
                // Only the local holder resets the clock and tells Mage_Cryofreeze that the freeze
                // has ended.
                Cryofreeze.Cleared();
                Mage_Cryofreeze.Instance?.Ended();
            }
            base.Stop();
        }

        public override string GetTooltipString() =>
            "Encased in ice: you can't move or act, and you take no damage. Cast Cryofreeze again to break free.";
    }
}
