/*
 * Lets grabbable items pass under a cart's basket. A box overlap, run every 0.04 s of fixed time,
 * and the trigger callbacks all feed nearby colliders into one routine. That routine turns off
 * collision between an item and the support colliders the first time the item is seen. It also
 * turns off collision with the basket shell while the item's center of mass sits below a local
 * height. Each below-basket item is timestamped, and FixedUpdate restores its basket collision
 * once it goes unseen for over 0.16 s or is destroyed. Nothing runs until supports are given
 * through Configure or AddSupports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShopCartMod
{
    internal sealed class ShoppingCartUndercarriagePassThrough : MonoBehaviour
    {
        [SerializeField] private Collider[] _supports;
        private Collider[] _basketShell;
        private PhysGrabObject _owner;
        /// <summary>
        /// Instance IDs of items whose colliders already ignore the supports; entries are never
        /// removed, so the supports stay ignored for those items.
        /// </summary>
        private readonly HashSet<int> _supportsIgnored = new HashSet<int>();
        /// <summary>
        /// Items currently ignoring the basket shell, mapped to the last fixed time each was seen
        /// below it.
        /// </summary>
        private readonly Dictionary<PhysGrabObject, float> _belowItems = new Dictionary<PhysGrabObject, float>();
        /// <summary>
        /// Reused buffer for the overlap query, so at most 48 colliders are handled per scan.
        /// </summary>
        private readonly Collider[] _nearby = new Collider[48];
        private readonly List<PhysGrabObject> _restoreBuffer = new List<PhysGrabObject>();
        private float _nextScan;

        internal void Configure(Collider[] supports)
        {
            _supports = supports;
        }

        internal void AddSupports(Collider[] supports)
        {
            if (supports == null || supports.Length == 0)
                return;
            // Appends rather than replaces, e.g. 2 existing supports plus 3 new ones give 5.
            _supports = _supports == null ? supports : _supports.Concat(supports).ToArray();
        }

        private void Start()
        {
            _owner = GetComponentInParent<PhysGrabObject>();
            _basketShell = GetComponentsInChildren<Collider>(true)
                .Where(c => c != null && c.gameObject.name.StartsWith("Basket ", StringComparison.Ordinal))
                .ToArray();
        }

        private void FixedUpdate()
        {
            if (_supports == null || Time.fixedTime < _nextScan)
                return;
            _nextScan = Time.fixedTime + 0.04f;

            var itemLayer = LayerMask.NameToLayer("PhysGrabObject");
            // Falls back to every layer when the named layer does not exist.
            var layerMask = itemLayer >= 0 ? (1 << itemLayer) : ~0;

            var count = Physics.OverlapBoxNonAlloc(
                transform.TransformPoint(new Vector3(0f, 0.2f, 0.01f)),
                new Vector3(0.76f, 0.26f, 0.78f),
                _nearby,
                transform.rotation,
                layerMask,
                QueryTriggerInteraction.Ignore);

            for (var i = 0; i < count; i++)
            {
                var candidate = _nearby[i];
                // Clears the slot so the buffer keeps no reference after the scan.
                _nearby[i] = null;
                ProcessNearbyItem(candidate);
            }

            // Expired items are gathered first because RestoreBasketCollision removes dictionary
            // entries, which cannot happen while the dictionary is being enumerated.
            _restoreBuffer.Clear();
            foreach (var belowItem in _belowItems)
            {
                // E.g. an item last seen at 10.00 is restored at 10.20, since the gap of 0.20
                // exceeds 0.16.
                if (belowItem.Key == null || Time.fixedTime - belowItem.Value > 0.16f)
                    _restoreBuffer.Add(belowItem.Key);
            }
            foreach (var expired in _restoreBuffer)
                RestoreBasketCollision(expired);
        }

        private void OnTriggerEnter(Collider other) => ProcessNearbyItem(other);
        private void OnTriggerStay(Collider other) => ProcessNearbyItem(other);

        private void ProcessNearbyItem(Collider candidate)
        {
            if (candidate == null || _supports == null)
                return;

            var physical = candidate.GetComponentInParent<PhysGrabObject>();
            if (!IsRealItem(physical))
                return;

            var itemColliders = physical.GetComponentsInChildren<Collider>(true);
            if (_supportsIgnored.Add(physical.GetInstanceID()))
                SetCollisionState(_supports, itemColliders, true);

            var body = physical.GetComponent<Rigidbody>();
            var center = body != null ? body.worldCenterOfMass : candidate.bounds.center;
            // The test uses the cart's local space, so the 0.43 threshold follows the cart's
            // rotation and scale.
            var belowBasket = transform.InverseTransformPoint(center).y < 0.43f;

            if (!belowBasket)
            {
                RestoreBasketCollision(physical);
                return;
            }

            // Only the first sighting changes collision; later sightings just refresh the
            // timestamp that keeps the item from expiring.
            if (!_belowItems.ContainsKey(physical))
                SetCollisionState(_basketShell, itemColliders, true);
            _belowItems[physical] = Time.fixedTime;
        }

        private bool IsRealItem(PhysGrabObject physical)
        {
            // Skips the cart itself and any other cart; only objects with ItemAttributes on
            // themselves or a child count as items.
            if (physical == null || physical == _owner || physical.GetComponent<PhysGrabCart>() != null)
                return false;
            var attributes = physical.GetComponent<ItemAttributes>();
            if (attributes == null)
                attributes = physical.GetComponentInChildren<ItemAttributes>(true);
            return attributes != null;
        }

        private void RestoreBasketCollision(PhysGrabObject physical)
        {
            // A destroyed item compares equal to null under Unity's equality, so its entry is
            // dropped without touching its colliders.
            if (physical == null)
            {
                _belowItems.Remove(physical);
                return;
            }
            // Items not in the map already collide with the basket, so there is nothing to undo.
            if (!_belowItems.Remove(physical))
                return;
            SetCollisionState(_basketShell, physical.GetComponentsInChildren<Collider>(true), false);
        }

        /// <summary>
        /// Applies the state to every pairing of cart and item colliders, skipping null arrays and
        /// null entries.
        /// </summary>
        private static void SetCollisionState(Collider[] cartColliders, Collider[] itemColliders, bool ignore)
        {
            if (cartColliders == null || itemColliders == null)
                return;
            foreach (var cartCollider in cartColliders)
            foreach (var itemCollider in itemColliders)
            {
                if (cartCollider != null && itemCollider != null)
                    Physics.IgnoreCollision(cartCollider, itemCollider, ignore);
            }
        }
    }
}
