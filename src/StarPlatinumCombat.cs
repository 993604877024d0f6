/*
 * Turns one stand punch into damage: ShovelForce finds the game's shovel hit force, GetAimRay and
 * a raycast choose where the blow lands, and Strike hits every live enemy, and optionally other
 * players, inside a sphere there. The caller passes a dictionary kept between strikes, in which
 * Strike banks each target's leftover fractional force so small multipliers add up to whole
 * integer hits. GetAimPitch separately reads the owner's camera pitch as a signed angle.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using UnityEngine;

namespace StarPlatinumMod {
    public static class StarPlatinumCombat {
        /// <summary>
        /// Zero means not found yet; only a positive force is stored, so while lookups fail each
        /// call searches again and returns the config fallback.
        /// </summary>
        static float cachedShovelForce;

        // Сила удара реальной лопаты
        public static float ShovelForce() {
            if (cachedShovelForce > 0f) return cachedShovelForce;
            StartOfRound s = StartOfRound.Instance;
            if (s != null && s.allItemsList != null && s.allItemsList.itemsList != null) {
                foreach (Item item in s.allItemsList.itemsList) {
                    if (item == null || item.spawnPrefab == null) continue;
                    Shovel sh = item.spawnPrefab.GetComponent<Shovel>();
                    if (sh != null && sh.shovelHitForce > 0) {
                        cachedShovelForce = sh.shovelHitForce;
                        Plugin.Log.LogInfo("Сила удара лопатой из игры: " + cachedShovelForce);
                        return cachedShovelForce;
                    }
                }
            }
            return StarPlatinumConfig.ShovelForceFallback.Value;
        }

        public static float GetAimPitch(PlayerControllerB owner) {
            if (owner == null || owner.gameplayCamera == null) return 0f;
            // eulerAngles.x runs 0 to 360; DeltaAngle maps 350 to -10, then the result is clamped
            // to ±85.
            return Mathf.Clamp(Mathf.DeltaAngle(0f, owner.gameplayCamera.transform.eulerAngles.x), -85f, 85f);
        }

        // Локальный луч из центра экрана владельца.
        static Ray GetAimRay(PlayerControllerB owner, StarPlatinumStand stand) {
            if (owner != null && owner.gameplayCamera != null)
                return owner.gameplayCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            return new Ray(stand.transform.position + Vector3.up * 1.2f, stand.transform.forward);
        }

        // Наносит силу (Shovel force * множитель), накапливая дроби для целочисленных Hit()
        public static bool Strike(PlayerControllerB owner, StarPlatinumStand stand, float multiplier,
                                  Dictionary<object, float> acc) {
            if (owner == null || stand == null) return false;
            Ray aimRay = GetAimRay(owner, stand);
            Vector3 origin = aimRay.origin;
            Vector3 dir = aimRay.direction.normalized;

            // Reach includes the sphere radius: defaults give 2.2 + 1.5 = 3.7 m, never below 0.5
            // m.
            float hitRange = Mathf.Max(0.5f, StarPlatinumConfig.HitRange.Value + StarPlatinumConfig.HitRadius.Value);
            // Та же логика, что у Shovel.SwingShovel: если луч обзора встретил коллайдер
            // другого игрока или стену, удар и радиус поиска пересаживаются в эту точку.
            Vector3 hitCenter = origin + dir * hitRange;
            RaycastHit aimHit;
            // Tests all layers including triggers; a hit on the owner's own collider keeps full
            // reach, while any other hit, wall or player, pulls the centre back to the contact
            // point.
            if (Physics.Raycast(aimRay, out aimHit, hitRange, -1, QueryTriggerInteraction.Collide))
            {
                PlayerControllerB hitPlayer = aimHit.collider != null
                    ? aimHit.collider.GetComponentInParent<PlayerControllerB>()
                    : null;
                if (hitPlayer != owner) hitCenter = aimHit.point;
            }

            Collider[] cols = Physics.OverlapSphere(hitCenter, StarPlatinumConfig.HitRadius.Value, -1, QueryTriggerInteraction.Collide);
            float force = ShovelForce() * multiplier;
            HashSet<object> struck = new HashSet<object>();
            bool any = false;

            foreach (Collider col in cols) {
                if (col == null) continue;
                object key;
                IHittable target;
                EnemyAICollisionDetect ecol = col.GetComponent<EnemyAICollisionDetect>();
                if (ecol != null && ecol.mainScript != null) {
                    if (ecol.mainScript.isEnemyDead) continue;
                    // Keyed by the enemy script, so an enemy with several colliders is struck once
                    // per call and keeps one fractional balance.
                    key = ecol.mainScript;
                    target = ecol;
                } else if (StarPlatinumConfig.HitPlayers.Value) {
                    PlayerControllerB p = col.GetComponentInParent<PlayerControllerB>();
                    if (p == null || p == owner || !p.isPlayerControlled || p.isPlayerDead) continue;
                    key = p;
                    target = p;
                } else continue;

                if (!struck.Add(key)) continue; // одна цель одним ударом серии
                float v;
                acc.TryGetValue(key, out v);
                v += force;
                // With force 1 and multiplier 0.5: v = 0.5, no hit, 0.5 banked; next strike v =
                // 1.0, one hit, 0 banked. The epsilon lets float sums like 0.99999 count as 1.
                int whole = Mathf.FloorToInt(v + 0.0001f);
                acc[key] = v - whole;
                if (whole > 0) {
                    target.Hit(whole, dir, owner, true, 1);
                    any = true;
                }
            }
            // True only if some Hit call was made; a strike that only banked fractions returns
            // false.
            return any;
        }
    }
}
