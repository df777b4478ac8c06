/*
 * Keeps static registries of every live ramp and of each child collider, inactive ones included,
 * mapped back to its ramp. Awake fills both and OnDestroy removes the same entries, so TryGetRamp
 * can resolve a collider hit to its ramp with one dictionary lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UllrSkiAndSnowboard.Structures
{
    public class RunicJumpRamp : MonoBehaviour
    {
        public static readonly HashSet<RunicJumpRamp> ActiveRamps = new HashSet<RunicJumpRamp>();
        /// <summary>
        /// Keyed by collider instance ID. If two ramps register the same collider, the later Awake
        /// wins, and either ramp's OnDestroy removes the entry.
        /// </summary>
        private static readonly Dictionary<int, RunicJumpRamp> ColliderLookup = new Dictionary<int, RunicJumpRamp>();
        private Collider[] _colliders;

        private void Awake()
        {
            _colliders = GetComponentsInChildren<Collider>(true);
            ActiveRamps.Add(this);
            if (_colliders != null)
            {
                foreach (Collider col in _colliders)
                {
                    if (col != null)
                    {
                        ColliderLookup[col.GetInstanceID()] = this;
                    }
                }
            }
        }

        private void OnDestroy()
        {
            ActiveRamps.Remove(this);
            if (_colliders != null)
            {
                foreach (Collider col in _colliders)
                {
                    if (col != null)
                    {
                        ColliderLookup.Remove(col.GetInstanceID());
                    }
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
            // The Unity null check on ramp makes a destroyed ramp whose entry is still present
            // report false.
            return ColliderLookup.TryGetValue(col.GetInstanceID(), out ramp) && ramp != null;
        }
    }
}
