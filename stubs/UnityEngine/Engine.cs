// Stand-in for the Unity engine (not Unity's code): objects, components and the host's frame loop,
// with only the members that this project calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine {
    public class Object {
        public string name;
        internal bool destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object other && this == other; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
    }

    public class Component : Object {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component {
        public void StartCoroutine(IEnumerator routine) { Host.StartCoroutine(routine); }
    }

    public class GameObject : Object {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : MonoBehaviour, new() {
            T c = new T();
            c.name = name;
            c.gameObject = this;
            components.Add(c);
            Host.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component {
            foreach (Component c in components) if (c is T t) return t;
            return null;
        }
    }

    public class WaitForSeconds {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>
    /// The host's frame loop. Run plays frames in real time until Application.Quit; tests call
    /// Step with the seconds a frame takes, so waits cost no real time.
    /// </summary>
    public static class Host {
        private static double time;
        private static long frame;
        internal static bool quitRequested;
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> notStarted = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<IEnumerator, Func<bool>>> routines =
            new List<KeyValuePair<IEnumerator, Func<bool>>>();

        internal static void Add(MonoBehaviour b) {
            behaviours.Add(b);
            notStarted.Add(b);
            Invoke(b, "Awake");
        }

        // Runs the routine to its first yield at once, then resumes it in a later frame once its
        // wait is over.
        internal static void StartCoroutine(IEnumerator routine) {
            try {
                if (!routine.MoveNext()) return;
            } catch (Exception e) {
                Debug.LogError(e);
                return;
            }
            object y = routine.Current;
            double until = time + (y is WaitForSeconds w ? w.seconds : 0);
            long started = frame;
            Func<bool> ready = y is WWW www ? () => www.isDone : () => frame > started && time >= until;
            routines.Add(new KeyValuePair<IEnumerator, Func<bool>>(routine, ready));
        }

        /// <summary>Plays one frame; false once the app has quit.</summary>
        public static bool Step(float seconds) {
            if (quitRequested) {
                Stop();
                return false;
            }
            time += seconds;
            frame++;
            foreach (MonoBehaviour b in notStarted.ToArray()) {
                notStarted.Remove(b);
                if (Invoke(b, "Start") is IEnumerator routine) StartCoroutine(routine);
            }
            foreach (MonoBehaviour b in behaviours.ToArray()) Invoke(b, "Update");
            foreach (var r in routines.ToArray()) {
                if (!r.Value()) continue;
                routines.Remove(r);
                StartCoroutine(r.Key);
            }
            return true;
        }

        public static void Run() {
            Stopwatch clock = Stopwatch.StartNew();
            double last = 0, now;
            while (Step((float)((now = clock.Elapsed.TotalSeconds) - last))) {
                last = now;
                Thread.Sleep(15);
            }
        }

        /// <summary>Destroys every component (OnDestroy) and clears the loop for a new start.</summary>
        public static void Stop() {
            foreach (MonoBehaviour b in behaviours.ToArray()) {
                Invoke(b, "OnDestroy");
                b.destroyed = true;
            }
            behaviours.Clear();
            notStarted.Clear();
            routines.Clear();
            quitRequested = false;
        }

        private static object Invoke(MonoBehaviour b, string method) {
            MethodInfo m = b.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try {
                return m == null ? null : m.Invoke(b, null);
            } catch (TargetInvocationException e) {
                Debug.LogError(e.InnerException);
                return null;
            }
        }
    }
}
