// Stand-in for the rest of the engine the mod touches: UI Button and UnityEvent, audio, particles, lights, animator,
// TextMeshPro's font asset and text, Unity.Collections' NativeArray and Unity.Profiling's recorder.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    public class AudioSource : Behaviour { }
    public class ParticleSystem : Component { }
    public class ParticleSystemRenderer : Renderer { }
    public class Light : Behaviour { }
    public class Animator : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (UnityAction call in m_calls.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;

        // Stand-in for a click: an active, interactable button invokes its listeners in order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Press()
        {
            if (!isActiveAndEnabled || !interactable) return;
            onClick.Invoke();
        }
    }
}

namespace TMPro
{
    public class TMP_Asset : UnityEngine.ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset
    {
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
    }
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public TMP_FontAsset font { get; set; }
        public string text { get; set; }
    }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

    // Copies share one buffer; Dispose throws on an array never created or already released, as the engine's does.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        private sealed class Buffer { public T[] items; public bool disposed; }
        private Buffer m_buffer;

        /// <summary>
        /// Allocator and options are ignored in this stub: the buffer is always zero-filled and
        /// Invalid or None is accepted, unlike the engine, which leaves UninitializedMemory
        /// contents undefined and rejects an allocator that is not Temp, TempJob or Persistent.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) => m_buffer = new Buffer { items = new T[length] };
        public NativeArray(T[] array, Allocator allocator) => m_buffer = new Buffer { items = (T[])array.Clone() };
        public bool IsCreated => m_buffer != null;
        public int Length => Items.Length;
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        private T[] Items => m_buffer == null || m_buffer.disposed ? throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it") : m_buffer.items;
        public void Dispose()
        {
            if (m_buffer == null) throw new InvalidOperationException("The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
            if (m_buffer.disposed) throw new ObjectDisposedException("The NativeArray has been deallocated, it is not allowed to access it");
            m_buffer.disposed = true;
            m_buffer = null;
        }
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        public ProfilerCategory(string categoryName) => Name = categoryName;
        public string Name { get; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
    }

    [Flags]
    public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4, WrapAroundWhenCapacityExceeded = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64, Default = 24 }

    // There is no profiler here: every recorder is invalid and records nothing.
    public struct ProfilerRecorder : IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => default;
        public bool Valid => false;
        public int Count => 0;
        public long LastValue => 0;
        public void Start() { }
        public void Dispose() { }
    }
}
