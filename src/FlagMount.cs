/*
 * Holds a flag's hoist and fly points plus a scale.
 */
using UnityEngine;

namespace NeonRain
{
    public struct FlagMount
    {
        public Vector3 Hoist;
        public Vector3 Fly;
        public float Scale;
    }
}
