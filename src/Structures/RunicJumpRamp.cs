/*
 * Keeps static registries of every live ramp so other code can turn a hit collider into its ramp
 * without a component search. Awake registers the ramp and all its child colliders, and OnDestroy
 * removes the same entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UllrSkiAndSnowboard.Structures
{
    public class RunicJumpRamp : MonoBehaviour
    {
        public static readonly HashSet<RunicJumpRamp> ActiveRamps = new HashSet<RunicJumpRamp>();
        private static readonly Dictionary<int, RunicJumpRamp> ColliderLookup = new Dictionary<int, RunicJumpRamp>();

        private Collider[] _colliders;

        private void Awake()
        {
            // Passing true also collects colliders on inactive children, so they resolve to this
            // ramp as well.
            _colliders = GetComponentsInChildren<Collider>(true);
            ActiveRamps.Add(this);
            if (_colliders != null)
            {
                foreach (var collider in _colliders)
                {
                    if (collider != null) ColliderLookup[collider.GetInstanceID()] = this;
                }
            }
        }

        private void OnDestroy()
        {
            ActiveRamps.Remove(this);
            if (_colliders != null)
            {
                foreach (var collider in _colliders)
                {
                    if (collider != null) ColliderLookup.Remove(collider.GetInstanceID());
                }
            }
        }

        public static bool TryGetRamp(Collider col, out RunicJumpRamp ramp)
        {
            if (col == null)
            {
                ramp = null;
                return false;
            }
            // The ramp != null test rejects a dictionary entry whose ramp Unity has already
            // destroyed, because Unity's overloaded equality treats destroyed objects as null.
            return ColliderLookup.TryGetValue(col.GetInstanceID(), out ramp) && ramp != null;
        }
    }
}
