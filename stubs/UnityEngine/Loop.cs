// Stand-in for the engine's player loop, Time, coroutines, logging, Application / SystemInfo / QualitySettings and
// the small engine attributes, enums and exceptions. EngineLoop is the host side's entry to run frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Host side: runs engine frames.
    public static class EngineLoop
    {
        // Length of one frame in unscaled seconds.
        public static float DeltaTime = 1f / 60f;
        internal static readonly List<Coroutine> s_routines = new List<Coroutine>();
        private static readonly List<(Object obj, float due)> s_destroys = new List<(Object, float)>();
        internal static bool s_inFrame;

        internal static void DestroyLater(Object obj, float due) { if (obj) s_destroys.Add((obj, due)); }

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) RunFrame(); }

        // Start, FixedUpdate, Update, LateUpdate, camera callbacks, coroutines, delayed destroys; then Time advances.
        public static void RunFrame()
        {
            s_inFrame = true;
            try
            {
                MonoBehaviour[] behaviours = MonoBehaviour.s_all.ToArray();
                // Each message reaches every behaviour once a frame, so FixedUpdate runs exactly
                // once, before Update, at the frame's DeltaTime. Unity runs FixedUpdate zero or
                // more times a frame on its own fixed timestep.
                foreach (string message in new[] { "Start", "FixedUpdate", "Update", "LateUpdate" })
                    foreach (MonoBehaviour b in behaviours) b.Tick(message);
                foreach (Camera camera in Camera.s_cameras.Where(c => c.m_running).OrderBy(c => c.depth).ToArray())
                {
                    Call(Camera.onPreCull, camera);
                    Call(Camera.onPreRender, camera);
                    Call(Camera.onPostRender, camera);
                }
                // Coroutines resume here after LateUpdate and the camera callbacks. In Unity,
                // coroutines that yield null resume after Update and before LateUpdate.
                foreach (Coroutine routine in s_routines.ToArray()) routine.Step();
                s_routines.RemoveAll(r => r.m_done);
                foreach (var pending in s_destroys.Where(d => d.due <= Time.time).ToArray())
                {
                    s_destroys.Remove(pending);
                    Object.Destroy(pending.obj);
                }
            }
            finally { s_inFrame = false; }
            Time.unscaledDeltaTime = DeltaTime;
            Time.deltaTime = DeltaTime * Time.timeScale;
            Time.unscaledTime += DeltaTime;
            Time.time += Time.deltaTime;
            Time.frameCount++;
        }

        private static void Call(Camera.CameraCallback callback, Camera camera)
        {
            try { callback?.Invoke(camera); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    public class YieldInstruction { }

    // A running coroutine: a stack of enumerators (a yielded IEnumerator runs nested), resumed once a frame.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        private readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        private readonly int m_frame;
        private object m_wait;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
            m_frame = EngineLoop.s_inFrame ? Time.frameCount : -1;
        }

        internal void Step()
        {
            if (m_done || m_frame == Time.frameCount) return;
            if (!m_owner || !m_owner.m_go.activeInHierarchy) { m_done = true; return; }
            // Any other yielded value, including a YieldInstruction, resumes on the next frame.
            // Unity honours timed waits such as WaitForSeconds.
            if (m_wait is Coroutine other && !other.m_done) return;
            Advance();
        }

        internal void Advance()
        {
            while (m_stack.Count > 0 && !m_done)
            {
                IEnumerator top = m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return; }
                if (!more) { m_stack.Pop(); continue; }
                m_wait = top.Current;
                if (m_wait is IEnumerator nested) { m_stack.Push(nested); continue; }
                return;
            }
            m_done = true;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.Error.WriteLine(text);
            Application.Raise(text, (message as Exception)?.StackTrace ?? "", type);
        }
    }

    public class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
        // A client with a graphics device, focused, not in batch mode; the host may change these.
        public static bool isBatchMode { get; set; }
        public static bool isFocused { get; set; } = true;
    }

    public class SystemInfo
    {
        /// <summary>
        /// This can be set here and defaults to Vulkan. In Unity the property is read-only and
        /// reports the graphics device actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }

    public class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class UnityException : SystemException
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    public class MissingReferenceException : SystemException
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
