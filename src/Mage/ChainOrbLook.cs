using System;
using System.Collections.Generic;
using ZallaRex.Paladin;
using UnityEngine;

namespace ZallaRex.Mage
{
    /// <summary>
    /// How another player's lightning orb looks on this client, driven by a small message instead of everyone
    /// re-running the whole cast (which would spawn another set of projectiles). Each client animates its own
    /// copy of the ball, flying it straight on or homing it onto its target until the cast ends or time runs out.
    /// </summary>
    internal sealed class ChainOrbLook : MonoBehaviour
    {
        private static readonly Dictionary<int, ChainOrbLook> Live = new Dictionary<int, ChainOrbLook>();
        private static int _next;

        private GameObject _ball;
        private Vector3 _pos, _dir;
        private float _speed, _left;
        private ZDOID _target;
        private Character _targetC;
        private int _id;

        /// <summary>
        /// Low 16 bits of the caster's UserID times 100000, plus a counter that wraps every 100000
        /// shots. For example, low bits 3 on the seventh shot give 300007. Ids from one caster
        /// repeat after 100000 shots.
        /// </summary>
        private static int NewId(Player p) =>
            (int)(p.GetZDOID().UserID & 0xFFFF) * 100000 + (++_next % 100000);

        /// <summary>Tell everyone caster is starting a straight shot with a lightning look. Returns the id to end it with.</summary>
        internal static int Announce(Player p, Vector3 from, Vector3 dir, float speed, float range)
        {
            // 0 is the "no shot" id, and AnnounceEnd ignores it.
            if (p == null) return 0;
            int id = NewId(p);
            ZPackage pkg = new ZPackage();
            // The write order is the message layout, so the receiving side must read these fields
            // in exactly this order.
            pkg.Write(42);
            pkg.Write(id);
            pkg.Write(p.GetZDOID());
            pkg.Write(from);
            pkg.Write(dir);
            pkg.Write(speed);
            pkg.Write(range);
            PalVisuals.SendPackage(pkg);
            return id;
        }

        /// <summary>Tell everyone caster is starting a shot that homes onto target.</summary>
        internal static int AnnounceHoming(Player p, Vector3 from, Character target, float speed)
        {
            if (p == null || target == null) return 0;
            int id = NewId(p);
            ZPackage pkg = new ZPackage();
            pkg.Write(43);
            pkg.Write(id);
            pkg.Write(p.GetZDOID());
            pkg.Write(from);
            pkg.Write(target.GetZDOID());
            pkg.Write(speed);
            PalVisuals.SendPackage(pkg);
            return id;
        }

        /// <summary>Tell everyone this shot is over.</summary>
        internal static void AnnounceEnd(int id, Vector3 at)
        {
            if (id == 0) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(44);
            pkg.Write(id);
            pkg.Write(at);
            PalVisuals.SendPackage(pkg);
        }

        private static bool Mine(ZDOID caster) => Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == caster;

        internal static void Straight(int id, ZDOID caster, Vector3 from, Vector3 dir, float speed, float range)
        {
            // The caster's own client already runs the real cast, so a copy here would show a
            // second ball.
            if (Mine(caster)) return;
            ChainOrbLook l = Make(id, from);
            if (l == null) return;
            l._dir = dir.normalized;
            l._speed = speed;
            // Flight time is range over speed plus half a second. Speed is floored at 1 to avoid
            // dividing by zero. For example, range 30 at speed 20 gives 2s.
            l._left = Mathf.Max(0.5f, range / Mathf.Max(1f, speed) + 0.5f);
        }

        internal static void Homing(int id, ZDOID caster, Vector3 from, ZDOID target, float speed)
        {
            if (Mine(caster)) return;
            ChainOrbLook l = Make(id, from);
            if (l == null) return;
            l._target = target;
            l._speed = speed;
            // Homing has no range to derive a time from, so it gets a fixed cap.
            l._left = 3.5f;
        }

        internal static void End(int id, Vector3 at)
        {
            if (Live.TryGetValue(id, out ChainOrbLook l) && l != null) Destroy(l.gameObject);
            // Removed even when the object is already gone. An unknown id does nothing.
            Live.Remove(id);
        }

        private static ChainOrbLook Make(int id, Vector3 from)
        {
            try
            {
                // Only the ball itself; End (or running out of time) takes it away again.
                GameObject go = new GameObject("ZallaRex_ChainOrbLook");
                ChainOrbLook l = go.AddComponent<ChainOrbLook>();
                l._id = id;
                l._pos = from;
                l._ball = LightningOrb.Create(from);
                // Keeping the world position leaves the ball at the start point.
                if (l._ball != null) l._ball.transform.SetParent(go.transform, true);
                // A repeated id replaces the entry. The older look stays alive until its own timer
                // runs out.
                Live[id] = l;
                return l;
            }
            catch (Exception e)
            {
                if (Plugin.DebugLog.Value) Plugin.Log.LogWarning($"Chain Lightning (other player): {e.Message}");
                return null;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _left -= dt;
            // Timing out also clears the Live entry through OnDestroy.
            if (_left <= 0f) { Destroy(gameObject); return; }
            if (_target != ZDOID.None)
            {
                // The target may not exist on this client yet, so the lookup is retried each frame
                // until it is found.
                if (_targetC == null && ZNetScene.instance != null)
                {
                    GameObject go = ZNetScene.instance.FindInstance(_target);
                    if (go != null) _targetC = go.GetComponent<Character>();
                }
                // Until the target is found, the ball holds still while its timer keeps running.
                if (_targetC == null) return;
                Vector3 to = _targetC.GetCenterPoint() - _pos;
                float step = _speed * dt;
                // Snapping to the centre when it is within one step stops the ball overshooting
                // and jittering around the target.
                _pos = to.magnitude <= step ? _targetC.GetCenterPoint() : _pos + to.normalized * step;
                // LookRotation needs a non-zero direction.
                if (to.sqrMagnitude > 0.0001f && _ball != null) _ball.transform.rotation = Quaternion.LookRotation(to);
            }
            else _pos += _dir * _speed * dt;
            if (_ball != null) _ball.transform.position = _pos;
        }

        private void OnDestroy()
        {
            // The entry is removed only if it still points here, because a newer look with the
            // same id may have replaced it.
            if (Live.TryGetValue(_id, out ChainOrbLook l) && l == this) Live.Remove(_id);
        }
    }
}
