using System.Linq;
using System.Text;
using UnityEngine;

namespace ZallaRex;

/// <summary>
/// Makes a dropped item fall when nothing supports it.
///
/// Once a second, on the client that owns the item, this checks whether the item has come to
/// rest. If it has and nothing is found beneath it, gravity is switched on and the item is
/// given a small downward push.
/// </summary>
internal sealed class GemSettle : MonoBehaviour
{
    private Rigidbody _body;
    private ZNetView  _nview;
    private Collider[] _cols;
    private float _next;

    private void Awake()
    {
        _body  = GetComponent<Rigidbody>();
        _nview = GetComponent<ZNetView>();
        _cols  = GetComponentsInChildren<Collider>();
        // The random extra second spreads the first checks of many items over different frames,
        // and no check runs in the first second after spawn.
        _next  = Time.time + 1f + UnityEngine.Random.value;
    }

    private void Update()
    {
        if (Time.time < _next) return;
        // Rescheduled before the try, so a failing check still waits a full second before the next
        // one.
        _next = Time.time + 1f;
        try
        {
            // Only the owning client changes the body, and kinematic bodies are left alone.
            if (_body == null || _body.isKinematic || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
                return;
            // Still moving: leave it alone until it sleeps or nearly stops.
            if (!_body.IsSleeping() && _body.linearVelocity.sqrMagnitude > 0.04f) return;
            if (Supported()) return;
            // A sleeping body would not react to gravity alone, so it is woken as well.
            _body.useGravity = true; _body.WakeUp();
            // A push of 1 m/s down starts the fall at once instead of waiting for gravity to build
            // speed.
            _body.linearVelocity = new Vector3(0f, -1f, 0f);
        }
        catch { }
    }

    /// <summary>Lists the ZallaRex_ items within 40 m of the local player, also to the log.
    /// With <paramref name="drop"/> set, items more than a metre above the ground are moved down to it.</summary>
    internal static string Report(bool drop)
    {
        var me = Player.m_localPlayer;
        if (me == null) return "No player.";
        StringBuilder sb = new StringBuilder();
        int n = 0, moved = 0;
        foreach (var d in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (d == null || !d.name.StartsWith("ZallaRex_") || Vector3.Distance(d.transform.position, me.transform.position) > 40f) continue;
            n++;
            Vector3 p = d.transform.position;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : p.y;
            var nv = d.GetComponent<ZNetView>();
            var rb = d.GetComponent<Rigidbody>();
            string under = "nothing within 30 m";
            // The ray starts 0.05 m above the pivot so a surface level with the pivot is still
            // hit.
            foreach (var h in Physics.RaycastAll(p + Vector3.up * 0.05f, Vector3.down, 30f, ~0, QueryTriggerInteraction.Ignore))
            {
                // Hits on the item's own colliders are skipped.
                if (h.collider == null || h.collider.attachedRigidbody == rb) continue;
                under = h.collider.name + " (" + LayerMask.LayerToName(h.collider.gameObject.layer) + ") " + h.distance.ToString("0.00") + " m below"; break;
            }
            var own = new StringBuilder();
            foreach (var c in d.GetComponentsInChildren<Collider>(true))
                own.Append(" [" + c.GetType().Name + " on " + c.name + (c.enabled ? "" : " off") + (c.isTrigger ? " trigger" : "")
                          + " size " + c.bounds.size.x.ToString("0.00") + "x" + c.bounds.size.y.ToString("0.00") + "x" + c.bounds.size.z.ToString("0.00")
                          + " layer " + LayerMask.LayerToName(c.gameObject.layer) + "]");
            string line = d.name + " at " + (p.y - ground).ToString("0.0") + " m above ground: owner "
                + (nv != null && nv.IsValid() && nv.IsOwner() ? "me" : "someone else");
            line += rb == null ? ", NO BODY" : ", kinematic " + rb.isKinematic + ", gravity " + rb.useGravity + ", sleeping " + rb.IsSleeping() + ", speed "
                + rb.linearVelocity.magnitude.ToString("0.00") + ", constraints " + rb.constraints;
            line += ", settle " + (d.GetComponent<GemSettle>() != null ? "yes" : "NO")
                + ", under it: " + under + ", colliders:" + own;
            Plugin.Log.LogInfo("Gem check: " + line);
            sb.AppendLine(line);
            // Only items more than 1 m above the ground are moved, and only if they have a valid
            // net view.
            if (drop && p.y - ground > 1f && nv != null && nv.IsValid())
            {
                if (!nv.IsOwner()) nv.ClaimOwnership();
                // Placed 0.3 m above the ground height so it does not start inside the terrain.
                d.transform.position = new Vector3(p.x, ground + 0.3f, p.z);
                // The body's position is set too, and its speed is cleared, so it drops from rest
                // at the new spot.
                if (rb != null) { rb.isKinematic = false; rb.useGravity = true; rb.position = d.transform.position; rb.linearVelocity = Vector3.zero; rb.WakeUp(); }
                moved++;
            }
        }
        if (n == 0) return "No ZallaRex gems within 40 m.";
        return sb.ToString() + n + " gem(s) checked (also in LogOutput.log, lines start \"Gem check\")."
                  + (drop ? " " + moved + " moved to the ground." : " Add \"drop\" to move floating ones to the ground.");
    }

    /// <summary>
    /// True if something other than the item itself lies just beneath it, or the item is
    /// already at the ground. The item's extent is the union of every enabled, non-trigger
    /// collider in its hierarchy.
    /// </summary>
    private bool Supported()
    {
        Bounds b = default(Bounds);
        bool any = false;
        foreach (var c in _cols)
        {
            if (c == null || !c.enabled || c.isTrigger) continue;
            if (!any) { b = c.bounds; any = true; }
            else b.Encapsulate(c.bounds);
        }
        // With no enabled solid collider it counts as supported, so no push is ever given.
        if (!any) return true;                                    // No colliders, nothing to check.

        // Sweep a sphere down from the centre to 0.15 m below the bottom of the bounds.
        float r = Mathf.Max(0.02f, Mathf.Min(b.extents.x, b.extents.z) * 0.9f);
        float reach = b.extents.y + 0.15f;
        // The sphere starts r above the centre, so its bottom begins at the centre and travels
        // down reach. A half-height of 0.1 gives a reach of 0.25, ending 0.15 below the bounds.
        foreach (var h in Physics.SphereCastAll(b.center + Vector3.up * r, r, Vector3.down, reach, ~0, QueryTriggerInteraction.Ignore))
            if (h.collider != null && h.collider.attachedRigidbody != _body) return true;

        // Without a zone system the ground is float.MinValue, so the ground test below never
        // passes.
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(transform.position) : float.MinValue;
        // A bottom within 0.25 m of the ground height counts as resting on it.
        return b.min.y - ground < 0.25f;
    }
}
