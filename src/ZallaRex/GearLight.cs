/*
 * Gives each player a warm point light whose range comes from a float on the player's ZDO, so
 * every client that sees the player draws the same light. The Player.Awake patch attaches the
 * light component once per player and registers the player with GearStats. Each of the two steps
 * has its own try block, so a failure in one does not stop the other.
 */
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// Aglow: a light above the player, sized by a value on the player's ZDO, so everyone nearby
// sees it too.
internal sealed class GearLight : MonoBehaviour
{
    private ZNetView _nv;
    private Light _light;
    private float _next;

    private void Awake()
    {
        _nv = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (Time.time < _next)
        {
            return;
        }
        // The ZDO is read at most twice a second (every 0.5 s of game time), not every frame.
        _next = Time.time + 0.5f;

        float range = 0f;
        try
        {
            if (_nv != null && _nv.IsValid())
            {
                range = _nv.GetZDO().GetFloat("zallarex_gear_light", 0f);
            }
        }
        catch
        {
            // Loading.
        }

        // A missing or zero value hides the light but keeps its object, so it can be switched back
        // on later without being rebuilt.
        if (range <= 0f)
        {
            if (_light != null)
            {
                _light.enabled = false;
            }
            return;
        }

        // The child object is built only the first time a positive range appears. It sits 1.9
        // units above the player's origin and casts no shadows.
        if (_light == null)
        {
            var go = new GameObject("ZallaRex_GearLight");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 1.9f, 0f);
            _light = go.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(1f, 0.9f, 0.75f);
            _light.shadows = LightShadows.None;
        }
        _light.enabled = true;
        _light.range = range;
        // Intensity grows with range and stops growing at 12. A range of 6 gives Lerp(0.6, 1.4,
        // 0.5) = 1.0, and a range of 12 or more gives 1.4.
        _light.intensity = Mathf.Lerp(0.6f, 1.4f, Mathf.Clamp01(range / 12f));
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
internal static class GearLightPatch
{
    private static void Postfix(Player __instance)
    {
        try
        {
            if (__instance.GetComponent<GearLight>() == null)
            {
                __instance.gameObject.AddComponent<GearLight>();
            }
        }
        catch
        {
            // Cosmetic.
        }
        try
        {
            GearStats.RegisterRecall(__instance);
        }
        catch
        {
            // A ZDO registration that misfires mustn't keep a player from spawning.
        }
    }
}
