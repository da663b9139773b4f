// Stand-in for the Unity engine's player loop and Time: the host runs frames one by one; each frame active
// behaviours get Start once, then Update and LateUpdate (private messages found by reflection), then the
// objects destroyed during the frame go.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    // What the host calls to run the game: one call is one frame.
    public static class HostLoop
    {
        // Where exceptions thrown by behaviours go (the loop goes on, as in the engine).
        public static Action<Exception> OnError = e => Console.Error.WriteLine(e);

        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            HostInput.BeginFrame();

            var behaviours = Object.Live.OfType<MonoBehaviour>().ToArray();
            foreach (var b in behaviours)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; PlayerLoop.Send(b, "Start"); }
            foreach (var b in behaviours)
                if (b.started && b.isActiveAndEnabled) PlayerLoop.Send(b, "Update");
            foreach (var b in behaviours)
                if (b.started && b.isActiveAndEnabled) PlayerLoop.Send(b, "LateUpdate");

            Object.FlushDestroyed();
        }

        public static void RunFrames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) RunFrame(deltaTime);
        }
    }

    internal static class PlayerLoop
    {
        private static readonly Dictionary<(System.Type, string), MethodInfo> Messages = new();

        // Calls a parameterless message method (of any visibility, declared anywhere up the type chain) if there is one.
        internal static void Send(Behaviour b, string message)
        {
            var type = b.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { HostLoop.OnError?.Invoke(e.InnerException ?? e); }
        }
    }
}
