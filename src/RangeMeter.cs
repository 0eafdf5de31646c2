/*
 * Console toggle for an on-screen range readout. Command creates or destroys one persistent object
 * that holds this component, and it can switch the ground rings. Each frame Update casts the
 * crosshair ray, turns the hit into a line of text and moves a marker sphere to the hit point;
 * OnGUI draws that text below the screen centre. SetRings builds the rings once, and while they
 * are shown their points are laid on the ground around the player every frame.
 */
using System;
using ZallaRex.Paladin;
using ZallaRex.Warrior;
using UnityEngine;

namespace ZallaRex
{
    // zallarex_range: shows the distance to what is under your crosshair.
    // Optional rings at 5/10/20/30/40 m on the ground around you mark
    // the common distances.
    internal sealed class RangeMeter : MonoBehaviour
    {
        /// <summary>
        /// The one live meter, or null while it is off.
        /// </summary>
        private static RangeMeter _on;
        private const float MaxDistance = 200f;
        private static readonly float[] RingSizes = { 5f, 10f, 20f, 30f, 40f };

        internal static void Command(Terminal.ConsoleEventArgs args)
        {
            // Any second argument other than "rings" counts as no argument.
            bool wantRings = args.Args.Length >= 2 && args.Args[1].ToLowerInvariant() == "rings";
            // Without "rings", a call while the meter is on turns it off. With "rings", the meter
            // stays on and only the rings flip. From off, "zallarex_range rings" creates the meter
            // with its rings shown.
            if (_on != null && !wantRings)
            {
                Destroy(_on.gameObject);
                _on = null;
                args.Context.AddString("Range meter off.");
                return;
            }
            if (_on == null)
            {
                var go = new GameObject("ZallaRex_RangeMeter");
                // Survives scene loads, so the meter stays until it is turned off.
                DontDestroyOnLoad(go);
                _on = go.AddComponent<RangeMeter>();
            }
            if (wantRings) _on.SetRings(!_on._rings);
            args.Context.AddString("Range meter on: the distance to what's under your crosshair shows below it."
                + (_on._rings ? " Rings at 5, 10, 20, 30 and 40 m are on (zallarex_range rings to hide them)."
                              : " zallarex_range rings adds rings on the ground at 5, 10, 20, 30 and 40 m.")
                + " Type zallarex_range again to turn it off.");
        }

        private bool _rings;
        private Vector3 _point;
        private bool _hit;
        private LineRenderer[] _ringLines;

