// Stand-in for the Unity engine: only the members the plug-in and its host call.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> live = new List<Object>();
        private bool destroyed;

        public Object() { live.Add(this); }

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            live.Remove(obj);
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return live.FindAll(type.IsInstanceOfType).ToArray();
        }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aMissing = ReferenceEquals(a, null) || a.destroyed;
            bool bMissing = ReferenceEquals(b, null) || b.destroyed;
            return aMissing || bMissing ? aMissing && bMissing : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
    }

    public class MonoBehaviour : Object { }

    public sealed class WaitForSeconds
    {
        /// <summary>Read by whoever runs the coroutine, as the engine reads it.</summary>
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { length = (float)lengthSamples / frequency };
        }
    }
}
