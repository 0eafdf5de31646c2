/*
 * Puts the Paladin effects and a gold Divine Shield into ObjectDB, and shows that shield's bubble
 * on every client. Register adds fourteen effects by type, plus the shield. The shield is a copy
 * of a stock SE_Shield with its absorption and duration fields changed and its effects recoloured.
 * Each entry whose name hash is already present is skipped, so a second call on the same db
 * changes nothing. The Setup and Stop patches track the shield on the owner's client and send
 * start and end messages. RemoteShow and RemoteHide build and remove a tinted copy of another
 * player's bubble on this client.
 */
using System.Collections.Generic;
using HarmonyLib;
using ZallaRex.Mage;
using ZallaRex.UI;
using ZallaRex.Warrior;
using UnityEngine;

namespace ZallaRex.Paladin
{
    // Registers the Paladin effects in ObjectDB so the stock mechanics handle them.
    // The Divine Shield is a clone of the Staff of Protection's shield, recoloured gold.
    internal static class PalEffectRegistry
    {
        public const string ShieldName = "ZallaRex_PAL_DivineShield";
        public static readonly int ShieldHash = ShieldName.GetStableHashCode();

        internal static void Register(ObjectDB db)
        {
            // With no database or no effect list, nothing is registered.
            if (db == null || db.m_StatusEffects == null) return;

            Add<SE_PAL_HolyStrike>(db, "ZallaRex_PAL_HolyStrike", "Holy Strike");
            Add<SE_PAL_HolyShield>(db, "ZallaRex_PAL_HolyShield", "Holy Shield");
            Add<SE_PAL_Devotion>(db, "ZallaRex_PAL_Devotion", "Devotion Aura");
            Add<SE_PAL_Restoration>(db, "ZallaRex_PAL_Restoration", "Restoration Aura");
            Add<SE_PAL_Retribution>(db, "ZallaRex_PAL_Retribution", "Retribution Aura");
            Add<SE_PAL_Wrath>(db, "ZallaRex_PAL_Wrath", "Avenging Wrath");
            Add<SE_PAL_Intervention>(db, "ZallaRex_PAL_Intervention", "Divine Intervention");
            Add<SE_PAL_Protection>(db, "ZallaRex_PAL_Protection", "Divine Protection");
            Add<SE_PAL_Beacon>(db, "ZallaRex_PAL_Beacon", "Beacon of Light");
            Add<SE_PAL_Judgment>(db, "ZallaRex_PAL_Judgment", "Judgment");
            Add<SE_PAL_Stun>(db, "ZallaRex_PAL_Stun", "Stunned");
            Add<SE_PAL_Recovery>(db, "ZallaRex_PAL_Recovery", "Blessing of Recovery");
            Add<SE_PAL_Vitality>(db, "ZallaRex_PAL_Vitality", "Blessing of Vitality");
            Add<SE_PAL_Conquest>(db, "ZallaRex_PAL_Conquest", "Blessing of Conquest");
            AddShield(db);
        }

        // Registers one status effect with its name and display name, unless it is already there.
        private static void Add<T>(ObjectDB db, string name, string display) where T : StatusEffect
        {
            // The check uses the same stable name hash that GetStatusEffect looks up, so an entry
            // with this name is never added twice.
            if (db.GetStatusEffect(name.GetStableHashCode()) != null) return;
            var se = ScriptableObject.CreateInstance<T>();
            se.name = name;
            se.m_name = display;
            db.m_StatusEffects.Add(se);
        }

