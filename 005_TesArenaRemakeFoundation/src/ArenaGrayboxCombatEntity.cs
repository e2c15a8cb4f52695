/*
 * Tracks one enemy's health and the result of its latest hit. TakeDamage, the class's one method,
 * lets an optional ArenaGrayboxEnemyBehavior on the same object reduce the damage, then clamps
 * health at zero. When health reaches zero it latches defeat, notifies the behavior and feedback
 * components, and disables this object's colliders.
 */
using UnityEngine;

namespace TesArenaRemake.Foundation
{
    public sealed class ArenaGrayboxCombatEntity : MonoBehaviour
    {
        public string Id = "";
        public string Source = "";
        public string Kind = "";
        public float MaxHealth = 30.0f;
        public float Health = 30.0f;
        public float ContactDamagePerSecond = 6.0f;
        public bool IsDefeated;
        public int HitCount;
        public float LastIncomingDamage;
        public float LastDamageTaken;
        public float LastDamagePreventedByWard;
        public bool LastDamageReducedByWard;
        public float LastHealthBeforeHit;
        public float LastHealthAfterHit;
        public float LastHealthFraction = 1.0f;
        public string LastCombatFeedbackKind = "";

        /// <summary>
        /// Ignores hits once defeated and ignores damage of zero or less, so HitCount and the Last*
        /// fields change only on accepted hits. Example with no behavior component: Health 30 and
        /// damage 12 give Health 18, LastHealthFraction 0.6 and EnemyHit. A further hit of 20
        /// clamps Health to 0 and sets EnemyDefeated.
        /// </summary>
        public void TakeDamage(float damage)
        {
            if (IsDefeated || damage <= 0.0f)
            {
                return;
            }

            LastIncomingDamage = damage;
            // Cleared before the optional lookup, so an object without a behavior component
            // reports zero ward prevention instead of a previous hit's value.
            LastDamagePreventedByWard = 0.0f;
            LastDamageReducedByWard = false;
            var damageAfterDefense = damage;
            var enemyBehavior = GetComponent<ArenaGrayboxEnemyBehavior>();
            if (enemyBehavior != null)
            {
                damageAfterDefense = enemyBehavior.ApplyDefensiveWardReduction(damage);
                LastDamagePreventedByWard = enemyBehavior.LastCasterWardDamagePrevented;
                LastDamageReducedByWard = LastDamagePreventedByWard > 0.0f;
            }

            LastHealthBeforeHit = Health;
            LastDamageTaken = damageAfterDefense;
            HitCount += 1;
            Health = Mathf.Max(0.0f, Health - damageAfterDefense);
            LastHealthAfterHit = Health;
            // A MaxHealth of zero or less gives a fraction of 0 instead of dividing by it.
            LastHealthFraction = MaxHealth <= 0.0f ? 0.0f : Health / MaxHealth;

            if (Health <= 0.0f)
            {
                IsDefeated = true;
                LastCombatFeedbackKind = "EnemyDefeated";
                GetComponent<ArenaGrayboxEnemyBehavior>()?.MarkDefeated();
                GetComponent<ArenaGrayboxInSceneFeedbackState>()?.MarkDefeated();
                // Trigger colliders are disabled too, since this loop covers every collider on the
                // object.
                foreach (Collider collider in GetComponents<Collider>())
                {
                    collider.enabled = false;
                }
                return;
            }

            LastCombatFeedbackKind = "EnemyHit";
            GetComponent<ArenaGrayboxInSceneFeedbackState>()?.MarkHit();
        }
    }
}
