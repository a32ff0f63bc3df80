/*
 * Speeds up the static Heightmap.HaveQueuedRebuild(point, radius) by injecting code at the top of
 * its body that walks the heightmap registry itself and stops at the first heightmap that contains
 * the point and has a pending rebuild, instead of first collecting every matching heightmap into
 * the shared scratch list. Install checks that the rewritten method and the members it stands in
 * for still have the exact IL shapes assumed here, then adds the transpiler last. At run time
 * TryQuery answers only while enabled and while the recorded Harmony patch state passes the
 * compatibility check; otherwise the injected code jumps into the untouched original body. Stop
 * only switches the shortcut off, and the transpiler stays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using HarmonyLib.Public.Patching;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

internal static class HeightmapRebuildLookup
{
    private static readonly MethodInfo Query = Required("HaveQueuedRebuild", typeof(Vector3), typeof(float));
    private static readonly MethodInfo Range = Required("FindHeightmap", typeof(Vector3), typeof(float), typeof(List<Heightmap>));
    private static readonly MethodInfo All = Required("GetAllHeightmaps");
    private static readonly MethodInfo Inside = Required("IsPointInside", typeof(Vector3), typeof(float));
    private static readonly MethodInfo Queued = Required("HaveQueuedRebuild");
    private static readonly MethodInfo Rewrite = AccessTools.DeclaredMethod(typeof(HeightmapRebuildLookup), nameof(Transpile));
    /// <summary>
    /// Order matters: Install reads the HaveQueuedRebuild(Vector3, float) entry as _states[0].
    /// </summary>
    private static readonly MethodBase[] Dependencies = { Query, Range, All, Inside, Queued };
    /// <summary>
    /// One Harmony PatchInfo per dependency, in Dependencies order; empty while not installed.
    /// </summary>
    private static HarmonyLib.PatchInfo[] _states = Array.Empty<HarmonyLib.PatchInfo>();
    private static HarmonyLib.Patch _ownQueryPatch;
    /// <summary>
    /// The Heightmap class's own static scratch list; TryQuery clears it as the original body's
    /// first step does.
    /// </summary>
    private static List<Heightmap> _scratch;
    private static bool _enabled;
    private static bool _installed;
    private static bool _warned;
    private static string _owner;

    /// <summary>
    /// Runs at most once until Stop. Any failure in validation, patching or locating its own patch
    /// leaves the shortcut disabled, removes this class's transpiler from HaveQueuedRebuild and
    /// logs a warning instead of throwing.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        if (_installed)
        {
            return;
        }

        try
        {
            // Throws if FindHeightmap, GetAllHeightmaps or HaveQueuedRebuild() differ from the
            // shapes TryQuery reproduces; the catch then skips the optimization.
            ValidateDependencies();
            _scratch = (List<Heightmap>)AccessTools.DeclaredField(typeof(Heightmap), "s_tempHmaps")
                .GetValue(null);
            _owner = harmony.Id;
            // Stop leaves the transpiler in place; a copy left by an earlier install would hand this
            // one an already rewritten body, so it is removed first.
            harmony.Unpatch(Query, Rewrite);
            _states = Dependencies.Select(PatchManager.ToPatchInfo).ToArray();
            // Priority.Last makes this transpiler run after any others, so ValidateQuery sees the
            // body they produced and throws unless it still matches the expected shape.
            harmony.Patch(Query, transpiler: new HarmonyMethod(Rewrite) { priority = Priority.Last });
            // Single throws unless exactly one transpiler from this Harmony id with Transpile as
            // its method is listed, and that throw is handled like any other install failure.
            _ownQueryPatch = _states[0].transpilers.Single(patch => patch.owner == _owner &&
                patch.PatchMethod == Rewrite);
            _installed = true;
            _enabled = true;
            _warned = false;
            LiquidStuckFixPlugin.Log.LogInfo("Installed live Heightmap queued-rebuild lookup optimization.");
        }
        catch (Exception ex)
        {
            _enabled = false;
            try
            {
                harmony.Unpatch(Query, Rewrite);
            }
            catch (Exception rollback)
            {
                LiquidStuckFixPlugin.Log.LogError($"Could not roll back terrain lookup: {rollback.Message}");
            }

            LiquidStuckFixPlugin.Log.LogWarning($"Skipped terrain lookup optimization: {ex.Message}");
        }
    }

    /// <summary>
    /// Disables the shortcut without unpatching: the injected code keeps calling TryQuery, which
    /// now returns false, so the original body runs. Install can be called again later.
    /// </summary>
    internal static void Stop()
    {
        _enabled = false;
        _installed = false;
        _owner = null;
        _warned = false;
        _states = Array.Empty<HarmonyLib.PatchInfo>();
        _ownQueryPatch = null;
        _scratch = null;
    }

    /// <summary>
    /// Returns whether it answered; result carries the answer only then. Example: with registry [A
    /// inside, not queued; B outside, queued; C inside, queued], A and B are skipped, C sets result
    /// true and it returns at once; if no heightmap matches it returns true with result false.
    /// </summary>
    internal static bool TryQuery(Vector3 point, float radius, out bool result)
    {
        result = false;
        if (!_enabled || !ContractUnpatched())
        {
            return false;
        }

        // Matches the original body's first step, which empties the scratch list before
        // FindHeightmap refills it; here the list is left empty.
        _scratch.Clear();
        foreach (Heightmap heightmap in Heightmap.GetAllHeightmaps())
        {
            // ValidateDependencies proved GetAllHeightmaps returns the registry FindHeightmap
            // walks and HaveQueuedRebuild() only compares a field, so testing both here gives the
            // original answer without building the list.
            if (!heightmap.IsPointInside(point, radius) || !heightmap.HaveQueuedRebuild())
            {
                continue;
            }

            result = true;
            return true;
        }

        return true;
    }

    /// <summary>
    /// Logs once per install when the compatibility check fails; TryQuery then declines so the
    /// original methods and their hooks run.
    /// </summary>
    private static bool ContractUnpatched()
    {
        if (HarmonyPatchCompatibility.AllowsOnlyTargetTranspiler(_states, _ownQueryPatch))
        {
            return true;
        }

        if (!_warned)
        {
            _warned = true;
            LiquidStuckFixPlugin.Log.LogInfo("Terrain queued-rebuild lookup uses the original path while related Harmony hooks are present.");
        }

        return false;
    }

    /// <summary>
    /// Prepends: call TryQuery(point, radius, out decision); if it returns false, branch to the
    /// first original instruction, otherwise return decision. The original instructions follow
    /// unchanged apart from carrying the new label.
    /// </summary>
    internal static IEnumerable<CodeInstruction> Transpile(
        IEnumerable<CodeInstruction> instructions,
        ILGenerator generator)
    {
        List<CodeInstruction> original = instructions.ToList();
        // Throws while patching when the incoming body, possibly already changed by earlier
        // transpilers, is not the expected shape, so Harmony's Patch call fails and Install rolls
        // back.
        ValidateQuery(original);
        List<CodeInstruction> code = original.Select(code => new CodeInstruction(code)).ToList();
        LocalBuilder decision = generator.DeclareLocal(typeof(bool));
        Label originalStart = generator.DefineLabel();
        code[0].labels.Add(originalStart);
        code.InsertRange(0, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Ldloca, decision),
            new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(
                typeof(HeightmapRebuildLookup), nameof(TryQuery))),
            new CodeInstruction(OpCodes.Brfalse, originalStart),
            new CodeInstruction(OpCodes.Ldloc, decision),
            new CodeInstruction(OpCodes.Ret)
        });
        return code;
    }

    /// <summary>
    /// After removing Nops, GetAllHeightmaps must be exactly a load of s_heightmaps and a return,
    /// and HaveQueuedRebuild() exactly this.m_doLateUpdate == 2.
    /// </summary>
    internal static void ValidateDependencies()
    {
        ValidateRange(PatchProcessor.GetOriginalInstructions(Range));
        List<CodeInstruction> all = Compact(PatchProcessor.GetOriginalInstructions(All));
        FieldInfo registry = AccessTools.DeclaredField(typeof(Heightmap), "s_heightmaps");
        Require(registry?.FieldType == typeof(List<Heightmap>) && all.Count == 2 &&
                all[0].LoadsField(registry) && all[1].opcode == OpCodes.Ret,
            "GetAllHeightmaps no longer exposes the original registry.");
        List<CodeInstruction> queued = Compact(PatchProcessor.GetOriginalInstructions(Queued));
        FieldInfo queue = AccessTools.DeclaredField(typeof(Heightmap), "m_doLateUpdate");
        Require(queue?.FieldType == typeof(int) && queued.Count == 5 &&
                queued[0].opcode == OpCodes.Ldarg_0 && queued[1].LoadsField(queue) &&
                queued[2].LoadsConstant(2L) && queued[3].opcode == OpCodes.Ceq &&
                queued[4].opcode == OpCodes.Ret,
            "HaveQueuedRebuild no longer reads the original pending flag.");
    }

    internal static void ValidateQuery(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = Compact(instructions);
        // This form keeps the current heightmap in local 1 and the returned flag in local 2;
        // dropping the store/reload pair and renumbering local 2 to 1 yields the 29-instruction
        // form, e.g. the stloc.2 at 17 moves to 15 and the ldloc.2 at 29 to 27.
        if (code.Count == 31)
        {
            // The removed pair must carry no labels or exception markers, otherwise dropping it
            // would lose a branch target or region boundary.
            Require(code[12].opcode == OpCodes.Stloc_1 && code[13].opcode == OpCodes.Ldloc_1 &&
                    code[12].labels.Count == 0 && code[13].labels.Count == 0 &&
                    code[12].blocks.Count == 0 && code[13].blocks.Count == 0 &&
                    code[17].opcode == OpCodes.Stloc_2 && code[29].opcode == OpCodes.Ldloc_2,
                "Unexpected terrain temporary locals.");
            code.RemoveRange(12, 2);
            code[15] = new CodeInstruction(code[15]) { opcode = OpCodes.Stloc_1 };
            code[27] = new CodeInstruction(code[27]) { opcode = OpCodes.Ldloc_1 };
        }

        FieldInfo scratch = AccessTools.DeclaredField(typeof(Heightmap), "s_tempHmaps");
        // Also requires s_tempHmaps to be a static readonly List<Heightmap>, the same list Install
        // stores and TryQuery clears.
        Require(code.Count == 29 && scratch?.FieldType == typeof(List<Heightmap>) && scratch.IsStatic &&
                scratch.IsInitOnly, "Queued-rebuild body changed.");
        // Expected body: clear scratch, FindHeightmap(point, radius, scratch), then foreach over
        // scratch returning true at the first heightmap whose HaveQueuedRebuild() is true, and
        // false after the loop.
        CheckOps(code,
            OpCodes.Ldsfld, OpCodes.Callvirt, OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Ldsfld,
            OpCodes.Call, OpCodes.Ldsfld, OpCodes.Callvirt, OpCodes.Stloc_0, OpCodes.Br,
            OpCodes.Ldloca_S, OpCodes.Call, OpCodes.Callvirt, OpCodes.Brfalse, OpCodes.Ldc_I4_1,
            OpCodes.Stloc_1, OpCodes.Leave, OpCodes.Ldloca_S, OpCodes.Call, OpCodes.Brtrue,
            OpCodes.Leave, OpCodes.Ldloca_S, OpCodes.Constrained, OpCodes.Callvirt,
            OpCodes.Endfinally, OpCodes.Ldc_I4_0, OpCodes.Ret, OpCodes.Ldloc_1, OpCodes.Ret);
        Require(code[0].LoadsField(scratch) && code[4].LoadsField(scratch) &&
                code[6].LoadsField(scratch) &&
                code[1].Calls(AccessTools.DeclaredMethod(typeof(List<Heightmap>), nameof(List<Heightmap>.Clear))) &&
                code[5].Calls(Range) && code[12].Calls(Queued), "Queued-rebuild calls changed.");
        // Indices of GetEnumerator, get_Current, MoveNext, constrained and Dispose, then of each
        // ldloca.s of the enumerator.
        CheckEnumerator(code, 7, 11, 18, 22, 23, 10, 17, 21);
        // Loop entry jumps to the MoveNext test, a false HaveQueuedRebuild() continues, a match
        // leaves to return local 1, MoveNext true goes back to the body, and loop exit leaves to
        // return false.
        CheckBranch(code, 9, 17);
        CheckBranch(code, 13, 17);
        CheckBranch(code, 16, 27);
        CheckBranch(code, 19, 10);
        CheckBranch(code, 20, 25);
        // The try begins at the initial br, the finally at the enumerator load before Dispose, and
        // it ends at endfinally.
        CheckRegions(code, 9, 21, 24);
    }

    /// <summary>
    /// FindHeightmap must be exactly: for each heightmap in s_heightmaps, if IsPointInside(point,
    /// radius) add it to the given list.
    /// </summary>
    internal static void ValidateRange(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = Compact(instructions);
        FieldInfo registry = AccessTools.DeclaredField(typeof(Heightmap), "s_heightmaps");
        Require(code.Count == 24 && registry?.FieldType == typeof(List<Heightmap>),
            "Heightmap range body changed.");
        CheckOps(code,
            OpCodes.Ldsfld, OpCodes.Callvirt, OpCodes.Stloc_0, OpCodes.Br,
            OpCodes.Ldloca_S, OpCodes.Call, OpCodes.Stloc_1, OpCodes.Ldloc_1,
            OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Callvirt, OpCodes.Brfalse, OpCodes.Ldarg_2,
            OpCodes.Ldloc_1, OpCodes.Callvirt, OpCodes.Ldloca_S, OpCodes.Call, OpCodes.Brtrue,
            OpCodes.Leave, OpCodes.Ldloca_S, OpCodes.Constrained, OpCodes.Callvirt,
            OpCodes.Endfinally, OpCodes.Ret);
        Require(code[0].LoadsField(registry) && code[10].Calls(Inside) &&
                code[14].Calls(AccessTools.DeclaredMethod(typeof(List<Heightmap>), nameof(List<Heightmap>.Add))),
            "Heightmap range calls changed.");
        CheckEnumerator(code, 1, 5, 16, 20, 21, 4, 15, 19);
        CheckBranch(code, 3, 15);
        CheckBranch(code, 11, 15);
        CheckBranch(code, 17, 4);
        CheckBranch(code, 18, 23);
        CheckRegions(code, 3, 19, 22);
    }

    /// <summary>
    /// Confirms the foreach runs over List&lt;Heightmap&gt;.Enumerator stored in local 0; each
    /// address operand may be a LocalVariableInfo or a raw index, and both are reduced to an int.
    /// </summary>
    private static void CheckEnumerator(
        List<CodeInstruction> c,
        int get,
        int current,
        int next,
        int constrained,
        int dispose,
        params int[] addresses)
    {
        Type enumerator = typeof(List<Heightmap>.Enumerator);
        Require(c[get].Calls(AccessTools.DeclaredMethod(typeof(List<Heightmap>), nameof(List<Heightmap>.GetEnumerator))) &&
                c[current].Calls(AccessTools.PropertyGetter(enumerator, "Current")) &&
                c[next].Calls(AccessTools.DeclaredMethod(enumerator, nameof(List<Heightmap>.Enumerator.MoveNext))) &&
                Equals(c[constrained].operand, enumerator) &&
                c[dispose].Calls(AccessTools.DeclaredMethod(typeof(IDisposable), nameof(IDisposable.Dispose))),
            "Terrain enumeration changed.");
        foreach (int address in addresses)
        {
            object value = c[address].operand;
            int index = value is LocalVariableInfo local ? local.LocalIndex : Convert.ToInt32(value);
            Require(index == 0, "Terrain enumerator local changed.");
        }
    }

    /// <summary>
    /// Requires exactly one try/finally: one marker at each of the three given indices and none
    /// anywhere else, so nested or extra handlers fail.
    /// </summary>
    private static void CheckRegions(List<CodeInstruction> c, int begin, int finallyStart, int end)
    {
        for (int i = 0; i < c.Count; ++i)
        {
            ExceptionBlockType? expected = i == begin
                ? ExceptionBlockType.BeginExceptionBlock
                : i == finallyStart
                    ? ExceptionBlockType.BeginFinallyBlock
                    : i == end
                        ? ExceptionBlockType.EndExceptionBlock
                        : null;
            Require(c[i].blocks.Count == (expected.HasValue ? 1 : 0) &&
                    (!expected.HasValue || c[i].blocks[0].blockType == expected.Value),
                "Terrain exception region changed.");
        }
    }

    /// <summary>
    /// Callers check c.Count first, so expected has an entry for each index.
    /// </summary>
    private static void CheckOps(List<CodeInstruction> c, params OpCode[] expected)
    {
        for (int i = 0; i < c.Count; ++i)
        {
            Require(LongBranch(c[i].opcode) == expected[i], $"Terrain instruction changed at {i}.");
        }
    }

    /// <summary>
    /// Maps short branch forms to long ones so either encoding matches the template.
    /// </summary>
    private static OpCode LongBranch(OpCode op)
    {
        if (op == OpCodes.Br_S)
        {
            return OpCodes.Br;
        }

        if (op == OpCodes.Brtrue_S)
        {
            return OpCodes.Brtrue;
        }

        if (op == OpCodes.Brfalse_S)
        {
            return OpCodes.Brfalse;
        }

        return op == OpCodes.Leave_S ? OpCodes.Leave : op;
    }

    private static void CheckBranch(List<CodeInstruction> c, int at, int target)
    {
        // Passes only when the operand is a label attached to the target instruction.
        Require(c[at].operand is Label label && c[target].labels.Contains(label), "Terrain branch changed.");
    }

    private static List<CodeInstruction> Compact(IEnumerable<CodeInstruction> codes)
    {
        // Nops vary between builds, so all index templates apply to the Nop-free list.
        return codes.Where(c => c.opcode != OpCodes.Nop).ToList();
    }

    /// <summary>
    /// Runs from static field initializers, so a missing Heightmap method makes the type's
    /// initialization throw.
    /// </summary>
    private static MethodInfo Required(string name, params Type[] args)
    {
        return AccessTools.DeclaredMethod(typeof(Heightmap), name, args) ??
               throw new MissingMethodException(typeof(Heightmap).FullName, name);
    }

    private static void Require(bool value, string message)
    {
        if (!value)
        {
            throw new InvalidOperationException(message);
        }
    }
}