        private static void AddShield(ObjectDB db)
        {
            if (db.GetStatusEffect(ShieldHash) != null) return;

            // The effect named Staff_shield is used first. If it is missing or isn't an SE_Shield,
            // the loop takes the first SE_Shield in list order.
            var sotp = db.GetStatusEffect("Staff_shield".GetStableHashCode()) as SE_Shield;
            if (sotp == null)
            {
                foreach (var s in db.m_StatusEffects)
                {
                    if (s is SE_Shield found) { sotp = found; break; }
                }
            }
            if (sotp == null)
            {
                Pal.Warn("Staff of Protection shield not found; Divine Shield won't work.");
                return;
            }

            // Instantiate makes a separate object, so the changes below don't alter the stock
            // shield it was copied from.
            var shield = (SE_Shield)Object.Instantiate(sotp);
            shield.name = ShieldName;
            shield.m_name = "Divine Shield";
            // The fixed and world-level parts are zeroed and the per-skill-level part is set to 1,
            // so absorption comes only from the skill level passed when the shield is applied.
            shield.m_absorbDamage = 0f;
            shield.m_absorbDamagePerSkillLevel = 1f;
            shield.m_absorbDamageWorldLevel = 0f;
            shield.m_ttlPerItemLevel = 1;
            // Breaking this shield raises no skill.
            shield.m_levelUpSkillOnBreak = Skills.SkillType.None;
            // Uses the staff shield's icon when PalIcons has none for this key.
            shield.m_icon = PalIcons.Get("Paladin_DivineShield") ?? sotp.m_icon;
            try
            {
                // If recolouring fails, a warning is logged and the shield is still registered, in
                // its original colours.
                PalVisuals.Goldify(shield.m_startEffects);
                PalVisuals.Goldify(shield.m_hitEffects);
                PalVisuals.Goldify(shield.m_breakEffects);
            }
            catch (System.Exception ex) { Pal.Warn("Couldn't recolour the shield: " + ex.Message); }
            db.m_StatusEffects.Add(shield);
        }
    }

