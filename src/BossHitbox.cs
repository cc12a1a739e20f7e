/*
 * Builds a trigger capsule under an enemy's Rigidbody. Every LateUpdate it then moves that capsule
 * so it stands upright on a tracked model transform.
 */
using UnityEngine;

namespace SukunaMod
{
    // A trigger capsule on the boss's Rigidbody that follows the visible model, so grabs
    // and hits find the body where it is drawn.
    internal sealed class BossHitbox : MonoBehaviour
    {
        private Transform follow;
        private float lift;

        internal static void Add(Enemy enemy, Transform model, float height, float radius)
        {
            if (!enemy || !enemy.HasRigidbody || !enemy.Rigidbody || !model)
            {
                return;
            }
            // The new object takes the layer of the first collider found under the Rigidbody,
            // inactive ones included, and uses the PhysGrabObject layer when there is none.
            Collider existing = enemy.Rigidbody.GetComponentInChildren<Collider>(true);
            GameObject box = new GameObject("Boss Body Hitbox")
            {
                layer = existing ? existing.gameObject.layer : LayerMask.NameToLayer("PhysGrabObject"),
                tag = "Phys Grab Object"
            };
            box.transform.SetParent(enemy.Rigidbody.transform, false);
            CapsuleCollider capsule = box.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            // Direction 1 lays the capsule along its local Y axis. With lift set to half the
            // height, the capsule's bottom sits at the model's position.
            capsule.direction = 1;
            capsule.height = height;
            capsule.radius = radius;
            BossHitbox hitbox = box.AddComponent<BossHitbox>();
            hitbox.follow = model;
            hitbox.lift = height * 0.5f;
        }

        private void LateUpdate()
        {
            if (!follow)
            {
                return;
            }
            // Rotation is reset to identity every frame, so the capsule stays upright whatever the
            // Rigidbody's orientation.
            transform.SetPositionAndRotation(follow.position + Vector3.up * lift, Quaternion.identity);
        }
    }
}
