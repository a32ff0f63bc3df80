/*
 * Patches several game methods through Harmony so that they stop touching objects that have been
 * destroyed or are missing. Each feature first checks that its target's fields and IL still match
 * what its hook assumes, then adds a prefix or transpiler. If a feature fails, only that feature's
 * patches are removed and the others stay active. The hooks also read per-feature flags, so Stop
 * makes them pass through even when a patch cannot be removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;

namespace BlastedSwimmingTarredBugFix;

internal static class RuntimeObjectGuards
{
    /// <summary>
    /// Records patches in the order they were added. RollBack unpatches from the end back to a
    /// feature's starting index.
    /// </summary>
    private static readonly List<(MethodBase target, MethodInfo replacement)> Installed = [];
    private static readonly Predicate<Character> RemovedCharacter =
        character => character == null;
    private static Harmony?      _harmony;
    private static MethodInfo?   _graphicsUpdate;
    /// <summary>
    /// A feature's flag is set only after every patch for it succeeds, and Stop clears all flags
    /// before it unpatches.
    /// </summary>
    private static bool _running, _effectAreas, _settings, _signs, _unlockSummary;

    internal static void Install(Harmony harmony)
    {
        // A second Install is ignored until Stop resets _running.
        if (_running) return;
        _harmony = harmony;
        _running = true;

        // The IL check confirms the update still reads the collided-character list and the
        // collision count, and calls GetSEMan on each character.
        InstallFeature("EffectArea removed characters", () =>
        {
            var update = Method(typeof(EffectArea), "CustomFixedUpdate", typeof(float));
            var characters = Field(typeof(EffectArea), "m_collidedWithCharacter",
                typeof(List<Character>));
            var collisions = Field(typeof(EffectArea), "m_collisions", typeof(int));
            var code = PatchProcessor.GetOriginalInstructions(update);
            Require(code.Any(c => c.LoadsField(characters)) &&
                    code.Any(c => c.LoadsField(collisions)) &&
                    code.Any(c => c.Calls(Method(typeof(Character), "GetSEMan"))),
                "EffectArea no longer uses the expected character collision list.");
            Patch(update, nameof(EffectAreaPrefix));
        }, () => _effectAreas = true);

        // The prefix removes a delegate rebuilt from the panel and UpdateUI. Delegate equality
        // compares target and method, so this only matches if SubscribeEvents adds exactly that
        // method group once. The ldftn and add/remove counts check this.
        InstallFeature("Settings graphics event cleanup", () =>
        {
            var destroy = Method(typeof(Settings), "OnDestroy");
            var tabs = Field(typeof(Settings), "SettingsTabs",
                typeof(List<ISettingsTab>));
            _graphicsUpdate = Method(typeof(GraphicsSettings), "UpdateUI");
            Require(_graphicsUpdate.ReturnType == typeof(void) &&
                    !_graphicsUpdate.IsStatic,
                "GraphicsSettings.UpdateUI is not an instance Action.");
            var changed = typeof(GraphicsSettingsManager)
                .GetEvent("GraphicsSettingsChanged") ??
                throw new MissingMemberException(
                    "GraphicsSettingsManager.GraphicsSettingsChanged");
            // The prefix uses a static `-=` with an Action, so the event must have that handler
            // type and a static remove accessor.
            Require(changed.EventHandlerType == typeof(Action) &&
                    changed.GetRemoveMethod()?.IsStatic == true,
                "Graphics settings event removal contract changed.");
            var subscribe = PatchProcessor.GetOriginalInstructions(
                Method(typeof(GraphicsSettings), "SubscribeEvents"));
            var unsubscribe = PatchProcessor.GetOriginalInstructions(
                Method(typeof(GraphicsSettings), "UnsubscribeEvents"));
            Require(subscribe.Count(c => c.opcode == OpCodes.Ldftn &&
                        Equals(c.operand, _graphicsUpdate)) == 1 &&
                    subscribe.Count(c => c.Calls(changed.GetAddMethod())) == 1 &&
                    unsubscribe.Count(c => c.opcode == OpCodes.Ldftn &&
                        Equals(c.operand, _graphicsUpdate)) == 1 &&
                    unsubscribe.Count(c => c.Calls(changed.GetRemoveMethod())) == 1,
                "Graphics settings no longer subscribe the expected exact handler.");
            Patch(destroy, nameof(SettingsDestroyPrefix));
        }, () => _settings = true);

        // Ensures UpdateText still reads the cached m_nview and calls GetZDO, which is what the
        // prefix guards.
        InstallFeature("Sign teardown guard", () =>
        {
            var update = Method(typeof(Sign), "UpdateText");
            var view = Field(typeof(Sign), "m_nview", typeof(ZNetView));
            var code = PatchProcessor.GetOriginalInstructions(update);
            Require(code.Any(c => c.LoadsField(view)) &&
                    code.Any(c => c.Calls(Method(typeof(ZNetView), "GetZDO"))),
                "Sign text update no longer reads its cached ZNetView.");
            Patch(update, nameof(SignPrefix));
        }, () => _signs = true);

        // These lookups only fail early if the fields are gone or retyped. The transpiler checks
        // them again when Harmony runs it.
        InstallFeature("Unlock summary player lifetime", () =>
        {
            Field(typeof(MessageHud), "m_unlockMsgCount", typeof(int));
            Field(typeof(Player), "m_localPlayer", typeof(Player));
            Patch(Method(typeof(MessageHud), "UpdateUnlockMsg", typeof(float)),
                nameof(UnlockTranspile), true);
        }, () => _unlockSummary = true);
    }

    internal static void Stop()
    {
        // Flags are cleared first, so any patch that RollBack cannot remove becomes inert.
        _running = _unlockSummary = _signs = _settings = _effectAreas = false;
        RollBack(0);
        _graphicsUpdate = null;
        // The Harmony instance is kept while removals have failed, so a later Stop can retry them.
        if (Installed.Count == 0) _harmony = null;
    }

    /// <summary>
    /// activate runs only after install finishes without throwing. For example, with two patches
    /// already recorded, first is 2, and a failure removes only entries from index 2 up.
    /// </summary>
    private static void InstallFeature(string name, Action install, Action activate)
    {
        var first = Installed.Count;
        try
        {
            install();
            activate();
            LiquidStuckFixPlugin.Log.LogInfo("Installed runtime lifetime guard: " + name + ".");
        }
        catch (Exception ex)
        {
            RollBack(first);
            LiquidStuckFixPlugin.Log.LogWarning(
                "Runtime lifetime guard skipped (" + name + "): " + ex.Message);
        }
    }

    private static void RollBack(int first)
    {
        // Walks backwards so RemoveAt never shifts an entry not yet visited. An entry whose
        // unpatch throws stays in the list.
        for (var i = Installed.Count - 1; i >= first; i--)
        {
            var patch = Installed[i];
            try
            {
                _harmony!.Unpatch(patch.target, patch.replacement);
                Installed.RemoveAt(i);
            }
            catch (Exception ex)
            {
                LiquidStuckFixPlugin.Log.LogError(
                    "Could not remove runtime lifetime guard: " + ex.Message);
            }
        }
    }

    private static void Patch(MethodInfo target, string name,
        bool transpiler = false)
    {
        var replacement = Method(typeof(RuntimeObjectGuards), name);
        // Recorded before Harmony.Patch, so a patch call that throws is still rolled back.
        Installed.Add((target, replacement));
        var hook = new HarmonyMethod(replacement) { priority = Priority.Last };
        if (transpiler) _harmony!.Patch(target, transpiler: hook);
        else _harmony!.Patch(target, prefix: hook);
    }

    private static MethodInfo Method(Type type, string name,
        params Type[] arguments)
    {
        // With no argument types the lookup is by name alone. DeclaredMethod does not search base
        // types.
        var method = arguments.Length == 0 ? AccessTools.DeclaredMethod(type, name) :
            AccessTools.DeclaredMethod(type, name, arguments);
        return method ?? throw new MissingMethodException(type.FullName, name);
    }

    private static FieldInfo Field(Type type, string name, Type expected)
    {
        var field = AccessTools.DeclaredField(type, name) ??
            throw new MissingFieldException(type.FullName, name);
        Require(field.FieldType == expected,
            type.Name + "." + name + " changed type.");
        return field;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Harmony fills the triple-underscore parameters from the instance's private fields. If an
    /// earlier prefix already cancelled the original, nothing is done. Entries comparing equal to
    /// null, which for Unity objects includes destroyed ones, are removed before the original
    /// iterates them.
    /// </summary>
    internal static void EffectAreaPrefix(List<Character> ___m_collidedWithCharacter,
        int ___m_collisions, bool __runOriginal)
    {
        if (_effectAreas && __runOriginal && ___m_collisions > 0 &&
                ___m_collidedWithCharacter != null)
            ___m_collidedWithCharacter.RemoveAll(RemovedCharacter);
    }

    internal static void SettingsDestroyPrefix(List<ISettingsTab>? ___SettingsTabs,
        bool __runOriginal)
    {
        if (!_settings || !__runOriginal || ___SettingsTabs == null ||
                _graphicsUpdate == null) return;
        // Each graphics tab's handler is removed from the static event, so it cannot be invoked
        // after the settings UI is gone.
        foreach (var tab in ___SettingsTabs)
            if (tab is GraphicsSettings panel)
                GraphicsSettingsManager.GraphicsSettingsChanged -=
                    (Action)Delegate.CreateDelegate(typeof(Action), panel,
                        _graphicsUpdate);
    }

    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`. When the feature is on, UpdateText runs only if the
    /// view exists and is valid; when off, the earlier decision passes through.
    /// </summary>
    internal static bool SignPrefix(ZNetView? ___m_nview, bool __runOriginal) =>
        __runOriginal && (!_signs || ___m_nview != null && ___m_nview.IsValid());

    /// <summary>
    /// Called from the IL inserted by UnlockTranspile; true when the feature is off or a local
    /// player exists.
    /// </summary>
    internal static bool CanShowUnlockSummary() =>
        !_unlockSummary || Player.m_localPlayer != null;

    internal static IEnumerable<CodeInstruction> UnlockTranspile(
        IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        // Copies every instruction so labels and blocks can be edited without changing Harmony's
        // input list.
        var body = instructions.Select(c => new CodeInstruction(c)).ToList();
        var localPlayer = Field(typeof(Player), "m_localPlayer", typeof(Player));
        var count = Field(typeof(MessageHud), "m_unlockMsgCount", typeof(int));
        // The rewrite assumes exactly one read of the local player and one store to the unlock
        // count.
        var reads = Enumerable.Range(0, body.Count)
            .Where(i => body[i].LoadsField(localPlayer)).ToArray();
        var resets = Enumerable.Range(0, body.Count)
            .Where(i => body[i].StoresField(count)).ToArray();
        Require(reads.Length == 1 && resets.Length == 1,
            "Unlock summary field flow changed.");
        int read = reads[0], reset = resets[0];
        // The last non-nop instruction must be ret, with the player read before the count reset
        // and both before the ret.
        var final = body.FindLastIndex(c => c.opcode != OpCodes.Nop);
        Require(final >= 0 && body[final].opcode == OpCodes.Ret &&
                read < reset && reset < final,
            "Unlock summary is no longer the terminal block.");
        var message = Method(typeof(Character), "Message",
            typeof(MessageHud.MessageType), typeof(string), typeof(int),
            typeof(Sprite), typeof(bool));
        // Between the read and the reset there must be exactly one Message call and a string
        // containing the new-logs key, so the guarded span is the summary message.
        Require(body.Skip(read).Take(reset - read).Count(c => c.Calls(message)) == 1 &&
                body.Skip(read).Take(reset - read).Any(c =>
                    c.opcode == OpCodes.Ldstr &&
                    c.operand is string text &&
                    text.Contains("$inventory_logs_new")),
            "Unlock summary message contract changed.");
        // The reset must be `this.m_unlockMsgCount = 0`, followed only by nop or ret.
        Require(reset >= 2 && body[reset - 1].opcode == OpCodes.Ldc_I4_0 &&
                body[reset - 2].opcode == OpCodes.Ldarg_0 &&
                body.Skip(reset + 1).All(c =>
                    c.opcode == OpCodes.Nop || c.opcode == OpCodes.Ret),
            "Unlock summary count reset contract changed.");
        // With no exception blocks from the read onward, jumping to the final ret cannot leave a
        // try region.
        Require(!body.Skip(read).Any(c => c.blocks.Count > 0),
            "Unlock summary exception boundary changed.");
        // The nearest non-nop before the read must be a conditional branch to the final ret. This
        // means the summary block is already skipped by jumping there.
        var entryIndex = read - 1;
        while (entryIndex >= 0 && body[entryIndex].opcode == OpCodes.Nop)
            entryIndex--;
        Require(entryIndex >= 0 &&
                body[entryIndex].opcode.FlowControl == FlowControl.Cond_Branch &&
                body[entryIndex].operand is Label entryJump &&
                body[final].labels.Contains(entryJump),
            "Unlock summary entry is no longer the expected conditional block.");
        var skip = generator.DefineLabel();
        body[final].labels.Add(skip);
        var guard = new CodeInstruction(OpCodes.Call,
            Method(typeof(RuntimeObjectGuards), nameof(CanShowUnlockSummary)));
        // Labels move from the read to the guard, so jumps that entered the block now pass through
        // the check first.
        guard.labels.AddRange(body[read].labels);
        body[read].labels.Clear();
        // If CanShowUnlockSummary returns false, control jumps to ret, skipping both the message
        // and the count reset, so the count is kept.
        body.InsertRange(read, [guard, new CodeInstruction(OpCodes.Brfalse, skip)]);
        return body;
    }
}
