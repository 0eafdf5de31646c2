/*
 * Makes listed sea monsters leave a damaging boiling patch on the water while they chase a target,
 * and lets that patch damage ships too. Build looks up each listed prefab and records its
 * strongest default attack as a base damage. Tick, run per monster AI at a configured interval,
 * checks movement since its last run. It then announces a damage pool at sea level through
 * ElderPoolFx and starts the Boats coroutine. Boats hits each ship within the radius once a second
 * for the pool's duration.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ZallaRex
{
    internal static class BoilingWakeFx
    {
        /// <summary>
        /// Per-AI state: whether the prefab is listed, the next time Tick may act, and the position
        /// at its last run, used for movement checks.
        /// </summary>
        private sealed class State { public bool On; public float Next; public Vector3 Last; }
        private static readonly ConditionalWeakTable<MonsterAI, State> _state =
            new ConditionalWeakTable<MonsterAI, State>();
        /// <summary>
        /// Listed prefab names, parsed once on the first call to Who and not reread.
        /// </summary>
        private static HashSet<string> _who;
        private static HashSet<string> Who()
        {
            if (_who == null)
            {
                _who = new HashSet<string>();
                foreach (string n in (MonsterAbilities.BoilingMonsters?.Value ?? "BonemawSerpent").Split(','))
                    if (n.Trim().Length > 0) _who.Add(n.Trim());
            }
            return _who;
        }

        /// <summary>
        /// find maps a prefab name to its prefab object or null. Until this has run, every monster
        /// in Tick falls back to a base of 150.
        /// </summary>
        internal static void Build(System.Func<string, GameObject> find, Transform container)
        {
            foreach (string kind in Who())
            {
                // The largest total damage among the monster's default items;
                // 150 for one without any.
                Humanoid h = find(kind)?.GetComponent<Humanoid>();
                float bite = 0f;
                if (h?.m_defaultItems != null)
                    foreach (GameObject it in h.m_defaultItems)
                    {
                        ItemDrop.ItemData.SharedData s =
                            it != null ? it.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                        if (s != null) bite = Mathf.Max(bite, s.m_damages.GetTotalDamage());
                    }
                // A prefab that cannot be found, or has no damaging items, also gets 150.
                _bite[kind] = bite > 0f ? bite : 150f;
            }
        }

        internal static void Tick(MonsterAI ai)
        {
            if (MonsterAbilities.BoilingWake == null || !MonsterAbilities.BoilingWake.Value) return;
            // State is built on first sight. Last starts at the current position, so the first run
            // cannot count as movement.
            State st = _state.GetValue(ai, _ => new State
            {
                On = Who().Contains(Utils.GetPrefabName(ai.gameObject)),
                Last = ai.transform.position
            });
            if (!st.On || Time.time < st.Next) return;
            // The interval is clamped to at least 0.2 seconds.
            st.Next = Time.time + Mathf.Max(0.2f, MonsterAbilities.BoilingEvery.Value);

            Character c = ai.GetComponent<Character>();
            Vector3 now = c != null ? c.transform.position : st.Last;
            // Moving more than one metre since the previous run counts as travelling; with a 1 s
            // interval that is about 1 m/s.
            bool moved = Vector3.Distance(now, st.Last) > 1f;
            // Last is updated before the checks below, so distance is always measured from the
            // previous run, even when that run returned early.
            st.Last = now;

            // A monster swimming with nothing to fight leaves no wake.
            if (c == null || c.IsDead() || c.IsTamed() || !moved || ai.GetTargetCreature() == null) return;
            if (MonsterControl.Stars(c) < MonsterAbilities.BoilingLevel.Value) return;

            // The pool sits on the sea surface under the monster; 30 is used when there is no
            // ZoneSystem.
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            Vector3 at = new Vector3(now.x, sea, now.z);
            float bite;
            float baseDmg = _bite.TryGetValue(Utils.GetPrefabName(c.gameObject), out bite) ? bite : 150f;
            // With a bite of 150, a multiplier of 1.2 from DamageMult and BoilingPct at 20, the
            // pool deals 150 * 1.2 * 20 / 100 = 36.
            float dmg = baseDmg
                      * MonsterControl.DamageMult(c, baseDmg)
                      * Mathf.Max(0f, MonsterAbilities.BoilingPct.Value) / 100f;
            float radius = Mathf.Max(0.5f, MonsterAbilities.BoilingRadius.Value);
            float secs = Mathf.Max(0.5f, MonsterAbilities.BoilingTime.Value);

            ElderPoolFx.Announce(at, radius, secs, dmg, c.GetZDOID(), 8);
            // Runs on the plugin instance so the ship damage continues after this call returns.
            Plugin.Instance.StartCoroutine(Boats(at, radius, secs, c.GetZDOID()));
        }

        /// <summary>
        /// Time each ship's WearNTear was last hit, so overlapping wakes hit it at most once every
        /// 0.9 seconds.
        /// </summary>
        private static readonly ConditionalWeakTable<WearNTear, float[]> _boiled =
            new ConditionalWeakTable<WearNTear, float[]>();
        /// <summary>
        /// Base damage per prefab name, filled by Build.
        /// </summary>
        private static readonly Dictionary<string, float> _bite = new Dictionary<string, float>();
        private static IEnumerator Boats(Vector3 at, float radius, float secs, ZDOID from)
        {
            float end = Time.time + secs;
            while (Time.time < end)
            {
                // The wait comes first and the check follows it. With secs at 3, hits land at
                // about 1, 2 and 3 seconds.
                yield return new WaitForSeconds(1f);
                // Ensures a ship with several colliders in the sphere is hit once per pass.
                HashSet<WearNTear> got = new HashSet<WearNTear>();
                foreach (Collider col in Physics.OverlapSphere(at, radius))
                {
                    Ship ship = col != null ? col.GetComponentInParent<Ship>() : null;
                    WearNTear wnt = ship != null ? ship.GetComponent<WearNTear>() : null;
                    if (wnt == null || !got.Add(wnt)) continue;
                    float[] boiledAt;
                    if (_boiled.TryGetValue(wnt, out boiledAt) && Time.time - boiledAt[0] < 0.9f) continue;
                    // The table entry is created on a ship's first hit and reused afterwards.
                    if (boiledAt == null) _boiled.Add(wnt, boiledAt = new float[1]);
                    boiledAt[0] = Time.time;

                    HitData hit = new HitData();
                    // Damage is a percentage of the piece's m_health field: at BoilingBoat 10 and
                    // m_health 1000, each hit deals 100.
                    hit.m_damage.m_damage = wnt.m_health * Mathf.Max(0f, MonsterAbilities.BoilingBoat.Value) / 100f;
                    hit.m_point = ship.transform.position;
                    // A high tool tier, so a minimum tier on the piece does not block the hit.
                    hit.m_toolTier = 100;
                    if (!from.IsNone()) hit.m_attacker = from;
                    // An exception from one ship is swallowed so the remaining ships are still
                    // hit.
                    try { wnt.Damage(hit); } catch { }
                }
            }
        }
    }
}
