// Stands in for the game's audio manager (AudioMan, which keeps the looping sounds) and its sound effect component ZSFX.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance { get; private set; }
    public List<ZSFX> m_loopingSfx = new List<ZSFX>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterLoopingSound(ZSFX sfx)
    {
        m_loopingSfx.Add(sfx);
        sfx.OnDestroyingSfx += UnregisterLoopingSound;
    }

    public void UnregisterLoopingSound(ZSFX sfx)
    {
        sfx.OnDestroyingSfx -= UnregisterLoopingSound;
        m_loopingSfx.Remove(sfx);
    }
}

public class ZSFX : MonoBehaviour
{
    public bool m_loop;
    public event Action<ZSFX> OnDestroyingSfx;

    private void Start() { if (m_loop && AudioMan.instance) AudioMan.instance.RegisterLoopingSound(this); }
    private void OnDestroy() => OnDestroyingSfx?.Invoke(this);
}
