/*
 * Runs the ground-aiming phase of one spell cast as a coroutine: each frame it follows the
 * player's look with a raycast and moves a range circle and a marker to match, then on release
 * settles the cast's ticket. The caller supplies the hold test, the ticket and the action to run
 * at the chosen point. The ticket is committed only when that action returns without throwing. It
 * is cancelled when the player is gone or dead, the aim was cancelled, nothing was hit, the point
 * is out of range, or the action throws.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ZallaRex.Mage;

// Hold to aim a spell at the ground, release to cast it there: a range circle and a marker the spell's size
// follow the aim (red when out of range). Right-click cancels, and the cast is refunded.
internal static class MageAim
{
    /// <summary>
    /// Marker colour while the aimed point lies farther than range, measured on the ground plane
    /// only.
    /// </summary>
    private static readonly Color TooFar = new Color(1f, 0.15f, 0.1f);

    /// <summary>
    /// Must be stepped as a coroutine; held is polled once a frame, and t may be null.
    /// </summary>
    internal static IEnumerator Run(Player p, float range, float radius, Color color, Func<bool> held, CastTicket t, Action<Vector3> onRelease)
    {
        bool cancel = false;
        bool haveTarget = false;
        Vector3 target = Vector3.zero;
        GameObject rangeGo = AimVisuals.RangeCircle(p.transform.position, range);
        // The marker is never narrower than 2: radius 0.5 gives 2, radius 3 gives 6.
        GameObject markerGo = AimVisuals.Marker(color, out Material markerMat, Mathf.Max(2f, radius * 2f));
        markerGo.SetActive(false);

        while (held() && p != null && !p.IsDead())
        {
            if (ZInput.GetMouseButtonDown(1)) { cancel = true; break; }
            if (rangeGo != null) rangeGo.transform.position = p.transform.position;
            // The ray reaches 10 past the range, so a point just too far still gets a marker,
            // drawn in TooFar rather than hidden.
            haveTarget = Physics.Raycast(ZallarexUtils.GetPerfectEyePosition(), p.GetLookDir(), out RaycastHit hit, range + 10f, MageSkill.AimMask)
                         && hit.collider != null;
            if (haveTarget)
            {
                target = hit.point;
                markerGo.SetActive(true);
                AimVisuals.Place(markerGo, target, hit.normal);
                Paladin.PalVisuals.SetColor(markerMat, Utils.DistanceXZ(target, p.transform.position) <= range ? color : TooFar);
            }
            else markerGo.SetActive(false);
            yield return null;
        }

        if (rangeGo != null) UnityEngine.Object.Destroy(rangeGo);
        if (markerGo != null) UnityEngine.Object.Destroy(markerGo);
        // haveTarget is the last frame's result, so releasing while pointing at nothing cancels
        // too, and it shows the same Too far message.
        if (p == null || p.IsDead() || cancel || !haveTarget || Utils.DistanceXZ(target, p.transform.position) > range)
        {
            t?.Cancel();
            if (!cancel && p != null && !p.IsDead())
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, "<color=#ff9a6a>Too far</color>");
            yield break;
        }
        // A ticket closed elsewhere while aiming ends the cast without running the spell or
        // touching the ticket.
        if (t != null && t.Closed) yield break;

        bool cast = true;
        try { onRelease(target); }
        catch (Exception e) { cast = false; Plugin.Log.LogWarning("Aimed spell: " + e); }
        if (cast) t?.Commit();
        else t?.Cancel();
    }
}
