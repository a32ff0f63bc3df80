/*
 * Pins the exact code the shared TTL lookup relies on. Resolve walks outward from UpdateTTL,
 * HaveInstanceInSector and a few Vector2s and ZDOID operators through calls into a fixed set of
 * types. Validate fingerprints every collected method that has a body and checks it against the
 * Expected table, and ValidateTtl does the same for the instructions a transpiler receives.
 * Fingerprint hashes a normalized text form of a method's locals, exception blocks and
 * instructions, built with Signature and TypeName, so short branch forms and nops do not change
 * the result. Any mismatch throws InvalidOperationException, which TtlInstanceLookup.Install turns
 * into skipping the feature.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix;

internal static class TtlInstanceLookupContract
{
    /// <summary>
    /// Maps each dependency's Signature text to the uppercase hex SHA-256 that Fingerprint must
    /// produce for it; a method missing from the table is rejected like a changed one.
    /// </summary>
    private static readonly Dictionary<string, string> Expected = new()
    {
["UnityEngine.Component::get_transform():UnityEngine.Transform:instance"]="C010DCFE33B212DA0137CEB65A8B6807C37C32837EFF7292E0A4B66488A68BBE",
["UnityEngine.Object::CompareBaseObjects(UnityEngine.Object,UnityEngine.Object):System.Boolean:static"]="F93CDB5B6AB63544B7CD97C7D46F1419659E93ED76FECF581E8E3D38F8C7303F",
["UnityEngine.Object::GetCachedPtr():System.IntPtr:instance"]="00E5DBAC39904A7E49E69339018C100343F71846FCE74FE27E4856AE15594C83",
["UnityEngine.Object::IsNativeObjectAlive(UnityEngine.Object):System.Boolean:static"]="216ED76BCC39FE0A3C2AB9213F9E7B27D5CF53D11B21AF8BA76DA1CDBDE1BE46",
["UnityEngine.Object::op_Implicit(UnityEngine.Object):System.Boolean:static"]="DF6EBBA48472D38511ECC042E01E18DD09B52AEED2AB272690A1A54525884B62",
["UnityEngine.Transform::get_position():UnityEngine.Vector3:instance"]="73DAD2DF53109E61C578C69EAFCA885D38F04C2EB2A7C74EC54C992BDC6C3773",
["Utils::FloorToInt(System.Single):System.Int32:static"]="8AFAA2B3301D5179E0919707F2718C5E9445B2050670B1205B949FACE3B5E564",
["Vector2s::.ctor(System.Int32,System.Int32):void:instance"]="99CACD678AFBC6F4C09C441BED77F3B6322467B80BC6A9A084610C23F6D4F56D",
["Vector2s::Equals(Vector2s):System.Boolean:instance"]="4698AE0BBE64C80B9229421E02A20D3DA0685C17208CC4D7941B393D36CF382B",
["Vector2s::GetHashCode():System.Int32:instance"]="855F0D7F75E7378F2F9E373921BCE6D2BA1942D724F1DD6781DC4145E318566D",
["Vector2s::op_Equality(Vector2s,Vector2s):System.Boolean:static"]="C35017CCBCDE9C5BA334BD71B6DA6738DB056527BE62DF170C50EC35F66DE912",
["Vector2s::op_Inequality(Vector2s,Vector2s):System.Boolean:static"]="8FA53CB1B94502D41DA257832D09B24F374D3F3FABC30C28CA41E93C9A53F141",
["ZDOID::get_ID():System.UInt32:instance"]="9C836537D688B184112D7156C1F4BB5D1D8576E69E4F499BAA724B1C94569612",
["ZDOID::get_UserKey():System.UInt16:instance"]="735414B481A936DDD5DCB51452D34F4F819CA03E7545F3431E82878BD3454D13",
["ZDOID::op_Inequality(ZDOID,ZDOID):System.Boolean:static"]="1EDB9511C4F79F39D2E93F3B05AB0E34E236F8D55DF99B39C1587829AC0028EF",
["ZNetScene::HaveInstanceInSector(Vector2s):System.Boolean:instance"]="98C7F68DBD3829619AEFA393959C096A2C9AC8B8D66E3F75628240282FAAB9BC",
["ZNetScene::get_instance():ZNetScene:static"]="A2F67673AF4E28987ACF3E29BE6AD2C4CF3A32E463E84BEBBF54E46761F7AF1A",
["ZoneSystem::GetZone(UnityEngine.Vector3):Vector2s:static"]="CE524EA98DD7B4B219F49F8CB813B916F6B7E619664D6F4B1FEAA055DCCD7D3D",
["ZoneSystem::UpdateTTL(System.Single):System.Void:instance"]="383EB38087A80D7348BF1C981590006BA6E9147327EB967C9484B3CCD54079C7",
};

    internal static MethodBase[] Resolve()
    {
        var roots = new List<MethodBase>
        {
            AccessTools.DeclaredMethod(typeof(ZoneSystem), "UpdateTTL", new[] { typeof(float) }),
            AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.HaveInstanceInSector), new[] { typeof(Vector2s) }),
            AccessTools.DeclaredMethod(typeof(Vector2s), "Equals", new[] { typeof(Vector2s) }),
            AccessTools.DeclaredMethod(typeof(Vector2s), nameof(Vector2s.GetHashCode)),
            AccessTools.DeclaredMethod(typeof(Vector2s), "op_Inequality", new[] { typeof(Vector2s), typeof(Vector2s) }),
            AccessTools.DeclaredMethod(typeof(ZDOID), "op_Inequality", new[] { typeof(ZDOID), typeof(ZDOID) }),
        };
        // Calls are followed only into these types, plus ZNetScene.get_instance and
        // ZoneSystem.GetZone; calls elsewhere are neither walked nor fingerprinted.
        var allowed = new HashSet<Type> { typeof(Vector2s), typeof(ZDOID), typeof(Utils), typeof(UnityEngine.Object), typeof(UnityEngine.Component), typeof(UnityEngine.Transform) };
        var visited = new HashSet<MethodBase>();
        // roots grows during the loop, so the index loop also visits every method appended, while
        // visited skips repeats and cycles.
        for (var index = 0; index < roots.Count; index++)
        {
            var method = roots[index] ?? throw new InvalidOperationException("TTL dependency unavailable.");
            // Methods without an IL body stay in visited, and so in the result, but nothing is
            // read from them.
            if (!visited.Add(method) || method.GetMethodBody() == null) { continue; }
            foreach (var code in PatchProcessor.GetOriginalInstructions(method))
            {
                if (!(code.operand is MethodBase target)) { continue; }
                // Destroy calls on UnityEngine.Object are never followed.
                if (target.DeclaringType == typeof(UnityEngine.Object) && target.Name.StartsWith("Destroy", StringComparison.Ordinal)) { continue; }
                if (allowed.Contains(target.DeclaringType) || (target.DeclaringType == typeof(ZNetScene) && target.Name == "get_instance") || (target.DeclaringType == typeof(ZoneSystem) && target.Name == nameof(ZoneSystem.GetZone))) { roots.Add(target); }
            }
        }
        // Ordinal sorting by Signature makes the order independent of the walk order.
        return visited.OrderBy(Signature, StringComparer.Ordinal).ToArray();
    }

    internal static MethodBase[] Validate()
    {
        var field = AccessTools.DeclaredField(typeof(ZNetScene), "m_instances");
        // The registry must still be a private instance Dictionary<ZDO, ZNetView>, because
        // TtlInstanceLookup reads it through a typed field ref.
        if (!(field?.FieldType == typeof(Dictionary<ZDO, ZNetView>) && field.IsPrivate && !field.IsStatic)) { throw new InvalidOperationException("Scene registry field changed."); }
        var dependencies = Resolve();
        foreach (var method in dependencies)
        {
            // Bodiless methods cannot be fingerprinted and are accepted as they are.
            if (method.GetMethodBody() == null) { continue; }
            if (!Expected.TryGetValue(Signature(method), out var expected) || Fingerprint(method, PatchProcessor.GetOriginalInstructions(method)) != expected) { throw new InvalidOperationException($"Unknown TTL dependency: {Signature(method)}"); }
        }
        return dependencies;
    }

    internal static void ValidateTtl(IEnumerable<CodeInstruction> instructions)
    {
        var method = AccessTools.DeclaredMethod(typeof(ZoneSystem), "UpdateTTL", new[] { typeof(float) });
        var code = instructions.ToList();
        // Hashes the instructions as received rather than the stored original IL.
        if (!Expected.TryGetValue(Signature(method), out var expected) || Fingerprint(method, code) != expected) { throw new InvalidOperationException("Original synchronous TTL loop changed."); }
        var query = AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.HaveInstanceInSector), new[] { typeof(Vector2s) });
        // Exactly one call is required because Transpile rewrites only the first match.
        if (code.Count(code => code.Calls(query)) != 1) { throw new InvalidOperationException("TTL occupancy query call is not unique."); }
    }

    internal static string Fingerprint(MethodBase method, IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        // Each label maps to the count of non-nop instructions before it, so a label on a nop
        // points at the next real instruction. Example: nop with L1, ldarg.0, br L1 gives L1
        // position 0 and the line br:0.
        var labels = new Dictionary<Label, int>();
        var position = 0;
        foreach (var instruction in code)
        {
            foreach (var label in instruction.labels) { labels[label] = position; }
            if (instruction.opcode != OpCodes.Nop) { position++; }
        }
        // The text begins with the signature, then one line per local giving its type and pinned
        // flag.
        var builder = new System.Text.StringBuilder(Signature(method)).Append('\n');
        foreach (var local in method.GetMethodBody().LocalVariables)
        {
            builder.Append("local:").Append(TypeName(local.LocalType)).Append(':').Append(local.IsPinned).Append('\n');
        }
        foreach (var instruction in code)
        {
            // Exception-block markers are written even for nops, before the nop itself is skipped.
            foreach (var block in instruction.blocks) { builder.Append("block:").Append(block.blockType).Append(':').Append(TypeName(block.catchType)).Append('\n'); }
            if (instruction.opcode == OpCodes.Nop) { continue; }
            var opcode = instruction.opcode.Name;
            var operand = instruction.operand;
            // Branch and switch opcodes drop a .s suffix, so br.s and br produce the same line.
            if (operand is Label || operand is Label[]) { opcode = opcode.EndsWith(".s", StringComparison.Ordinal) ? opcode.Substring(0, opcode.Length - 2) : opcode; }
            // Shorthand constants become ldc.i4 with an explicit number: ldc.i4.3 gives ldc.i4:3
            // and ldc.i4.m1 gives ldc.i4:-1, while ldc.i4.s only loses its suffix and keeps its
            // operand.
            if (opcode.StartsWith("ldc.i4.", StringComparison.Ordinal) && opcode != "ldc.i4.s")
            {
                operand = opcode == "ldc.i4.m1" ? -1 : int.Parse(opcode.Substring(7), CultureInfo.InvariantCulture);
                opcode = "ldc.i4";
            }
            else if (opcode == "ldc.i4.s") { opcode = "ldc.i4"; }
            // Argument and local shorthands such as ldloc.2 become ldloc:2; .s forms keep their
            // operand, which the branches below print.
            foreach (var prefix in new[] { "ldarg", "ldarga", "starg", "ldloc", "ldloca", "stloc" })
            {
                if (!opcode.StartsWith(prefix + ".", StringComparison.Ordinal)) { continue; }
                var rest = opcode.Substring(prefix.Length + 1);
                if (rest != "s") { operand = int.Parse(rest, CultureInfo.InvariantCulture); }
                opcode = prefix; break;
            }
            builder.Append(opcode).Append(':');
            if (operand is Label label) { builder.Append(labels[label]); }
            else if (operand is Label[] targets) { builder.Append(string.Join(",", targets.Select(target => labels[target]))); }
            else if (operand is MemberInfo member) { builder.Append(Signature(member)); }
            else if (operand is LocalVariableInfo local) { builder.Append(local.LocalIndex); }
            else if (operand is ParameterInfo parameter) { builder.Append(parameter.Position + (method.IsStatic ? 0 : 1)); }
            else if (operand is string text) { builder.Append(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text))); }
            else if (operand != null) { builder.Append(Convert.ToString(operand, CultureInfo.InvariantCulture)); }
            builder.Append('\n');
        }
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The result is the SHA-256 of the UTF-8 text as uppercase hex without dashes, the form
        // stored in Expected.
        return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(builder.ToString()))).Replace("-", "");
    }

    internal static string Signature(MemberInfo member)
    {
        if (member is Type type) { return TypeName(type); }
        if (member is FieldInfo field) { return TypeName(field.DeclaringType) + "::" + field.Name + ":" + TypeName(field.FieldType); }
        if (member is MethodBase method)
        {
            // Constructors are not MethodInfo and get void, so one reads
            // Vector2s::.ctor(System.Int32,System.Int32):void:instance, while a void method shows
            // System.Void.
            return TypeName(method.DeclaringType) + "::" + method.Name + "(" + string.Join(",", method.GetParameters().Select(parameter => TypeName(parameter.ParameterType))) + "):" + ((method as MethodInfo)?.ReturnType is { } result ? TypeName(result) : "void") + (method.IsStatic ? ":static" : ":instance");
        }
        // Properties, events and other member operands throw, which fails validation and so the
        // install.
        throw new InvalidOperationException("Unsupported TTL metadata operand: " + member);
    }

    private static string TypeName(Type type)
    {
        // null gives an empty string, which is what non-catch exception blocks show as their catch
        // type.
        if (type == null) { return ""; }
        if (type.IsByRef) { return TypeName(type.GetElementType()) + "&"; }
        if (type.IsPointer) { return TypeName(type.GetElementType()) + "*"; }
        // Arrays add commas for rank, so a rank 2 int array reads System.Int32[,]; generic
        // parameters become ! and their position, and constructed generics print the definition's
        // full name with each argument named recursively.
        if (type.IsArray) { return TypeName(type.GetElementType()) + "[" + new string(',', type.GetArrayRank() - 1) + "]"; }
        if (type.IsGenericParameter) { return "!" + type.GenericParameterPosition; }
        if (type.IsGenericType) { return type.GetGenericTypeDefinition().FullName + "<" + string.Join(",", type.GetGenericArguments().Select(TypeName)) + ">"; }
        return type.FullName;
    }
}
