using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex.Paladin;

/// <summary>
/// A short, scripted flight along a point list. Destroys itself at the last point.
/// </summary>
internal sealed class Flight : MonoBehaviour
{
    private List<Vector3> _pts;
    private float _speed;
    private float _spin;
    private int _seg;
    private Action<int> _onPoint;

    /// <summary>onPoint(i) fires once as the glider reaches point i (i >= 1).</summary>
    public void Init(List<Vector3> points, float speed, float spinDegPerSec,
        Action<int> onPoint)
    {
        _pts = points; _speed = speed; _spin = spinDegPerSec; _onPoint = onPoint;
        transform.position = points[0];
        // The flight starts at point 0, so point 0 never triggers onPoint.
        _seg = 1;
    }

    private void Update()
    {
        // This also removes an object whose Init never ran.
        if (_pts == null || _seg >= _pts.Count) { Destroy(gameObject); return; }
        var target = _pts[_seg];
        transform.position = Vector3.MoveTowards(
            transform.position, target, _speed * Time.deltaTime);
        if (_spin != 0f) transform.Rotate(Vector3.right, _spin * Time.deltaTime, Space.Self);

        // Arrival means within 0.2 units, which is 0.04 squared.
        if ((transform.position - target).sqrMagnitude < 0.04f)
        {
            // A throwing callback must not stop the flight.
            try { _onPoint?.Invoke(_seg); } catch { }
            PalVisuals.LocalBurst(target, 0.6f);
            _seg++;
        }
    }
}
