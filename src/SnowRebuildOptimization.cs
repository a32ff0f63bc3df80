/*
 * Suppresses a heightmap rebuild request when a cleared-paint terrain operation only rewrote paint
 * cells with the values they already held. Install first compares SHA-256 fingerprints of the
 * original IL of the terrain methods. It then patches DoOperation with a prefix that opens a
 * per-thread observation frame, a finalizer that closes it, and a transpiler that routes its Poke
 * call through PokeIfChanged. PaintCleared is transpiled so that its region check, main mask read,
 * modified-flag store and paint store report into that frame. Any deviation clears the frame's
 * Eligible flag, and the stores and Poke then run as they normally would. Frames form a
 * thread-static stack through Scope.Parent and are reused from a free list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Nothing here locks, so per-call state lives in thread-static frames, while the flags, accessors
/// and patch lists are set by Install.
/// </summary>
internal static class SnowRebuildOptimization
{
    /// <summary>
    /// _current is the frame of the innermost observed DoOperation on this thread, or null. _free
    /// is a singly linked pool threaded through Frame.Next.
    /// </summary>
    [ThreadStatic] private static Frame _current, _free;
    /// <summary>
    /// Set only after every patch is applied. Stop clears it, which makes Begin and CanSkip decline
    /// and keeps Finish from pooling frames.
    /// </summary>
    private static bool _enabled;
    /// <summary>
    /// Harmony id that OnlyOurs uses to recognise this class's own patches.
    /// </summary>
    private static string _owner;
    /// <summary>
    /// Each entry is added before harmony.Patch runs, so a rollback also covers a patch that threw
    /// while being applied. OnlyOurs also matches against this list.
    /// </summary>
    private static readonly List<(MethodBase Target, MethodInfo Method)> Installed = new();
    /// <summary>
    /// Methods whose behaviour the skip relies on. _livePatches holds the PatchInfo obtained for
    /// each one, at the same position.
    /// </summary>
    private static MethodBase[] _dependencies = Array.Empty<MethodBase>();
    private static PatchInfo[] _livePatches = Array.Empty<PatchInfo>();
    private static AccessTools.FieldRef<TerrainComp, Heightmap> _heightmap = null;
    private static AccessTools.FieldRef<TerrainComp, bool[]> _modified = null;
    /// <summary>
    /// Null when TerrainComp has no such field. That decides which fingerprints apply, whether
    /// settled checks run, and how many byte stores PaintTranspile expects.
    /// </summary>
    private static readonly FieldInfo SnowSettledField =
        typeof(TerrainComp).GetField("m_snowSettled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
    private static AccessTools.FieldRef<TerrainComp, bool[]> _snowSettled;
    private static AccessTools.FieldRef<TerrainComp, Color[]> _paint = null;
    private static AccessTools.FieldRef<TerrainComp, int> _width = null;
    private static AccessTools.FieldRef<TerrainComp, int> _pitch = null;

    /// <summary>
    /// Expected Fingerprint results for the original IL of each dependency. RequireContract and the
    /// transpilers compare them as opaque strings.
    /// </summary>
    internal const string OperationContract = "4AB8C27D78D50C00087066653D7B4754BBA3BCD1BEA2D1CCD90F3270BAA921E9";
    internal const string InternalOperationContract = "876A2330A4ED8C0B5C25EBDF650CB71EE18E249043EA087AA5207A664AD0026D";
    internal const string MaskContract = "5AC335255A27488D4768449C07CA20323363D9D1FD2F54FE612BA1F07AAB18B1";
    internal const string PaintContract = "7CF23038D613CA1ABAC53079BCE953ACBC75124E1A5E59FE924055E6F93F4392";
    internal const string SettledPaintContract = "806B7F67F0B99A94CF0C602A5CD93F66CB6EAF45033732520F1C3D3EB2511AE9";
    internal const string SettledOperationContract = "5F6C4B4940AD9ED254DE4A9470D579D8EECCA1CC028E3FDB47B8D4F6E1FDC9AA";
    internal const string PokeContract = "514713BC0E2FF0913FDC7DFBC759C3747E0EA71FF3E343429A66BCC109EB45AA";
    internal const string RequestContract = "5857E456D196418F588DFC9DC5777604932E91F13323FE3B980CF07E98524DC4";

    /// <summary>
    /// When the settled field exists, the method bodies include its write, so a different
    /// fingerprint pair applies.
    /// </summary>
    private static string ExpectedPaint => SnowSettledField == null ? PaintContract : SettledPaintContract;
    private static string ExpectedOperation => SnowSettledField == null ? OperationContract : SettledOperationContract;

    /// <summary>
    /// Per-call record of what PaintCleared did. The Observe and Write hooks fill it, and CanSkip
    /// judges it.
    /// </summary>
    internal sealed class Frame
    {
        internal TerrainComp Comp; internal Heightmap Heightmap; internal bool[] Modified, Settled;
        internal Color[] Paint;
        /// <summary>
        /// Inputs counts observed mask results, and Writes counts paint stores proven unchanged. A
        /// skip needs both to be equal and nonzero.
        /// </summary>
        internal int Width, Pitch, InputIndex, FlagIndex, Inputs, Writes;
        /// <summary>
        /// HasInput and HasFlag mark a cell whose mask read or flag store has been seen but whose
        /// paint store has not yet come.
        /// </summary>
        internal bool Eligible, DeepNorth, HasInput, HasFlag, OldFlag;
        internal Color Input;
        internal Frame Next;
        /// <summary>
        /// Drops references so pooled frames keep no terrain alive, and resets the flags and
        /// counters that guard the remaining fields. Width, Pitch, the indices and Input are
        /// overwritten before they are trusted.
        /// </summary>
        internal void Clear()
        {
            Comp = null; Heightmap = null; Modified = null;
            Settled=null; Paint = null;
            Eligible = DeepNorth = HasInput = HasFlag = OldFlag = false;
            Inputs = Writes = 0; Next = null;
        }
    }

    /// <summary>
    /// Overlays a float and an int at the same offset, so SameFloat can compare raw bit patterns.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct FloatBits { [FieldOffset(0)] internal float Value; [FieldOffset(0)] internal int Bits; }
    /// <summary>
    /// Carried from Begin to Finish through Harmony's __state. Parent is the frame to restore, and
    /// Frame is the frame to release, which may be null.
    /// </summary>
    internal struct Scope { internal Frame Parent, Frame; }

    /// <summary>
    /// Every PrepareAccessors and RequireContract check must pass before any patch is applied. Once
    /// patches are recorded, later calls return early.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        if (_enabled || Installed.Count != 0) return;
        try
        {
            // This also verifies the PaintCleared and DoOperation fingerprints, so a changed body
            // aborts before anything is patched.
            PrepareAccessors();
            _owner = harmony.Id;
            MethodInfo operation = Method("DoOperation"), paint = Method("PaintCleared");
            RequireContract(Method("InternalDoOperation"), InternalOperationContract);
            RequireContract(MaskMethod(), MaskContract);
            RequireContract(PokeMethod(), PokeContract);
            RequireContract(RequestMethod(), RequestContract);
            // If PaintTranspile cannot find its anchors, it throws inside harmony.Patch, and the
            // catch unpatches whatever was recorded.
            Patch(harmony, paint, nameof(PaintTranspile), HarmonyPatchType.Transpiler);
            Patch(harmony, operation, nameof(OperationTranspile), HarmonyPatchType.Transpiler);
            // The finalizer runs even when DoOperation throws, so _current is restored on every
            // exit path.
            Patch(harmony, operation, nameof(Begin), HarmonyPatchType.Prefix);
            Patch(harmony, operation, nameof(Finish), HarmonyPatchType.Finalizer);
            _enabled = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed exact unchanged snow rebuild suppression (original saves retained).");
        }
        catch (Exception exception)
        {
            // Stop runs before unpatching, so any observation still running on this thread gives
            // up before its hooks disappear.
            Stop();
            // Unpatches in reverse order of installation. A failing unpatch is logged and the
            // remaining ones still run.
            foreach (var patch in Installed.AsEnumerable().Reverse())
            {
                try { harmony.Unpatch(patch.Target, patch.Method); }
                catch (Exception unpatch) { LiquidStuckFixPlugin.Log.LogWarning("Snow hook rollback: " + unpatch.Message); }
            }
            Installed.Clear();
            LiquidStuckFixPlugin.Log.LogWarning("Unchanged snow rebuild optimization skipped: " + exception.Message);
        }
    }

    /// <summary>
    /// Disables observation without removing patches. The calling thread's in-flight frame becomes
    /// ineligible, so its Poke runs unchanged. Only this thread's _current and pool are touched,
    /// because both are thread-static.
    /// </summary>
    internal static void Stop()
    {
        _enabled = false;
        if (_current != null) _current.Eligible = false;
        // Dropping the pool lets pooled frames be collected.
        _free = null;
    }

    internal static void PrepareAccessors()
    {
        RequireContract(Method("PaintCleared"), ExpectedPaint);
        RequireContract(Method("DoOperation"), ExpectedOperation);
        // _snowSettled stays null without the field, and Begin and CanSkip then skip the settled
        // comparisons.
        _snowSettled = SnowSettledField == null ? null : AccessTools.FieldRefAccess<TerrainComp, bool[]>(SnowSettledField);
        _heightmap = AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        _modified = AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedPaint");
        _paint = AccessTools.FieldRefAccess<TerrainComp, Color[]>("m_paintMask");
        _width = AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        _pitch = AccessTools.FieldRefAccess<TerrainComp, int>("m_pitch");
        // Save is included only for the patch-ownership check and has no fingerprint check here.
        _dependencies = new[] {
            Method("DoOperation"), Method("InternalDoOperation"), Method("PaintCleared"), MaskMethod(),
            AccessTools.DeclaredMethod(typeof(TerrainComp), "Save", new[] { typeof(bool) }), PokeMethod(), RequestMethod() };
        // ContractUnpatched reads these PatchInfo objects each time Begin or CanSkip runs.
        _livePatches = _dependencies.Select(PatchManager.ToPatchInfo).ToArray();
    }

    /// <summary>
    /// Harmony prefix for DoOperation, where __2 is the third argument, the settings. Returning
    /// with _current null leaves the call unobserved.
    /// </summary>
    internal static void Begin(TerrainComp __instance, TerrainOp.Settings __2, bool __runOriginal, out Scope __state)
    {
        // Keeping the enclosing frame lets nested DoOperation calls unwind in Finish.
        __state = new Scope { Parent = _current };
        // A nested operation runs inside the outer one, so the outer frame can no longer prove
        // that its writes were the only ones, and it gives up skipping.
        if (_current != null) _current.Eligible = false;
        _current = null;
        // Only plain cleared-paint operations on unpatched, fingerprinted methods are observed.
        if (!_enabled || !__runOriginal || __2 == null || !__2.m_paintCleared || __2.m_level || __2.m_raise ||
            __2.m_smooth || __2.m_paintType != TerrainModifier.PaintType.Cultivate || !ContractUnpatched()) return;
        try
        {
            Heightmap h = _heightmap(__instance);
            // A pending late update means a rebuild is already queued, so observation is not
            // attempted.
            if (h == null || h.m_doLateUpdate != 0) return;
            bool[] modified = _modified(__instance);
            Color[] paint = _paint(__instance);
            bool[] settled = _snowSettled?.Invoke(__instance);
            int width = _width(__instance), pitch = _pitch(__instance);
            // Requires a square grid with pitch = width + 1 and pitch*pitch cells. For example,
            // width 64 gives pitch 65 and arrays of 4225 entries. The long product avoids int
            // overflow, and equal lengths let WritePaint's row and column arithmetic apply to
            // every array.
            if (width < 2 || pitch != width + 1 || modified == null || paint == null ||
                modified.Length != paint.Length || (long)pitch * pitch != paint.Length ||
                _snowSettled != null && (settled == null || settled.Length != paint.Length)) return;
            // Reuses a pooled frame when one exists, and Clear wipes what the previous use left.
            Frame frame = _free ?? new Frame();
            _free = frame.Next;
            frame.Clear();
            frame.Comp = __instance; frame.Heightmap = h; frame.Modified = modified;
            frame.Settled = settled;
            frame.Paint = paint; frame.Width = width; frame.Pitch = pitch;
            frame.Eligible = true;
            // The call is observed only from here on. An exception earlier, including from an
            // accessor, is swallowed and leaves _current null.
            __state.Frame = _current = frame;
        }
        catch { }
    }

    /// <summary>
    /// Harmony finalizer that returns the incoming exception, so a throw is rethrown and a normal
    /// return stays normal.
    /// </summary>
    internal static Exception Finish(Exception __exception, Scope __state)
    {
        // Restores the enclosing frame even when Begin left Frame null.
        _current = __state.Parent;
        Frame frame = __state.Frame;
        // Frames go back to the pool only while enabled, so the pool Stop emptied is not refilled.
        if (frame != null) { frame.Clear(); if (_enabled) { frame.Next = _free; _free = frame; } }
        return __exception;
    }

    /// <summary>
    /// Receives a duplicate of the IsDeepnorth result. A false result ends eligibility for the
    /// whole operation.
    /// </summary>
    internal static void ObserveRegion(bool deepNorth)
    {
        if (_current == null) return;
        _current.DeepNorth = deepNorth;
        if (!deepNorth) _current.Eligible = false;
    }
    /// <summary>
    /// Receives the cell index that was duplicated just before the main mask call.
    /// </summary>
    internal static void ObserveIndex(int index)
    {
        Frame frame = _current; if (frame == null || !frame.Eligible) return;
        // A cell still pending here means its paint store never came, so the frame gives up.
        if (frame.HasInput || frame.HasFlag) frame.Eligible = false;
        frame.InputIndex = index;
    }
    /// <summary>
    /// Receives a duplicate of the main mask colour taken after the call. Each one counts toward
    /// Inputs.
    /// </summary>
    internal static void ObserveInput(Color input)
    {
        Frame frame = _current; if (frame == null || !frame.Eligible) return;
        frame.Input = input; frame.HasInput = true; frame.Inputs++;
    }
    /// <summary>
    /// Stands in for the stelem.i1 into m_modifiedPaint and takes the same array, index and value
    /// from the stack, so the store still happens.
    /// </summary>
    internal static void WriteModified(bool[] array, int index, bool value)
    {
        Frame frame = _current;
        if (frame != null && frame.Eligible)
        {
            // The store must be a true written into the tracked array, at the index just read,
            // with one pending input and no earlier flag.
            if (array != frame.Modified || !value || (uint)index >= array.Length ||
                !frame.HasInput || frame.InputIndex != index ||
                frame.HasFlag)
                frame.Eligible = false;
            else
            {
                frame.OldFlag = array[index];
                frame.FlagIndex = index;
                frame.HasFlag = true;
                // The cell counts as unchanged only if its flag was already true and, where the
                // settled array exists, that entry is false. The following settled store writes
                // false, so a settled cell would change.
                if (!frame.OldFlag || frame.Settled is { } s && s[index]) frame.Eligible = false;
            }
        }
        // Runs whether or not the frame is eligible. An out-of-range index throws here just as the
        // replaced stelem would.
        array[index] = value;
    }
    /// <summary>
    /// Stands in for the Color stelem into m_paintMask. Border cells are rejected: with pitch 65
    /// and width 64, index 65 is column 0 and 4224 is row 64, column 64, while 66 is interior.
    /// </summary>
    internal static void WritePaint(Color[] array, int index, Color value)
    {
        Frame frame = _current;
        if (frame != null && frame.Eligible)
        {
            // An unchanged interior cell writes the same value back to one exact index.
            if (array != frame.Paint || (uint)index >= array.Length ||
                !frame.DeepNorth || !frame.HasInput || !frame.HasFlag ||
                frame.FlagIndex != index || frame.InputIndex != index ||
                !frame.OldFlag || !SameColor(frame.Input, value) ||
                !SameColor(array[index], value) ||
                index % frame.Pitch == 0 || index % frame.Pitch == frame.Width ||
                index / frame.Pitch == 0 || index / frame.Pitch == frame.Width)
                frame.Eligible = false;
            else frame.Writes++;
            // Clears the pending pair in every eligible case, so a later unmatched read or flag is
            // caught by ObserveIndex or CanSkip.
            frame.HasInput = frame.HasFlag = false;
        }
        array[index] = value;
    }

    /// <summary>
    /// Compares all four channels bitwise through SameFloat.
    /// </summary>
    internal static bool SameColor(Color a, Color b) =>
        SameFloat(a.r, b.r) && SameFloat(a.g, b.g) && SameFloat(a.b, b.b) && SameFloat(a.a, b.a);
    private static bool SameFloat(float a, float b)
    {
        // +0 and -0 differ in raw storage; NaN and infinities are rejected.
        // Exact bits preserve save bytes.
        if (float.IsNaN(a) || float.IsInfinity(a) || float.IsNaN(b) || float.IsInfinity(b)) return false;
        FloatBits aa = new(), bb = new(); aa.Value = a; bb.Value = b; return aa.Bits == bb.Bits;
    }

    /// <summary>
    /// Decides whether the Poke at the end of DoOperation can be dropped. Only delayed equal to 1
    /// with paintOnly true qualifies.
    /// </summary>
    internal static bool CanSkip(Heightmap heightmap, int delayed, bool paintOnly)
    {
        Frame frame = _current;
        // Requires at least one observed cell, every mask read matched by an unchanged store,
        // nothing left pending, and still no foreign patch on any dependency.
        if (!_enabled || frame == null || !frame.Eligible || !frame.DeepNorth ||
            frame.Writes == 0 || frame.Writes != frame.Inputs ||
            frame.HasInput || frame.HasFlag ||
            delayed != 1 || !paintOnly || frame.Heightmap != heightmap ||
            heightmap.m_doLateUpdate != 0 || !ContractUnpatched()) return false;
        try
        {
            // Confirms the component still points at the heightmap, arrays and dimensions captured
            // in Begin. A throwing accessor means no skip.
            return _heightmap(frame.Comp) == heightmap && _paint(frame.Comp) == frame.Paint &&
                _modified(frame.Comp) == frame.Modified &&
                _snowSettled?.Invoke(frame.Comp) == frame.Settled &&
                _width(frame.Comp) == frame.Width && _pitch(frame.Comp) == frame.Pitch;
        }
        catch { return false; }
    }

    /// <summary>
    /// Replaces the Heightmap.Poke call in DoOperation. The heightmap that was the call's instance
    /// arrives as the first argument, and Poke runs with the same arguments unless skipping is
    /// proven.
    /// </summary>
    internal static void PokeIfChanged(Heightmap heightmap, int delayed, bool paintOnly)
    {
        if (!CanSkip(heightmap, delayed, paintOnly)) heightmap.Poke(delayed, paintOnly);
    }

    /// <summary>
    /// True only when every dependency carries no ILManipulator and only patches that this class
    /// recorded.
    /// </summary>
    private static bool ContractUnpatched()
    {
        for (int i = 0; i < _dependencies.Length; i++)
        {
            MethodBase target = _dependencies[i]; PatchInfo live = _livePatches[i];
            if (live.ilmanipulators.Length != 0 || !OnlyOurs(target, live.prefixes) ||
                !OnlyOurs(target, live.postfixes) || !OnlyOurs(target, live.transpilers) ||
                !OnlyOurs(target, live.finalizers)) return false;
        }
        return true;
    }
    /// <summary>
    /// Each patch must carry this Harmony id and match a recorded (target, method) pair. An empty
    /// array passes.
    /// </summary>
    private static bool OnlyOurs(MethodBase target, Patch[] patches)
    {
        foreach (Patch patch in patches)
        {
            if (patch.owner != _owner) return false;
            bool ours = false;
            foreach (var record in Installed)
                if (record.Target == target && record.Method == patch.PatchMethod) { ours = true; break; }
            if (!ours) return false;
        }
        return true;
    }

    /// <summary>
    /// Works on copies so the incoming instructions stay untouched, verifies the fingerprint, and
    /// retargets the Poke call.
    /// </summary>
    internal static IEnumerable<CodeInstruction> OperationTranspile(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.Select(c => new CodeInstruction(c)).ToList();
        if (Fingerprint(code) != ExpectedOperation)
            throw new InvalidOperationException("TerrainComp.DoOperation contract changed.");
        MethodInfo poke = AccessTools.Method(typeof(Heightmap), nameof(Heightmap.Poke), new[] { typeof(int), typeof(bool) });
        // Single throws when the call is absent or repeated, which aborts the patch. Call replaces
        // callvirt because the target is static, and the stacked arguments already match.
        CodeInstruction call = code.Single(c => c.Calls(poke)); call.opcode = OpCodes.Call;
        call.operand = AccessTools.Method(typeof(SnowRebuildOptimization), nameof(PokeIfChanged));
        return code;
    }

    /// <summary>
    /// Locates anchors in a nop-free list, checks the exact instruction shapes around them, then
    /// emits a copy of the full body with hooks.
    /// </summary>
    internal static IEnumerable<CodeInstruction> PaintTranspile(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        // Enter only the fingerprinted contract, then require the exact region gate,
        // masks and stores before enabling per-call observation.
        if (Fingerprint(code) != ExpectedPaint) throw new InvalidOperationException("TerrainComp.PaintCleared behavior contract changed.");
        // Offsets are counted in this nop-free list. Its elements are the same objects as in code,
        // so the reference comparisons below find them in the full list.
        var list = code.Where(c => c.opcode != OpCodes.Nop).ToList();
        MethodInfo mask = MaskMethod(); RequireContract(mask, MaskContract);
        FieldInfo modified = AccessTools.Field(typeof(TerrainComp), "m_modifiedPaint"), paint = AccessTools.Field(typeof(TerrainComp), "m_paintMask");
        MethodInfo region = AccessTools.Method(typeof(WorldGenerator), "IsDeepnorth", new[] { typeof(float), typeof(float) });
        int gate = list.FindIndex(c => c.Calls(region));
        // Exactly three mask calls are required, and the third is treated as the main cell's read.
        int[] masks = Enumerable.Range(0, list.Count).Where(i => list[i].Calls(mask)).ToArray();
        // One byte store is the modified flag. When the settled field exists, the second is the
        // settled write.
        int[] modifiedStores = Enumerable.Range(0, list.Count).Where(i => list[i].opcode == OpCodes.Stelem_I1).ToArray();
        int[] paintStores = Enumerable.Range(0, list.Count).Where(i => list[i].opcode == OpCodes.Stelem && Equals(list[i].operand, typeof(Color))).ToArray();
        if (gate < 0 || list.Count(c=>c.Calls(region))!=1 || masks.Length != 3 || modifiedStores.Length != (SnowSettledField == null ? 1 : 2) || paintStores.Length != 1 || list.Any(c => c.blocks.Count != 0))
            throw new InvalidOperationException("TerrainComp.PaintCleared read/write anchors changed.");
        int main = masks[2], modifiedStore = modifiedStores[0], paintStore = paintStores[0];
        // Without the settled field this equals modifiedStore, so the offsets below collapse onto
        // the single flag store.
        int settledStore = modifiedStores[modifiedStores.Length - 1];
        if (SnowSettledField != null)
        {
            // Expected settled write after the flag store: ldarg.0, ldfld of the settled field,
            // the same index local, constant 0, then stelem.i1 at +5.
            if (settledStore != modifiedStore + 5 ||
                list[modifiedStore + 1].opcode != OpCodes.Ldarg_0 ||
                !list[modifiedStore + 2].LoadsField(SnowSettledField) ||
                LocalIndex(list[modifiedStore + 3]) != LocalIndex(list[modifiedStore - 2]) ||
                !list[modifiedStore + 4].LoadsConstant(0L))
                throw new InvalidOperationException("TerrainComp.PaintCleared snow-settled write changed.");
        }
        // The main mask result is stored into a Color field f. The flag store is loaded as
        // ldarg.0, ldfld m_modifiedPaint, the index local and constant 1. Six instructions after
        // the last byte store comes the paint store, whose value is read from f. One non-negative
        // local feeds all three sites.
        if (!(main < modifiedStore && settledStore + 6 == paintStore && modifiedStore >= 4 && list[main + 1].opcode == OpCodes.Stfld && list[main + 1].operand is FieldInfo { FieldType: Type tf } f && tf == typeof(Color) && list[modifiedStore - 1].LoadsConstant(1L) && list[modifiedStore - 3].LoadsField(modified) && list[modifiedStore - 4].opcode == OpCodes.Ldarg_0 && list[settledStore + 1].opcode == OpCodes.Ldarg_0 && list[settledStore + 2].LoadsField(paint) && list[paintStore - 1].opcode == OpCodes.Ldfld && Equals(list[paintStore - 1].operand, f) && LocalIndex(list[main - 1]) >= 0 && LocalIndex(list[main - 1]) == LocalIndex(list[modifiedStore - 2]) && LocalIndex(list[main - 1]) == LocalIndex(list[settledStore + 3])))
            throw new InvalidOperationException("TerrainComp.PaintCleared main-cell store shape changed.");
        // The region result must feed a brfalse, in long or short form, followed four instructions
        // later by a paint-type load compared with constant 1.
        if (!IsBranch(list[gate + 1], OpCodes.Brfalse) || list[gate + 4].opcode != OpCodes.Ldfld || !Equals(list[gate + 4].operand, AccessTools.Field(typeof(TerrainOp.Settings), nameof(TerrainOp.Settings.m_paintType))) || !list[gate + 5].LoadsConstant(1L) || list[gate + 6].opcode != OpCodes.Ceq)
            throw new InvalidOperationException("Snow paint eligibility gate changed.");

        // Iterates the full list, nops included, so labels on nops are kept.
        var output = new List<CodeInstruction>();
        foreach (CodeInstruction original in code)
        {
            var copy = new CodeInstruction(original);
            // The dup copies the index argument sitting on top of the stack before the mask call.
            // Labels move to the dup so that branches reaching the call also pass through
            // ObserveIndex.
            if (original == list[main]) { var dup = new CodeInstruction(OpCodes.Dup, null); dup.labels.AddRange(copy.labels); copy.labels.Clear(); output.Add(dup); output.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SnowRebuildOptimization), nameof(ObserveIndex)))); }
            // The stack holds array, index and value, which matches WriteModified's parameters, so
            // only the opcode and operand change.
            if (original == list[modifiedStore]) { copy.opcode = OpCodes.Call; copy.operand = AccessTools.Method(typeof(SnowRebuildOptimization), nameof(WriteModified)); }
            // Likewise array, index and Color match WritePaint's parameters.
            if (original == list[paintStore]) { copy.opcode = OpCodes.Call; copy.operand = AccessTools.Method(typeof(SnowRebuildOptimization), nameof(WritePaint)); }
            output.Add(copy);
            // After the main mask call and after IsDeepnorth, a dup leaves the original result for
            // the next instruction while the hook consumes the copy.
            if (original == list[main] || original == list[gate])
            {
                output.Add(new CodeInstruction(OpCodes.Dup, null));
                output.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SnowRebuildOptimization), original == list[main] ? nameof(ObserveInput) : nameof(ObserveRegion))));
            }
        }
        return output;
    }
    /// <summary>
    /// Accepts the named branch or its short form, for example brfalse or brfalse.s.
    /// </summary>
    private static bool IsBranch(CodeInstruction code, OpCode op) => code.opcode == op || code.opcode.Name == op.Name + ".s";
    /// <summary>
    /// Returns the local slot a load instruction reads, or -1 for any other instruction.
    /// </summary>
    private static int LocalIndex(CodeInstruction c)
    {
        if (c.opcode == OpCodes.Ldloc_0) return 0;
        if (c.opcode == OpCodes.Ldloc_1) return 1;
        if (c.opcode == OpCodes.Ldloc_2) return 2;
        if (c.opcode == OpCodes.Ldloc_3) return 3;
        if (c.opcode != OpCodes.Ldloc && c.opcode != OpCodes.Ldloc_S) return -1;
        // The operand may be a LocalVariableInfo or a raw number, depending on how the instruction
        // was produced.
        return c.operand is LocalVariableInfo local ? local.LocalIndex : Convert.ToInt32(c.operand, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Looks up TerrainComp methods declared with the (Vector3, Vector3, TerrainOp.Settings)
    /// signature and throws MissingMethodException when one is absent.
    /// </summary>
    internal static MethodInfo Method(string name) =>
        AccessTools.DeclaredMethod(typeof(TerrainComp), name, new[] { typeof(Vector3), typeof(Vector3), typeof(TerrainOp.Settings) })
        ?? throw new MissingMethodException(name);
    /// <summary>
    /// Picks the compiler-generated local function whose name contains g__getMask|, returns Color
    /// and takes these five parameter types. Single throws unless exactly one matches.
    /// </summary>
    internal static MethodInfo MaskMethod() =>
        typeof(TerrainComp).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Single(m =>
            m.Name.Contains("g__getMask|") && m.ReturnType == typeof(Color) &&
            m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(Heightmap), typeof(TerrainComp), typeof(int), typeof(int), typeof(int) }));
    internal static MethodInfo PokeMethod() => AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.Poke), new[] { typeof(int), typeof(bool) });
    internal static MethodInfo RequestMethod() => AccessTools.DeclaredMethod(typeof(Heightmap), nameof(Heightmap.TrySetPaintOnlyRequest), new[] { typeof(bool) });
    /// <summary>
    /// Fingerprints the IL returned by PatchProcessor.GetOriginalInstructions, not the patched
    /// body.
    /// </summary>
    private static void RequireContract(MethodInfo method, string expected)
    {
        if (Fingerprint(PatchProcessor.GetOriginalInstructions(method)) != expected) throw new InvalidOperationException(method.Name + " original behavior contract changed.");
    }

    /// <summary>
    /// Hashes one line per non-nop instruction, made of the opcode and a normalised operand, so two
    /// bodies match when their executable instructions match even if labels or nops differ.
    /// </summary>
    internal static string Fingerprint(IEnumerable<CodeInstruction> instructions)
    {
        // Compare stable executable order independently of label identities.
        var code = instructions.ToList();
        var executable = code.Where(c => c.opcode != OpCodes.Nop).ToList();
        // Each label maps to the position of the next executable instruction. In [nop carrying L,
        // ldarg.0], L maps to 0, the position of ldarg.0.
        var labels = new Dictionary<Label, int>();
        int index = 0;
        foreach (CodeInstruction c in code)
        {
            foreach (Label label in c.labels) labels[label] = index;
            if (c.opcode != OpCodes.Nop) index++;
        }
        StringBuilder builder = new();
        foreach (CodeInstruction c in executable)
        {
            if (c.blocks.Count != 0)
                throw new InvalidOperationException("Unexpected exception region in snow behavior contract.");
            string opcode = c.opcode.Name;
            // Short and long branches produce the same text, so the choice of branch width does
            // not change the hash.
            if (c.opcode.FlowControl is FlowControl.Branch or FlowControl.Cond_Branch)
                opcode = opcode.EndsWith(".s", StringComparison.Ordinal) ? opcode[0..^2] : opcode;
            // Members are described by declaring type, name and types instead of metadata tokens,
            // and locals by slot. A label with no entry makes the dictionary lookup throw.
            string operand = c.operand switch {
                Label label => labels[label].ToString(CultureInfo.InvariantCulture),
                Label[] targets => string.Join(",", targets.Select(t => labels[t])),
                FieldInfo field => field.DeclaringType.FullName + "." + field.Name + ":" + field.FieldType.FullName,
                MethodBase method => method.DeclaringType.FullName + "::" + method.Name + "(" + string.Join(",", method.GetParameters().Select(p => p.ParameterType.FullName)) + ")",
                LocalVariableInfo local => local.LocalIndex.ToString(CultureInfo.InvariantCulture),
                Type type => type.FullName,
                null => "",
                _ => Convert.ToString(c.operand, CultureInfo.InvariantCulture) ?? ""
            };
            // Compiler-generated display class and local function names carry build-specific ordinals.
            operand = Regex.Replace(operand, @"<>c__DisplayClass\d+_", "<>c__DisplayClass_");
            operand = Regex.Replace(operand, @"(g__[^|]+)\|\d+_\d+", "$1");
            builder.Append(opcode).Append('|').Append(operand).Append('\n');
        }
        using SHA256 sha = SHA256.Create();
        // BitConverter gives uppercase hex pairs separated by dashes, and removing the dashes
        // leaves 64 characters.
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", "");
    }

    /// <summary>
    /// Adds one patch at Priority.Last, so this class's hook is ordered after others of the same
    /// kind.
    /// </summary>
    private static void Patch(Harmony harmony, MethodInfo target, string name, HarmonyPatchType kind)
    {
        MethodInfo patch = AccessTools.DeclaredMethod(typeof(SnowRebuildOptimization), name);
        // Recording before patching lets Install's rollback unpatch even a patch whose application
        // threw.
        Installed.Add((target, patch)); HarmonyMethod method = new(patch) { priority = Priority.Last };
        switch (kind)
        {
            case HarmonyPatchType.Prefix: harmony.Patch(target, prefix: method); break;
            case HarmonyPatchType.Transpiler: harmony.Patch(target, transpiler: method); break;
            case HarmonyPatchType.Finalizer: harmony.Patch(target, finalizer: method); break;
            default: throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }
}