    // The Divine Shield's bubble: tinted gold when it starts, and announced so other
    // players show their own copy of it.
    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Setup))]
    internal static class DivineShieldBubble
    {
        /// <summary>
        /// Maps another player's character id to the objects made for its bubble, so that a later
        /// show or hide for that id can remove them.
        /// </summary>
        private static readonly Dictionary<ZDOID, GameObject[]> Remote = new Dictionary<ZDOID, GameObject[]>();

        private static bool Mine(StatusEffect se) =>
            se != null && se.name == PalEffectRegistry.ShieldName;

        // The shield's start effects are created without networked objects; the previous
        // setting is restored after Setup.
        private static void Prefix(StatusEffect __instance, out bool __state)
        {
            // __state holds the flag's previous value for every status effect, not only the
            // shield. Postfix restores it unconditionally, so the flag never stays forced on.
            __state = ZNetView.m_forceDisableInit;
            if (Mine(__instance)) ZNetView.m_forceDisableInit = true;
        }

        private static void Postfix(StatusEffect __instance, Character character, bool __state)
        {
            ZNetView.m_forceDisableInit = __state;
            if (!Mine(__instance)) return;
            try
            {
                // The start-effect instances are held in a private field, so they are read through
                // Traverse.
                Tint(Traverse.Create(__instance).Field<GameObject[]>("m_startEffectInstances").Value);
                Announce(character, true, __instance.m_ttl);
            }
            catch (System.Exception ex) { Pal.Warn("Divine Shield bubble: " + ex.Message); }
        }

        // The owner tells the other players that the bubble starts or ends.
        internal static void Announce(Character c, bool on, float ttl)
        {
            var view = c != null ? c.GetComponent<ZNetView>() : null;
            // Only the owning client sends, so each shield start or end produces one message.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            var pkg = new ZPackage();
            // 49 marks a start and 50 an end. A start also carries a duration of at least 1 s, and
            // 30 s when ttl is zero or less: ttl 0 sends 30, ttl 0.4 sends 1.
            pkg.Write(on ? 49 : 50);
            pkg.Write(c.GetZDOID());
            if (on) pkg.Write(Mathf.Max(1f, ttl > 0f ? ttl : 30f));
            PalVisuals.SendPackage(pkg);
        }

        /// <summary>
        /// Gold is the main tint. Gold2 is the lighter second colour passed to Recolor.
        /// </summary>
        internal static readonly Color Gold = new Color(1f, 0.8f, 0.32f);
        internal static readonly Color Gold2 = new Color(1f, 0.93f, 0.62f);

        internal static void Tint(GameObject[] made)
        {
            if (made == null) return;
            foreach (var item in made)
            {
                if (item == null) continue;
                try
                {
                    VisualFx.Recolor(item, Gold, Gold2);
                    foreach (var rend in item.GetComponentsInChildren<Renderer>(true))
                    {
                        // Particle renderers are left out of this material pass.
                        if (rend is ParticleSystemRenderer) continue;
                        // Renderer.materials returns this renderer's own material instances, so
                        // editing them leaves the shared assets unchanged.
                        foreach (var mat in rend.materials)
                        {
                            if (mat == null) continue;
                            foreach (var prop in new[] { "_Color", "_TintColor", "_BaseColor" })
                            {
                                if (mat.HasProperty(prop))
                                {
                                    var c = mat.GetColor(prop);
                                    // The original alpha is kept, so transparent parts stay
                                    // transparent.
                                    mat.SetColor(prop, new Color(Gold.r, Gold.g, Gold.b, c.a));
                                }
                            }
                            if (mat.HasProperty("_EmissionColor"))
                                mat.SetColor("_EmissionColor", Gold * 1.5f);
                        }
                    }
                    foreach (var light in item.GetComponentsInChildren<Light>(true))
                        light.color = Gold;
                }
                catch { }
            }
        }

        // Shows another player's bubble on this client, for the announced time.
        internal static void RemoteShow(ZDOID id, float ttl)
        {
            try
            {
                // Any earlier bubble for this id is removed first, so a repeated start replaces
                // the bubble instead of stacking a second one.
                RemoteHide(id);
                GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Character c = found != null ? found.GetComponent<Character>() : null;
                if (c == null) return;

                var view = c.GetComponent<ZNetView>();
                // The owner already has a bubble from the Setup patch, so none is built for the
                // local player's own character.
                if (view != null && view.IsValid() && view.IsOwner()) return;

                StatusEffect shield = ObjectDB.instance != null
                    ? ObjectDB.instance.GetStatusEffect(PalEffectRegistry.ShieldHash) : null;
                if (shield?.m_startEffects == null) return;

                GameObject[] made;
                bool was = ZNetView.m_forceDisableInit;
                try
                {
                    // Uses the same flag as the Setup prefix. The finally block restores it even
                    // if Create throws.
                    ZNetView.m_forceDisableInit = true;
                    using (Fx.Hush())
                    {
                        // The effects are parented to the character's transform, so the bubble
                        // moves with that player.
                        made = shield.m_startEffects.Create(c.GetCenterPoint(), c.transform.rotation,
                            c.transform, 1f, -1, default(ZDOID));
                    }
                }
                finally { ZNetView.m_forceDisableInit = was; }

                if (made == null) return;
                Tint(made);
                Remote[id] = made;
                // Each object is removed 0.5 s after the announced time, for example at 30.5 s for
                // ttl 30. The bubble goes away even if the end message never arrives.
                foreach (var item in made)
                    if (item != null) Fx.Kill(item, ttl + 0.5f);
            }
            catch (System.Exception ex) { Pal.Warn("Divine Shield (other player): " + ex.Message); }
        }

        // Removes another player's bubble when its end is announced.
        internal static void RemoteHide(ZDOID id)
        {
            if (!Remote.TryGetValue(id, out var made)) return;

            // The entry is removed before its objects are killed, so the id no longer maps to a
            // bubble that is being destroyed.
            Remote.Remove(id);
            if (made == null) return;
            foreach (var item in made)
                if (item != null) Fx.Kill(item, 0f);
        }
    }

    // Announces the shield's end and clears its local start effects.
    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Stop))]
    internal static class DivineShieldBubbleStop
    {
        private static void Prefix(StatusEffect __instance)
        {
            try
            {
                // This patch runs on every StatusEffect.Stop, so the name check limits the work to
                // the Divine Shield.
                if (__instance == null || __instance.name != PalEffectRegistry.ShieldName) return;
                DivineShieldBubble.Announce(
                    Traverse.Create(__instance).Field<Character>("m_character").Value, false, 0f);
                SE_ZallaRex_ArcaneBarrier.ClearLocalStartEffects(__instance);
            }
            catch { }
        }
    }
}
