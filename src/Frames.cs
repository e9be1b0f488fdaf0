using UnityEngine;

namespace DvergrSorter
{
    // Converts positions between world space and the frame of the root object a
    // component stands under (null frame means the world itself).
    internal static class Frames
    {
        // The root a component stands under, or null for the world.
        internal static Transform Of(Component c)
        {
            // A destroyed or missing component has no frame, which callers treat as world space.
            if (c == null) return null;
            Transform t = c.transform.root;
            // An object that is its own root has no parent to move with, so it is placed in world
            // space.
            return t != c.transform ? t : null;
        }

        internal static Vector3 ToLocal(Transform frame, Vector3 world)
        {
            if (frame == null) return world;
            // Undoes the frame's position first, then its rotation, the reverse order of ToWorld,
            // so ToWorld(f, ToLocal(f, p)) gives back p.
            return Quaternion.Inverse(frame.rotation) * (world - frame.position);
        }

        internal static Vector3 ToWorld(Transform frame, Vector3 local)
        {
            if (frame == null) return local;
            return frame.position + frame.rotation * local;
        }
    }
}