        private void SetRings(bool on)
        {
            _rings = on;
            // Built on first use, then only enabled or disabled.
            if (_ringLines == null)
            {
                _ringLines = new LineRenderer[RingSizes.Length];
                for (int r = 0; r < RingSizes.Length; r++)
                {
                    var go = new GameObject("ring" + RingSizes[r]);
                    go.transform.SetParent(transform, false);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.sharedMaterial = SpeedLines.GetMaterial();
                    lr.useWorldSpace = true;
                    lr.loop = true;
                    lr.widthMultiplier = 0.06f;
                    // Colours run from gold for the 5 m ring to blue for the 40 m ring.
                    Color c = Color.Lerp(new Color(1f, 0.85f, 0.4f, 0.9f), new Color(0.5f, 0.8f, 1f, 0.9f), r / (float)(RingSizes.Length - 1));
                    lr.startColor = c; lr.endColor = c;
                    // 72 points, one every 5 degrees, closed into a loop.
                    lr.positionCount = 72;
                    _ringLines[r] = lr;
                }
            }
            foreach (var lr in _ringLines) lr.enabled = on;
        }

        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || GameCamera.instance == null)
            {
                _hit = false; _text = "";
                if (_marker != null) _marker.SetActive(false);
                return;
            }
            Ray ray = PalCombat.CrosshairRay();
            Character target = null;
            RaycastHit hit;
            // Ignores trigger colliders and looks at most 200 m along the crosshair ray.
            _hit = Physics.Raycast(ray, out hit, MaxDistance, PalCombat.WorldMask | PalCombat.CharMask, QueryTriggerInteraction.Ignore);
            if (_hit)
            {
                target = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
                // Hitting the player's own body counts as no hit; the ray is not cast again past
                // it.
                if (target == player) { _hit = false; target = null; }
            }
            if (!_hit)
            {
                _text = "Range: nothing within 200 m";
                if (_marker != null) _marker.SetActive(false);
            }
            else
            {
                _point = hit.point;
                Vector3 me = player.transform.position;
                float dist = Vector3.Distance(me, _point);
                Vector3 flatMe = me; flatMe.y = 0f;
                Vector3 flatPoint = _point; flatPoint.y = 0f;
                float across = Vector3.Distance(flatMe, flatPoint);
                // The ground distance is added only when the hit point is more than 1 m above or
                // below the player. A point 3 m up and 4 m away reads "5.0 m  (along the ground
                // 4.0 m)".
                string where = Mathf.Abs(_point.y - me.y) > 1f
                    ? string.Format("{0:0.0} m  (along the ground {1:0.0} m)", dist, across)
                    : string.Format("{0:0.0} m", dist);
                if (target != null)
                {
                    // target.GetRadius(), not the collider's bounds: a bounds
                    // radius counts the slope under a feet-point collider and
                    // so inflates with how steep the beast's terrain is.
                    float toCenter = Vector3.Distance(me, target.transform.position);
                    // Subtracts the character's radius, and stops at 0 when the player stands
                    // inside that radius.
                    float toEdge = Mathf.Max(0f, toCenter - target.GetRadius());
                    _text = string.Format("{0}: {1:0.0} m to its center, {2:0.0} m to its edge",
                        Localization.instance.Localize(target.m_name), toCenter, toEdge);
                }
                else _text = where;
                ShowMarker(_point);
            }
            if (_rings && _ringLines != null)
            {
                // Rings are re-laid every frame around where the player now stands.
                Vector3 c = player.transform.position + Vector3.up * 0.15f;
                for (int r = 0; r < _ringLines.Length; r++)
                {
                    float s = RingSizes[r];
                    for (int i = 0; i < 72; i++)
                    {
                        float ang = i / 72f * Mathf.PI * 2f;
                        Vector3 p = c + new Vector3(Mathf.Cos(ang) * s, 0f, Mathf.Sin(ang) * s);
                        float g;
                        // Where ZoneSystem reports a ground height, the point sits 0.15 m above
                        // it, so the rings follow slopes; otherwise the point keeps the player's
                        // height.
                        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out g)) p.y = g + 0.15f;
                        _ringLines[r].SetPosition(i, p);
                    }
                }
            }
        }

        private GameObject _marker;
        private void ShowMarker(Vector3 at)
        {
            if (_marker == null)
            {
                _marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // Without a collider the sphere is only visual and takes no part in physics or
                // raycasts.
                Destroy(_marker.GetComponent<Collider>());
                _marker.name = "ZallaRex_RangeMarker";
                _marker.transform.SetParent(transform, false);
                _marker.transform.localScale = Vector3.one * 0.25f;
                var r = _marker.GetComponent<Renderer>();
                r.material = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.85f, 0.3f, 0.9f) };
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            _marker.SetActive(true);
            _marker.transform.position = at;
        }

        private string _text = "";
        private GUIStyle _style, _shadow;
        private void OnGUI()
        {
            if (string.IsNullOrEmpty(_text) || Player.m_localPlayer == null) return;
            // Styles are made here because GUI.skin can only be read inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
                _style.normal.textColor = new Color(1f, 0.9f, 0.6f);
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            }
            // A 600 px box centred across the screen, starting 28 px below its middle. The shadow
            // copy is drawn 2 px down and right first, so the text sits on top of it.
            Rect r = new Rect(Screen.width / 2f - 300f, Screen.height / 2f + 28f, 600f, 40f);
            GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), _text, _shadow);
            GUI.Label(r, _text, _style);
        }

        private void OnDestroy()
        {
            // Removes the marker sphere along with the meter.
            if (_marker != null) Destroy(_marker);
        }
    }
}
