using System;
using System.Collections.Generic;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Tracks characters that ZNetScene.Destroy is removing until their Character.OnDestroy completes, and
/// does that OnDestroy's bookkeeping (character registry and enemy HUD) when it is skipped, throws, or
/// never runs.
/// </summary>
internal static class CreatureRemovalTracker
{
    private static readonly HashSet<Character> Pending = new HashSet<Character>();
    private static readonly List<Character> Gone = new List<Character>();

    internal static void Track(GameObject gameObject)
    {
        Character character = gameObject ? gameObject.GetComponent<Character>() : null;
        if (character) Pending.Add(character);
    }

    internal static bool IsPending(Character character) => character is not null && Pending.Contains(character);

    internal static void Complete(Character character)
    {
        if (character is not null) Pending.Remove(character);
    }

    internal static void RepairCharacterReferences(Character character)
    {
        if (character is null) return;
        List<Character> characters = Character.GetAllCharacters();
        // Reference comparison, so a destroyed character still matches its own entry.
        characters.RemoveAll(other => ReferenceEquals(other, character));
        TryRemoveCharacterHud(character);
    }

    internal static void TryRemoveCharacterHud(Character character)
    {
        EnemyHud hud = EnemyHud.instance;
        if (!hud || character is null || !hud.m_huds.TryGetValue(character, out EnemyHud.HudData data)) return;
        hud.m_huds.Remove(character);
        if (data != null && data.m_gui) UnityEngine.Object.Destroy(data.m_gui);
    }

    /// <summary>
    /// Entries whose object is already gone while their OnDestroy never completed are repaired and
    /// dropped, so no entry stays pending.
    /// </summary>
    internal static void Update()
    {
        if (Pending.Count == 0) return;
        foreach (Character character in Pending)
            if (!character) Gone.Add(character);
        foreach (Character character in Gone)
        {
            try { RepairCharacterReferences(character); }
            catch (Exception exception) { LiquidStuckFixPlugin.ModLogger.LogWarning($"Failed to repair a removed character: {exception}"); }
            finally { Pending.Remove(character); }
        }
        Gone.Clear();
    }

    internal static void Clear()
    {
        Pending.Clear();
        Gone.Clear();
    }
}
