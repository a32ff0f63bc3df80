/*
 * Client-only hooks that let a crafting-tab click reuse the sound objects created while switching
 * the active group, instead of instantiating the button's sound prefab a second time. Button.Press
 * opens a thread-static Click in Current. The craft and upgrade tab handlers tag it with the
 * InventoryGui. ButtonSfx.OnClick tags it with the sfx only if that sfx belongs to the pressed
 * button. CreateGroupEffects records which prefab produced which created object, and
 * CreateButtonEffect returns a recorded object when prefab and sfx match. Each prefix saves the
 * previous value in __state and its finalizer restores it, so nested calls and exceptions unwind
 * correctly. The module stays out entirely when the standalone plugin is loaded or already owns a
 * target patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BlastedSwimmingTarredBugFix;

internal static class CraftingTabSound
{
    internal const string StandaloneGuid = "zenritor.CraftingTabSoundFix";
    /// <summary>
    /// Each target and patch method pair is kept so Stop can remove exactly these patches in
    /// reverse order.
    /// </summary>
    private static readonly List<KeyValuePair<MethodBase, MethodInfo>> Installed = new();
    private static Harmony _harmony;
    /// <summary>
    /// Gates both recording and lookup. When it is false, every path falls back to plain
    /// instantiation.
    /// </summary>
    internal static bool Active;
    /// <summary>
    /// Per thread, and null outside a Button.Press call.
    /// </summary>
    [ThreadStatic] internal static Click Current;

    internal static bool TryInstall(Harmony harmony)
    {
        if (Active) return true;
        try
        {
            // On a headless dedicated server Blasted resolves but never joins
            // InventoryGui's calls; moving effect creation there would add no
            // capability while creating a second mutable client object.
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null ||
                (ZNet.instance != null && ZNet.instance.IsDedicated()))
                return false;

            // Targets throws on any missing or non-void member. The catch block then runs Stop,
            // and the original sounds stay in place.
            MethodInfo[] targets = Targets();
            // Do not take ownership from the exact standalone module this
            // embedded module mirrors. After verification it remains the single
            // hook owner; this module neither unpatches nor watchdogs it.
            if (Chainloader.PluginInfos.ContainsKey(StandaloneGuid) ||
                targets.Any(target => Harmony.GetPatchInfo(target)?.Owners.Contains(StandaloneGuid) == true))
            {
                LiquidStuckFixPlugin.Log.LogInfo(
                    "Crafting tab sound fix is provided by the standalone plugin; Blasted yields this module.");
                return false;
            }

            // Commit only after every exact surface resolved. A partial wrapper
            // set cannot uphold the all-or-original promise it exposes.
            _harmony = harmony;
            // Hook and Rewrite record each pair before patching, so if a Patch call throws midway,
            // Stop still unpatches every pair added so far.
            Install(harmony, targets);
            Active = true;

            LiquidStuckFixPlugin.Log.LogInfo("Installed crafting tab sound fix (client only).");
            return true;
        }
        catch (Exception exception)
        {
            Stop();
            LiquidStuckFixPlugin.Log.LogWarning(
                "Crafting tab sound fix could not verify/install its hooks; original sounds retained. " + exception);
            return false;
        }
    }

    /// <summary>
    /// Matches only instance methods declared on the type itself with exactly these parameter
    /// types. With no parameters given, only the zero-argument overload qualifies. A non-void
    /// return is rejected the same way as a missing method.
    /// </summary>
    internal static MethodInfo Require(Type type, string name, params Type[] parameters)
    {
        MethodInfo method = type.GetMethod(name,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
            binder: null, parameters, modifiers: null);
        if (method == null || method.ReturnType != typeof(void)) throw new MissingMethodException(type.FullName, name);
        return method;
    }

    private static MethodInfo[] Targets()
    {
        // SoundEnter injects m_button as ___m_button, so the field must exist with exactly the
        // Button type.
        FieldInfo button = typeof(ButtonSfx).GetField("m_button", BindingFlags.Instance | BindingFlags.NonPublic);
        if (button?.FieldType != typeof(Button)) throw new MissingFieldException("ButtonSfx", "m_button");
        return new[]
        {
            Require(typeof(Button), "Press"),
            Require(typeof(InventoryGui), "OnTabCraftPressed"),
            Require(typeof(InventoryGui), "OnTabUpgradePressed"),
            Require(typeof(ButtonSfx), "OnClick"),
            Require(typeof(InventoryGui), "SetActiveGroup", typeof(int), typeof(bool)),
            Require(typeof(ButtonSfx), "PlaySfx", typeof(GameObject), typeof(GameObject)),
        };
    }

    private static void Install(Harmony harmony, MethodInfo[] targets)
    {
        // The indices follow the order in Targets.
        Hook(harmony, targets[0], nameof(PressEnter), nameof(PressExit));
        Hook(harmony, targets[1], nameof(TabEnter), nameof(TabExit));
        Hook(harmony, targets[2], nameof(TabEnter), nameof(TabExit));
        Hook(harmony, targets[3], nameof(SoundEnter), nameof(SoundExit));
        Rewrite(harmony, targets[4], nameof(CraftingTabSoundRewrites.Group));
        Rewrite(harmony, targets[5], nameof(CraftingTabSoundRewrites.ButtonSound));
    }

    private static void Hook(Harmony harmony, MethodInfo target, string prefix, string finalizer)
    {
        Installed.Add(new(target, AccessTools.Method(typeof(CraftingTabSound), prefix)));
        Installed.Add(new(target, AccessTools.Method(typeof(CraftingTabSound), finalizer)));
        // A VeryHigh prefix saves state early. A Priority.Last finalizer puts the restore of
        // Current after the other finalizers on the same method.
        harmony.Patch(target,
            prefix: new HarmonyMethod(typeof(CraftingTabSound), prefix) { priority = Priority.VeryHigh },
            finalizer: new HarmonyMethod(typeof(CraftingTabSound), finalizer) { priority = Priority.Last });
    }

    private static void Rewrite(Harmony harmony, MethodInfo target, string transpiler)
    {
        var method = AccessTools.Method(typeof(CraftingTabSoundRewrites), transpiler);
        Installed.Add(new(target, method));
        harmony.Patch(target, transpiler: new HarmonyMethod(method));
    }

    // ref cannot cross try; state stores the entering value in finalizers.
    internal static void PressEnter(Button __instance, out PressState __state)
    {
        // default(PressState) has Entered false, so the finalizer restores only a value that this
        // prefix actually saved.
        __state = new(Current);
        // While inactive, the press runs with no Click, so nothing is recorded or reused.
        Current = Active ? new(__instance) : null;
    }
    internal static Exception PressExit(Exception __exception, PressState __state)
    {
        if (__state.Entered) Current = __state.Previous;
        return __exception;
    }
    internal static void TabEnter(InventoryGui __instance, out TabState __state)
    {
        __state = new(Current);
        if (Current != null) Current.Tab = __instance;
    }
    internal static Exception TabExit(Exception __exception, TabState __state)
    {
        // Restores onto the Click captured at entry, even if Current has changed by then.
        if (__state.Click != null) __state.Click.Tab = __state.Previous;
        return __exception;
    }
    internal static void SoundEnter(ButtonSfx __instance, Button ___m_button, out SoundState __state)
    {
        __state = new(Current);
        // An sfx attached to a different button gets Sound set to null, so it cannot claim the
        // recorded objects.
        if (Current != null) Current.Sound = ReferenceEquals(Current.Button, ___m_button) ? __instance : null;
    }
    internal static Exception SoundExit(Exception __exception, SoundState __state)
    {
        if (__state.Click != null) __state.Click.Sound = __state.Previous;
        return __exception;
    }

    internal readonly struct PressState
    {
        internal readonly Click Previous;
        internal readonly bool Entered;
        internal PressState(Click previous) { Previous = previous; Entered = true; }
    }
    internal readonly struct TabState
    {
        internal readonly Click Click;
        internal readonly InventoryGui Previous;
        internal TabState(Click click) { Click = click; Previous = click?.Tab; }
    }
    internal readonly struct SoundState
    {
        internal readonly Click Click;
        internal readonly ButtonSfx Previous;
        internal SoundState(Click click) { Click = click; Previous = click?.Sound; }
    }
    internal sealed class Click
    {
        internal readonly Button Button;
        internal InventoryGui Tab;
        internal ButtonSfx Sound;
        private List<KeyValuePair<GameObject, GameObject>> _created;
        internal Click(Button button) { Button = button; }

        internal void Record(EffectList.EffectData[] entries, int variant, GameObject[] created)
        {
            // The first pass counts the selected entries and aborts on any null entry. The counts
            // must match, so the second pass can pair entries with created objects by position.
            // Example: entries A (enabled, variant -1), B (disabled) and C (variant 2) with
            // variant 1 select only A, so created must have length 1, and A's prefab maps to
            // created[0].
            int matching = 0;
            foreach (EffectList.EffectData entry in entries)
            {
                if (entry == null) return;
                if (Selected(entry, variant)) matching++;
            }
            if (matching != created.Length) return;
            int index = 0;
            foreach (EffectList.EffectData entry in entries)
                if (Selected(entry, variant))
                {
                    GameObject result = created[index++];
                    // ReferenceEquals skips only real nulls and bypasses Unity's destroyed-object
                    // comparison.
                    if (!ReferenceEquals(entry.m_prefab, null) && !ReferenceEquals(result, null))
                        (_created ??= new()).Add(new(entry.m_prefab, result));
                }
        }
        private static bool Selected(EffectList.EffectData entry, int variant) =>
            entry.m_enabled && (variant < 0 || entry.m_variant < 0 || entry.m_variant == variant);
        internal GameObject Find(GameObject prefab, ButtonSfx source)
        {
            // Only the sfx tagged for this click can look up a result. The first pair whose key is
            // the very same prefab object wins.
            if (!ReferenceEquals(Sound, source) || ReferenceEquals(source, null) || _created == null) return null;
            foreach (var pair in _created)
                if (ReferenceEquals(pair.Key, prefab)) return pair.Value;
            return null;
        }
    }

    internal static GameObject[] CreateGroupEffects(EffectList effects, Vector3 position, Quaternion rotation,
        Transform parent, float scale, int variant, ZDOID exclusivePlayer, InventoryGui gui)
    {
        GameObject[] created = effects.Create(position, rotation, parent, scale, variant, exclusivePlayer);
        Click click = Current;
        // Recording happens only for the group-effects list of the same InventoryGui that the
        // current click's tab handler tagged.
        if (Active && click != null && ReferenceEquals(click.Tab, gui) &&
            ReferenceEquals(effects, gui.m_setActiveGroupEffects) && effects.m_effectPrefabs != null && created != null)
            click.Record(effects.m_effectPrefabs, variant, created);
        return created;
    }

    internal static GameObject CreateButtonEffect(GameObject prefab, ButtonSfx source)
    {
        var matched = Active ? Current?.Find(prefab, source) : null;
        // Unity's bool conversion sends a missing or destroyed match to a fresh Instantiate.
        return matched ? matched : UnityEngine.Object.Instantiate(prefab);
    }

    internal static void Stop()
    {
        // Deactivates and clears Current before unpatching, so any hook that still runs falls back
        // to the original behaviour.
        Active = false;
        Current = null;
        if (_harmony != null)
            for (int i = Installed.Count - 1; i >= 0; i--)
            {
                KeyValuePair<MethodBase, MethodInfo> item = Installed[i];
                try { _harmony.Unpatch(item.Key, item.Value); }
                catch (Exception exception) { LiquidStuckFixPlugin.Log.LogWarning("Crafting tab sound hook cleanup failed: " + exception.Message); }
            }
        Installed.Clear();
        _harmony = null;
    }
}
