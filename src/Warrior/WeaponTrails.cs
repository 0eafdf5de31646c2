/*
 * Attaches short-lived trail ribbons to a player's held weapon and keeps them in step across
 * clients. Start builds the local player's ribbons and broadcasts an on message. Remote rebuilds
 * or retires the ribbons of other players from those messages, and Stop broadcasts off and then
 * retires the local set. Sets maps each player to the ribbons currently alive for them, and every
 * create or stop goes through StopFor first.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex.Warrior
{
    /// <summary>
    /// Weapon trails: thin ribbons that follow the held weapon while active, mirrored on the
    /// other clients.
    /// </summary>
    internal static class WeaponTrails
    {
        /// <summary>
        /// Accessors for the private equipped-item instances, so the trail can attach to the weapon
        /// model itself.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightItemRef =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftItemRef =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftItemInstance");

        /// <summary>
        /// Holds at most one ribbon list per player; Make replaces any older list through StopFor.
        /// </summary>
        private static readonly Dictionary<Player, List<GameObject>> Sets = new Dictionary<Player, List<GameObject>>();

        public static void Start(Player p) { Make(p); Announce(p, true); }

        /// <summary>
        /// Handles an on or off message from another client by finding the player's object from its
        /// network id.
        /// </summary>
        internal static void Remote(ZDOID id, bool on)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            Player p = go != null ? go.GetComponent<Player>() : null;
            if (p == null || p == Player.m_localPlayer) return; // local already set when Start ran
            if (on) Make(p); else StopFor(p);
        }

        /// <summary>
        /// Only the local player sends. The package is the value 48, the player's id and the on/off
        /// flag, in the order that Remote's caller receives them.
        /// </summary>
        private static void Announce(Player p, bool on)
        {
            if (p == null || p != Player.m_localPlayer) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(48);
            pkg.Write(p.GetZDOID());
            pkg.Write(on);
            PalVisuals.SendPackage(pkg);
        }

        private static void Make(Player p)
        {
            // Retiring any old set first means a repeated Start never stacks two sets of ribbons.
            StopFor(p);
            if (p == null) return;

            List<GameObject> list = new List<GameObject>();
            // The entry is stored before the early returns, so Stop still finds it, and still
            // announces off, even when no ribbon could be built.
            Sets[p] = list;

            Material mat = SpeedLines.GetMaterial();
            VisEquipment ve = p != null ? p.GetComponent<VisEquipment>() : null;
            if (mat == null || ve == null) return;

            Transform grip = ve.m_rightHand;
            GameObject weapon = RightItemRef(ve);
            if (weapon == null) weapon = LeftItemRef(ve);
            if (grip == null && weapon == null) return;

            Transform attach = weapon != null ? weapon.transform : grip;
            // The hand position is the base of the span; if there is no hand, the weapon's own
            // position is used.
            Vector3 start = grip != null ? grip.position : attach.position;

            // Weapon tip: the corner of the weapon's combined renderer bounds farthest from
            // the gripping hand.
            Vector3 end = start;
            if (weapon != null)
            {
                bool any = false;
                Bounds combined = default;
                foreach (Renderer r in weapon.GetComponentsInChildren<Renderer>())
                {
                    if (r is MeshRenderer || r is SkinnedMeshRenderer)
                    {
                        if (!any) { combined = r.bounds; any = true; }
                        else combined.Encapsulate(r.bounds);
                    }
                }
                if (any)
                {
                    float best = 0f;
                    Vector3 c = combined.center;
                    Vector3 e = combined.extents;
                    // The three low bits of i pick a side on each axis; i=5 (binary 101) is the
                    // corner at +x, -y, +z.
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                        float d = (corner - start).sqrMagnitude;
                        if (d > best) { best = d; end = corner; }
                    }
                }
            }

            // Degenerate span: project along the player's forward direction so the strips
            // still separate on the weapon.
            float[] stripAlong;
            // The span is under 0.3 units, as with a missing or tiny weapon mesh; it is replaced
            // by a 0.4-unit reach forward and only two strips.
            if ((end - start).magnitude < 0.3f)
            {
                end = start + p.transform.forward * 0.4f;
                stripAlong = new float[] { 0.2f, 1.0f };
            }
            else
            {
                stripAlong = new float[] { 0.4f, 0.7f, 1.0f };
            }

            Gradient grad = new Gradient();
            grad.SetKeys(
                new[] {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.85f, 0.92f, 1f), 1f)
                },
                new[] {
                    new GradientAlphaKey(0.7f, 0f),
                    new GradientAlphaKey(0f, 1f)
                });

            // Staggered strips along the weapon trace the blade at multiple points each frame,
            // so even a sharp swing arc leaves a continuous line instead of gapped dots.
            for (int i = 0; i < stripAlong.Length; i++)
            {
                GameObject ribbon = new GameObject("ZallaRex_WeaponTrail" + i);
                // Parenting with world position kept makes each ribbon ride the weapon while it
                // stays at the point chosen along the span.
                ribbon.transform.SetParent(attach, true);
                ribbon.transform.position = Vector3.Lerp(start, end, stripAlong[i]);

                TrailRenderer tr = ribbon.AddComponent<TrailRenderer>();
                tr.sharedMaterial = mat;
                tr.time = 0.18f + 0.04f * i; // base strip shortest: lines converge to the blade
                tr.minVertexDistance = 0.08f;
                // The widths grow from base to tip: 0.03, 0.055 and 0.08 for three strips.
                tr.widthMultiplier = 0.03f + 0.025f * i;
                tr.widthCurve = AnimationCurve.Linear(0f, 1f, 1f, 0f);
                tr.colorGradient = grad;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                tr.alignment = LineAlignment.View;
                tr.numCapVertices = 2;
                tr.Clear();
                tr.emitting = true;

                list.Add(ribbon);
                // Each ribbon is destroyed after 15 seconds even if Stop never runs.
                Object.Destroy(ribbon, 15f);
            }
        }

        /// <summary>
        /// Ends the local player's trail on this client and on the others.
        /// </summary>
        public static void Stop()
        {
            // Announce first (while still flagged locally) so the other clients retire it too.
            Player local = Player.m_localPlayer;
            // The off message is sent only while the local entry still exists, since StopFor
            // removes it.
            if (local != null && Sets.ContainsKey(local)) Announce(local, false);
            StopFor(local);
        }

        private static void StopFor(Player p)
        {
            if (p == null || !Sets.TryGetValue(p, out List<GameObject> list)) return;
            Sets.Remove(p);
            foreach (GameObject go in list)
            {
                if (go == null) continue;
                TrailRenderer tr = go.GetComponent<TrailRenderer>();
                // Stopping emission first lets the existing trail fade. The 0.4-second destroy
                // delay is longer than the longest trail time of 0.26 seconds set in Make.
                if (tr != null) tr.emitting = false;
                Object.Destroy(go, 0.4f);
            }
        }
    }
}
