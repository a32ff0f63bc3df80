/*
 * Installs Harmony patches that remove repeated allocations and repeated work from several game
 * methods. Install hands each feature to InstallFeature. Every patch is recorded in Installed, and
 * if any lookup, IL check or Harmony call in a feature throws, only that feature's patches are
 * removed and a warning is logged. The transpiler classes copy the incoming IL, match one exact
 * instruction sequence, and rewrite it in place by turning dropped instructions into nops and
 * pointing calls at helper methods. Fades works differently: its prefix and postfix share a weak
 * per-fader snapshot table that Stop and scene shutdown reset, and Running gates both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix
{
    /// <summary>
    /// Small, Harmony-only replacements for repeated allocations in already
    /// running physics, rendering, input and audio code.  Each rewrite checks one exact
    /// stable IL pattern and declines the whole feature on any difference.
    /// </summary>
    internal static class RuntimeOptimizations
    {
        /// <summary>
        /// Every applied patch, in the order it was applied, as the target method paired with the
        /// patch method. InstallFeature uses the list count as a checkpoint so it can undo just the
        /// entries added after that point.
        /// </summary>
        private static readonly List<(MethodBase Original, MethodInfo Patch)> Installed = new List<(MethodBase, MethodInfo)>();

        /// <summary>
        /// Fades.Prefix and Fades.Postfix read this flag, so clearing it makes them fall back to
        /// running MaterialFader.Update unchanged.
        /// </summary>
        internal static bool Running { get; private set; }

        internal static void Install(Harmony harmony)
        {
            // Running is set before any feature is tried, so a second call returns at once even
            // when some features failed the first time.
            if (Running) return;
            Running = true;

            // Each InstallFeature call succeeds or fails independently, so a mismatch in one game
            // method leaves the other features in place.
            InstallFeature(harmony, "Chebyshev distance allocation", () =>
            {
                MethodInfo original = Required(typeof(Utils), nameof(Utils.ChebyshevDistance), typeof(Vector3), typeof(Vector3));
                Patch(harmony, original, typeof(Distance), nameof(Distance.Transpile), HarmonyPatchType.Transpiler);
            });

            InstallFeature(harmony, "Hotbar key allocation", () =>
                Patch(harmony, Required(typeof(Player), "Update"), typeof(Hotbar), nameof(Hotbar.Transpile), HarmonyPatchType.Transpiler));

            // All three collision patches share one feature, so if any of them throws, the ones
            // already applied are unpatched as well.
            InstallFeature(harmony, "Collision contact allocation", () =>
            {
                Patch(harmony, Required(typeof(Character), "OnCollisionStay", typeof(Collision)), typeof(Contacts), nameof(Contacts.CharacterTranspile), HarmonyPatchType.Transpiler);
                Patch(harmony, Required(typeof(ImpactEffect), "OnCollisionEnter", typeof(Collision)), typeof(Contacts), nameof(Contacts.DirectTranspile), HarmonyPatchType.Transpiler);
                Patch(harmony, Required(typeof(FloatingTerrain), "OnCollisionStay", typeof(Collision)), typeof(Contacts), nameof(Contacts.DirectTranspile), HarmonyPatchType.Transpiler);
            });

            InstallFeature(harmony, "Completed material fades", () =>
            {
                // Prepare runs before either patch is applied, so its IL check can reject the
                // feature before any prefix or postfix exists.
                MethodInfo update = Required(typeof(MaterialFader), "Update");
                Fades.Prepare(update);
                Patch(harmony, update, typeof(Fades), nameof(Fades.Prefix), HarmonyPatchType.Prefix);
                Patch(harmony, update, typeof(Fades), nameof(Fades.Postfix), HarmonyPatchType.Postfix);
                // Clearing the snapshot table on scene shutdown drops every recorded fader state
                // along with the scene.
                Patch(harmony, Required(typeof(ZNetScene), "Shutdown"), typeof(Fades), nameof(Fades.SceneShutdownPrefix), HarmonyPatchType.Prefix);
            });

            InstallFeature(harmony, "Cooking station slot keys", () =>
            {
                // The nested Status type is needed to build the exact GetSlot and SetSlot
                // signatures. A missing type throws here, which skips the feature.
                Type status = typeof(CookingStation).GetNestedType("Status", BindingFlags.Public | BindingFlags.NonPublic)
                              ?? throw new MissingMemberException("CookingStation.Status");
                // Patching continues only when Status is an enum backed by Int32.
                Require(status.IsEnum && Enum.GetUnderlyingType(status) == typeof(int), "CookingStation.Status is no longer an Int32 enum.");
                // GetSlot is matched with by-ref string, float, Status and bool parameters, so
                // DeclaredMethod finds only that exact overload.
                Patch(harmony, Required(typeof(CookingStation), "GetSlot", typeof(int), typeof(string).MakeByRefType(), typeof(float).MakeByRefType(), status.MakeByRefType(), typeof(bool).MakeByRefType()),
                      typeof(CookingSlotKeys), nameof(CookingSlotKeys.Transpile), HarmonyPatchType.Transpiler);
                Patch(harmony, Required(typeof(CookingStation), "SetSlot", typeof(int), typeof(string), typeof(float), status, typeof(bool), typeof(long)),
                      typeof(CookingSlotKeys), nameof(CookingSlotKeys.Transpile), HarmonyPatchType.Transpiler);
            });

            InstallFeature(harmony, "Looping sound registration", () =>
            {
                MethodInfo original = Required(typeof(AudioMan), "RegisterLoopingSound", typeof(ZSFX));
                // Prepare runs before the prefix is applied, so a failure there leaves nothing to
                // roll back.
                LoopingSoundRegistration.Prepare(original);
                Patch(harmony, original, typeof(LoopingSoundRegistration), nameof(LoopingSoundRegistration.Prefix), HarmonyPatchType.Prefix);
            });
        }

        /// <summary>
        /// This does not unpatch anything. Clearing Running returns Fades to the original
        /// behaviour, and Installed is only emptied, not replayed through Unpatch.
        /// </summary>
        internal static void Stop()
        {
            Running = false;
            Fades.Clear();
            Installed.Clear();
        }

        /// <summary>
        /// Runs one feature's install action and logs success. On any exception it undoes this
        /// feature's recorded patches, then logs the cause as a warning instead of rethrowing.
        /// </summary>
        private static void InstallFeature(Harmony harmony, string name, Action install)
        {
            // Entries at or above this index belong to the feature being installed.
            int checkpoint = Installed.Count;
            try
            {
                install();
                LiquidStuckFixPlugin.Log.LogInfo("Installed runtime optimization: " + name + ".");
            }
            catch (Exception ex)
            {
                // Rolls back in reverse order of application, stopping at the checkpoint so
                // earlier features are untouched.
                for (int i = Installed.Count - 1; i >= checkpoint; i--)
                {
                    var patch = Installed[i];
                    // An entry leaves Installed only when its Unpatch succeeds. A failed rollback
                    // is logged and the entry stays listed.
                    try { harmony.Unpatch(patch.Original, patch.Patch); Installed.RemoveAt(i); }
                    catch (Exception rollback) { LiquidStuckFixPlugin.Log.LogError("Could not roll back " + name + ": " + rollback.Message); }
                }
                LiquidStuckFixPlugin.Log.LogWarning("Runtime optimization skipped (" + name + "): " + ex.Message);
            }
        }

        /// <summary>
        /// DeclaredMethod matches only methods declared on the type itself with exactly these
        /// parameter types. A null result becomes a MissingMethodException, which InstallFeature
        /// catches and logs.
        /// </summary>
        private static MethodInfo Required(Type type, string name, params Type[] arguments) =>
            AccessTools.DeclaredMethod(type, name, arguments) ?? throw new MissingMethodException(type.FullName, name);

        /// <summary>
        /// Resolves the named patch method on the helper class and applies it as a prefix, postfix
        /// or transpiler on the original.
        /// </summary>
        private static void Patch(Harmony harmony, MethodBase original, Type type, string name, HarmonyPatchType kind)
        {
            MethodInfo replacement = AccessTools.DeclaredMethod(type, name) ?? throw new MissingMethodException(type.FullName, name);
            // The pair is recorded before harmony.Patch runs, so a patch call that throws part way
            // still gets an Unpatch attempt during rollback.
            Installed.Add((original, replacement));
            var method = new HarmonyMethod(replacement) { priority = Priority.Normal };
            switch (kind)
            {
                case HarmonyPatchType.Prefix: harmony.Patch(original, prefix: method); break;
                case HarmonyPatchType.Postfix: harmony.Patch(original, postfix: method); break;
                case HarmonyPatchType.Transpiler: harmony.Patch(original, transpiler: method); break;
                // Only the three patch kinds used above are accepted.
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Clones each instruction so the rewriters edit their own list and leave the instructions
        /// they were given unchanged.
        /// </summary>
        private static List<CodeInstruction> Copy(IEnumerable<CodeInstruction> input) =>
            input.Select(code => new CodeInstruction(code)).ToList();

        /// <summary>
        /// Changing only the opcode and operand keeps the instruction's labels and exception
        /// blocks. Any branch that targeted it still lands on a valid nop.
        /// </summary>
        private static void Nop(CodeInstruction code)
        {
            code.opcode = OpCodes.Nop;
            code.operand = null;
        }

        /// <summary>
        /// Turns a failed check into an exception that InstallFeature reports as a skipped feature.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Utils.ChebyshevDistance creates a three-value array for Mathf.Max. The
        /// rewrite keeps the three subtractions and their order, then replaces only
        /// that reduction with a three-value float maximum.
        /// </summary>
        internal static class Distance
        {
            /// <summary>
            /// MaxArray is the float[] overload of Mathf.Max that the rewrite removes. MaxValues is
            /// the three-argument replacement that takes the same three values straight from the
            /// stack.
            /// </summary>
            private static readonly MethodInfo MaxArray = Required(typeof(Mathf), nameof(Mathf.Max), typeof(float[]));
            private static readonly MethodInfo Abs = Required(typeof(Mathf), nameof(Mathf.Abs), typeof(float));
            private static readonly MethodInfo MaxValues = Required(typeof(Distance), nameof(Max3), typeof(float), typeof(float), typeof(float));

            /// <summary>
            /// Returns the largest of three floats; on a tie the earlier argument wins. Example: 1,
            /// 5, 3 gives first = 1, then 5 &gt; 1 sets first = 5, then 3 &gt; 5 is false, so the
            /// result is 5.
            /// </summary>
            internal static float Max3(float first, float second, float third)
            {
                if (second > first) first = second;
                if (third > first) first = third;
                return first;
            }

            /// <summary>
            /// Throws through Require when the IL does not match, so Harmony's patch call fails and
            /// the feature is rolled back.
            /// </summary>
            internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            {
                Require(TryRewrite(instructions.ToList(), out List<CodeInstruction> rewritten), "Utils.ChebyshevDistance no longer has the expected three-value array expression.");
                return rewritten;
            }

            /// <summary>
            /// Matches the whole method body. The pattern is: push 3, newarr float32, then for each
            /// of x, y and z the sequence dup, index, ldarg.0 field, ldarg.1 field, sub, Mathf.Abs,
            /// stelem.r4, then the Max(float[]) call and ret. The array steps are erased, leaving
            /// the three Abs results on the stack.
            /// </summary>
            internal static bool TryRewrite(IReadOnlyList<CodeInstruction> original, out List<CodeInstruction> result)
            {
                var rewritten = Copy(original);
                result = rewritten;
                // Positions of non-nop instructions, taken before any erasure, so the walk ignores
                // existing nops and is not thrown off by the ones it creates.
                int[] significant = Enumerable.Range(0, rewritten.Count).Where(i => rewritten[i].opcode != OpCodes.Nop).ToArray();
                int cursor = 0;
                // Tests the next significant instruction, optionally erases it, and advances the
                // cursor. It returns false at the end of the body or on any mismatch.
                bool Next(Func<CodeInstruction, bool> predicate, bool erase = false)
                {
                    if (cursor >= significant.Length || !predicate(rewritten[significant[cursor]])) return false;
                    if (erase) Nop(rewritten[significant[cursor]]);
                    cursor++;
                    return true;
                }
                // The array length constant and the newarr are erased first, so no array is ever
                // allocated.
                if (!Next(c => c.LoadsConstant(3), erase: true) ||
                    !Next(c => c.opcode == OpCodes.Newarr && Equals(c.operand, typeof(float)), erase: true))
                    return false;

                string[] fieldNames = { nameof(Vector3.x), nameof(Vector3.y), nameof(Vector3.z) };
                // index also serves as the expected array slot, so the components must appear in
                // x, y, z order and stored to slots 0, 1 and 2.
                for (int index = 0; index < 3; index++)
                {
                    FieldInfo field = AccessTools.Field(typeof(Vector3), fieldNames[index]);
                    // dup and the slot index only served the array store, so both are erased.
                    if (!Next(c => c.opcode == OpCodes.Dup, erase: true) ||
                        !Next(c => c.LoadsConstant(index), erase: true)) return false;
                    // The subtraction and Abs call are kept exactly, so each difference is
                    // computed as before and stays on the stack for Max3.
                    if (!Next(c => c.opcode == OpCodes.Ldarg_0) || !Next(c => c.LoadsField(field)) ||
                        !Next(c => c.opcode == OpCodes.Ldarg_1) || !Next(c => c.LoadsField(field)) ||
                        !Next(c => c.opcode == OpCodes.Sub) || !Next(c => c.Calls(Abs)) ||
                        !Next(c => c.opcode == OpCodes.Stelem_R4, erase: true)) return false;
                }
                // With three floats already on the stack in x, y, z order, changing the call
                // target to Max3 consumes them directly.
                if (cursor >= significant.Length || !rewritten[significant[cursor]].Calls(MaxArray)) return false;
                rewritten[significant[cursor]].opcode = OpCodes.Call;
                rewritten[significant[cursor++]].operand = MaxValues;
                // The method must end with ret right after the max call. Any trailing instruction
                // rejects the rewrite.
                return Next(c => c.opcode == OpCodes.Ret) && cursor == significant.Length;
            }
        }

        /// <summary>
        /// Player.Update deliberately uses two quite different key formats for the
        /// main and alternate hotbar rows, so each is forwarded to its exact helper.
        /// </summary>
        internal static class Hotbar
        {
            /// <summary>
            /// Format is the string.Format(string, object) overload that the original calls with a
            /// boxed int. Key and AltKey take the unboxed int instead.
            /// </summary>
            private static readonly MethodInfo Format = Required(typeof(string), nameof(string.Format), typeof(string), typeof(object));
            private static readonly MethodInfo Key = Required(typeof(Hotbar), nameof(KeyName), typeof(int));
            private static readonly MethodInfo AltKey = Required(typeof(Hotbar), nameof(AltKeyName), typeof(int));
            /// <summary>
            /// _format is the NumberFormatInfo instance the cached names were built under. The two
            /// arrays start empty so the first call always builds them.
            /// </summary>
            private static NumberFormatInfo _format;
            private static string[] _keys = Array.Empty<string>(), _altKeys = Array.Empty<string>();

            internal static string KeyName(int slot) => Name(slot, false);
            internal static string AltKeyName(int slot) => Name(slot, true);

            /// <summary>
            /// Returns a cached name for slots 0 to 15 and formats any other slot on each call.
            /// </summary>
            private static string Name(int slot, bool alternate)
            {
                NumberFormatInfo format = CultureInfo.CurrentCulture.NumberFormat;
                // The cache is rebuilt whenever CurrentCulture.NumberFormat is a different object
                // instance, so cached names follow the same culture that string.Format uses.
                if (!ReferenceEquals(_format, format))
                {
                    _format = format;
                    _keys = new string[16];
                    _altKeys = new string[16];
                    for (int i = 0; i < _keys.Length; i++)
                    {
                        _keys[i] = string.Format("Hotbar{0}", i);
                        _altKeys[i] = string.Format("Hotbar{0}Alt", i);
                    }
                }
                // The unsigned comparison rejects negative slots as well. Example: slot -1 becomes
                // 4294967295, which is not below 16, so it falls through to string.Format.
                return unchecked((uint)slot) < (uint)_keys.Length
                    ? alternate ? _altKeys[slot] : _keys[slot]
                    : string.Format(alternate ? "Hotbar{0}Alt" : "Hotbar{0}", slot);
            }

            internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
            {
                Require(TryRewrite(instructions.ToList(), out List<CodeInstruction> rewritten), "Player.Update no longer has exactly the two supported hotbar key formats.");
                return rewritten;
            }

            /// <summary>
            /// Each ldstr of either format must be followed by ldloc, box Int32 and the Format
            /// call, with no labels on those three. Exactly one plain and one alternate occurrence
            /// must be found.
            /// </summary>
            internal static bool TryRewrite(IReadOnlyList<CodeInstruction> original, out List<CodeInstruction> result)
            {
                result = Copy(original);
                int plain = 0, alternate = 0;
                for (int i = 0; i < result.Count; i++)
                {
                    if (result[i].opcode != OpCodes.Ldstr || !(result[i].operand is string format)) continue;
                    // Other string literals in Player.Update are left alone.
                    if (format != "Hotbar{0}" && format != "Hotbar{0}Alt") continue;
                    // A label on one of the following instructions would let a branch enter the
                    // middle of the sequence, so such a layout is rejected instead of rewritten.
                    if (i + 3 >= result.Count || !result[i + 1].IsLdloc() || result[i + 2].opcode != OpCodes.Box ||
                        !Equals(result[i + 2].operand, typeof(int)) || !result[i + 3].Calls(Format) ||
                        result[i + 1].labels.Count != 0 || result[i + 2].labels.Count != 0 || result[i + 3].labels.Count != 0) return false;
                    bool isAlt = format == "Hotbar{0}Alt";
                    if (isAlt) alternate++; else plain++;
                    // The format string and the box are erased. The local's int stays on the stack
                    // as the helper's argument.
                    Nop(result[i]);
                    Nop(result[i + 2]);
                    result[i + 3].opcode = OpCodes.Call;
                    result[i + 3].operand = isAlt ? AltKey : Key;
                    // Skips past the rewritten sequence so its instructions are not scanned again.
                    i += 3;
                }
                // Exactly one plain and one alternate site must be rewritten. Zero, or a second
                // copy of either, fails the feature.
                return plain == 1 && alternate == 1;
            }
        }

        /// <summary>
        /// Reading Unity's contacts property copies all contacts for every check.
        /// The direct forms replace only constant zero indexes; the Character
        /// loop has one proven non-aliased array local and is forwarded through a local.
        /// </summary>
        internal static class Contacts
        {
            /// <summary>
            /// ArrayGetter is the contacts property that copies the array on each read. CountGetter
            /// and the helpers read the same data through contactCount and GetContact.
            /// </summary>
            private static readonly MethodInfo ArrayGetter = AccessTools.PropertyGetter(typeof(Collision), nameof(Collision.contacts));
            private static readonly MethodInfo CountGetter = AccessTools.PropertyGetter(typeof(Collision), nameof(Collision.contactCount));
            private static readonly MethodInfo ContactGetter = Required(typeof(Contacts), nameof(ContactAt), typeof(Collision), typeof(int));
            private static readonly MethodInfo NormalGetter = AccessTools.PropertyGetter(typeof(ContactPoint), nameof(ContactPoint.normal));
            private static readonly MethodInfo NormalAtMethod = Required(typeof(Contacts), nameof(NormalAt), typeof(Collision), typeof(int));

            /// <summary>
            /// Checks the index against contactCount and throws IndexOutOfRangeException for
            /// out-of-range values. The unsigned cast also rejects negative indexes.
            /// </summary>
            internal static ContactPoint ContactAt(Collision collision, int index)
            {
                if (unchecked((uint)index) >= unchecked((uint)collision.contactCount)) throw new IndexOutOfRangeException();
                return collision.GetContact(index);
            }

            /// <summary>
            /// Stands in for the original's element address plus normal getter, reading the normal
            /// from the returned contact copy instead.
            /// </summary>
            private static Vector3 NormalAt(Collision collision, int index) => ContactAt(collision, index).normal;

            internal static IEnumerable<CodeInstruction> DirectTranspile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
            {
                List<CodeInstruction> input = instructions.ToList();
                // ImpactEffect must use one length read, while the other patched method must use
                // none, so the expected shape depends on the declaring type.
                bool impactEffect = __originalMethod.DeclaringType == typeof(ImpactEffect);
                Require(TryRewriteDirect(input, impactEffect, out List<CodeInstruction> rewritten), __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name + " has an unexpected contact-array use.");
                return rewritten;
            }

            /// <summary>
            /// Every contacts getter call must be followed by one of three shapes. ldlen becomes
            /// contactCount. A zero index followed by ldelem ContactPoint becomes ContactAt. A zero
            /// index, ldelema and the normal getter becomes NormalAt (not for ImpactEffect). Any
            /// other use fails the whole rewrite.
            /// </summary>
            internal static bool TryRewriteDirect(IReadOnlyList<CodeInstruction> original, bool impact, out List<CodeInstruction> result)
            {
                result = Copy(original);
                int counts = 0, contacts = 0;
                for (int i = 0; i < result.Count; i++)
                {
                    if (!result[i].Calls(ArrayGetter)) continue;
                    if (i + 1 < result.Count && result[i + 1].opcode == OpCodes.Ldlen && result[i + 1].labels.Count == 0)
                    {
                        // The Collision the getter would have been called on is still on the
                        // stack, so calling contactCount on it replaces both the getter and ldlen.
                        result[i].opcode = OpCodes.Callvirt;
                        result[i].operand = CountGetter;
                        Nop(result[i + 1]);
                        counts++;
                    }
                    else if (i + 2 < result.Count && result[i + 1].LoadsConstant(0L) && IsContactLoad(result[i + 2]) && result[i + 1].labels.Count == 0 && result[i + 2].labels.Count == 0)
                    {
                        // Erasing the getter leaves the Collision on the stack under the kept zero
                        // constant, which matches ContactAt's two parameters.
                        Nop(result[i]);
                        result[i + 2].opcode = OpCodes.Call;
                        result[i + 2].operand = ContactGetter;
                        contacts++;
                    }
                    else if (!impact && i + 3 < result.Count && result[i + 1].LoadsConstant(0L) &&
                             result[i + 2].opcode == OpCodes.Ldelema && Equals(result[i + 2].operand, typeof(ContactPoint)) &&
                             result[i + 3].Calls(NormalGetter) && result[i + 1].labels.Count == 0 && result[i + 2].labels.Count == 0 && result[i + 3].labels.Count == 0)
                    {
                        // Both the getter and ldelema are erased, so Collision and index reach
                        // NormalAt, which replaces the normal property read.
                        Nop(result[i]);
                        Nop(result[i + 2]);
                        result[i + 3].opcode = OpCodes.Call;
                        result[i + 3].operand = NormalAtMethod;
                        contacts++;
                    }
                    else return false;
                }
                // Reaching here means every getter matched a known shape. Exactly one element read
                // is required, plus one length read only for ImpactEffect.
                return contacts == 1 && counts == (impact ? 1 : 0);
            }

            internal static IEnumerable<CodeInstruction> CharacterTranspile(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
            {
                Require(TryRewriteCharacter(instructions.ToList(), generator, out List<CodeInstruction> rewritten), "Character.OnCollisionStay no longer uses its contact array only for the supported loop.");
                return rewritten;
            }

            /// <summary>
            /// The contacts getter must appear once and be stored straight into a local. That local
            /// must never be stored to elsewhere or have its address taken. It may be loaded
            /// exactly twice: once as array, index local, ldelem ContactPoint, and once as array,
            /// ldlen.
            /// </summary>
            internal static bool TryRewriteCharacter(IReadOnlyList<CodeInstruction> original, ILGenerator generator, out List<CodeInstruction> result)
            {
                result = Copy(original);
                int production = -1;
                // A second getter call fails the rewrite, so only the single production site is
                // considered.
                for (int i = 0; i < result.Count; i++) if (result[i].Calls(ArrayGetter)) { if (production >= 0) return false; production = i; }
                // The store right after the getter fixes which local holds the contact array.
                if (production < 0 || production + 1 >= result.Count || !TryLocal(result[production + 1], store: true, out int source)) return false;

                int ldelem = -1, ldlen = -1;
                for (int i = 0; i < result.Count; i++)
                {
                    // The producing store itself is skipped. Any other store or address-of for
                    // that local could change the array, so it disqualifies the method.
                    if (i == production + 1) continue;
                    if (TryLocal(result[i], store: true, out int storedTarget) && storedTarget == source) return false;
                    if (IsLocalAddress(result[i], source)) return false;
                    if (!TryLocal(result[i], store: false, out int loaded) || loaded != source) continue;
                    // The first indexed load claims ldelem and the first length load claims ldlen.
                    // A repeat of either, or any other use, falls to the final else and fails.
                    if (i + 2 < result.Count && result[i + 1].IsLdloc() && IsContactLoad(result[i + 2]) && ldelem < 0) ldelem = i;
                    else if (i + 1 < result.Count && result[i + 1].opcode == OpCodes.Ldlen && ldlen < 0) ldlen = i;
                    else return false;
                }
                // Both uses are required, and a branch target on any instruction that changes
                // shape would let control arrive with a different stack, so such labels reject the
                // rewrite.
                if (ldelem < 0 || ldlen < 0 || result[production + 1].labels.Count != 0 || result[ldelem + 1].labels.Count != 0 || result[ldelem + 2].labels.Count != 0 || result[ldlen + 1].labels.Count != 0) return false;

                // A new Collision local replaces the array local. The old array local is no longer
                // written or read afterwards.
                LocalBuilder local = generator.DeclareLocal(typeof(Collision));
                // Erasing the getter leaves the Collision itself to be stored into the new local.
                Nop(result[production]);
                result[production + 1].opcode = OpCodes.Stloc;
                result[production + 1].operand = local;
                // The array load becomes a load of the Collision. The existing index load stays,
                // so ContactAt receives Collision and index.
                result[ldelem].opcode = OpCodes.Ldloc;
                result[ldelem].operand = local;
                result[ldelem + 2].opcode = OpCodes.Call;
                result[ldelem + 2].operand = ContactGetter;
                // The length load likewise switches to the Collision and then calls contactCount
                // in place of ldlen.
                result[ldlen].opcode = OpCodes.Ldloc;
                result[ldlen].operand = local;
                result[ldlen + 1].opcode = OpCodes.Callvirt;
                result[ldlen + 1].operand = CountGetter;
                return true;
            }

            /// <summary>
            /// Matches an ldelem whose operand is the ContactPoint type, the form the element reads
            /// are checked for.
            /// </summary>
            private static bool IsContactLoad(CodeInstruction instruction) =>
                instruction.opcode == OpCodes.Ldelem && Equals(instruction.operand, typeof(ContactPoint));

            /// <summary>
            /// Taking the local's address would allow writes through the reference, so this is
            /// treated like a store.
            /// </summary>
            private static bool IsLocalAddress(CodeInstruction code, int local) =>
                (code.opcode == OpCodes.Ldloca || code.opcode == OpCodes.Ldloca_S) && LocalIndex(code.operand) == local;

            /// <summary>
            /// Converts the operand forms a local-variable instruction can carry into a slot
            /// number. Any other operand returns -1, which callers treat as no match.
            /// </summary>
            private static int LocalIndex(object operand)
            {
                switch (operand)
                {
                    case LocalBuilder builder: return builder.LocalIndex;
                    case LocalVariableInfo info: return info.LocalIndex;
                    case byte index: return index;
                    case sbyte index: return index;
                    case short index: return index;
                    case int index: return index;
                    default: return -1;
                }
            }

            /// <summary>
            /// Reports whether the instruction stores to (or, with store false, loads from) a
            /// local, and which slot. Short forms take their slot from their position in the array:
            /// Stloc_2 yields 2.
            /// </summary>
            private static bool TryLocal(CodeInstruction code, bool store, out int index)
            {
                index = -1;
                var shortForms = store
                    ? new[] { OpCodes.Stloc_0, OpCodes.Stloc_1, OpCodes.Stloc_2, OpCodes.Stloc_3 }
                    : new[] { OpCodes.Ldloc_0, OpCodes.Ldloc_1, OpCodes.Ldloc_2, OpCodes.Ldloc_3 };
                for (int i = 0; i < shortForms.Length; i++) if (code.opcode == shortForms[i]) { index = i; return true; }
                // Long and _S forms take their slot from the operand. An operand LocalIndex cannot
                // read leaves index at -1 and the result false.
                if (code.opcode == (store ? OpCodes.Stloc : OpCodes.Ldloc) || code.opcode == (store ? OpCodes.Stloc_S : OpCodes.Ldloc_S)) index = LocalIndex(code.operand);
                return index >= 0;
            }
        }

        /// <summary>
        /// MaterialFader writes the same block every frame even when every render
        /// fade is already at its end value. The postfix learns only the exact
        /// original ordinary frame; later frames can then skip identical writes.
        /// </summary>
        internal static class Fades
        {
            /// <summary>
            /// Snapshot taken after an original Update on a finished fader: the block object it
            /// used and its renderers in order.
            /// </summary>
            private sealed class Applied
            {
                internal MaterialPropertyBlock Block;
                internal Renderer[] Renderers = Array.Empty<Renderer>();
            }

            /// <summary>
            /// Keys are held weakly, so a destroyed fader's snapshot does not keep it alive. Clear
            /// swaps in a new table instead of removing entries.
            /// </summary>
            private static ConditionalWeakTable<MaterialFader, Applied> _applied = new ConditionalWeakTable<MaterialFader, Applied>();
            /// <summary>
            /// Field accessors set by Prepare. While any is null, Prefix and Postfix fall back to
            /// the original behaviour.
            /// </summary>
            private static AccessTools.FieldRef<MaterialFader, bool> _started;
            private static AccessTools.FieldRef<MaterialFader.FadeProperty, bool> _finished;
            private static AccessTools.FieldRef<MaterialFader, MaterialPropertyBlock> _block;

            /// <summary>
            /// Binds the private fields and checks that MaterialFader.Update has exactly one fade
            /// update, exactly one block apply, no field stores and no object creation, and calls
            /// only the listed list and enumerator members. Skipping a frame relies on Update
            /// having no other effects.
            /// </summary>
            internal static void Prepare(MethodInfo update)
            {
                _started = AccessTools.FieldRefAccess<MaterialFader, bool>("m_started");
                _finished = AccessTools.FieldRefAccess<MaterialFader.FadeProperty, bool>("m_finished");
                _block = AccessTools.FieldRefAccess<MaterialFader, MaterialPropertyBlock>("m_propertyBlock");
                // GetOriginalInstructions reads the unpatched IL, so patches already on Update do
                // not affect the check.
                List<CodeInstruction> il = PatchProcessor.GetOriginalInstructions(update);
                MethodInfo fadeUpdate = Required(typeof(MaterialFader.FadeProperty), nameof(MaterialFader.FadeProperty.Update), typeof(float), typeof(MaterialPropertyBlock).MakeByRefType());
                MethodInfo setBlock = Required(typeof(Renderer), nameof(Renderer.SetPropertyBlock), typeof(MaterialPropertyBlock));
                // Fail before any fade exists if MaterialFader changes beyond the
                // invariants this code can safely preserve.
                Require(il.Count(c => c.Calls(fadeUpdate)) == 1 && il.Count(c => c.Calls(setBlock)) == 1 &&
                        il.All(c => c.opcode != OpCodes.Stfld && c.opcode != OpCodes.Stsfld && c.opcode != OpCodes.Newobj) &&
                        il.Where(c => c.opcode.FlowControl == FlowControl.Call).All(c => AllowedCall(c.operand as MethodInfo, fadeUpdate, setBlock)),
                        "MaterialFader.Update has changed beyond the supported fade-and-apply loop.");
            }

            /// <summary>
            /// Permits the two known calls, Time.deltaTime, and enumeration members of the
            /// FadeProperty and Renderer lists. Calls with no MethodInfo operand, such as
            /// constructors, count as disallowed.
            /// </summary>
            private static bool AllowedCall(MethodInfo method, MethodInfo fadeUpdate, MethodInfo setBlock)
            {
                if (method == null) return false;
                if (method == fadeUpdate || method == setBlock || method == AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime))) return true;
                Type owner = method.DeclaringType;
                return (owner == typeof(List<MaterialFader.FadeProperty>) ||
                        owner == typeof(List<Renderer>) ||
                        owner == typeof(List<MaterialFader.FadeProperty>.Enumerator) ||
                        owner == typeof(List<Renderer>.Enumerator) ||
                        owner == typeof(IDisposable)) && (method.Name == "GetEnumerator" || method.Name == "MoveNext" || method.Name == "get_Current" || method.Name == "Dispose");
            }

            /// <summary>
            /// True only when every fade property is present and marked finished. A null or empty
            /// list returns false, so a fader with no properties always runs the original.
            /// </summary>
            internal static bool AllFinished(List<MaterialFader.FadeProperty> properties)
            {
                if (_finished == null || properties == null || properties.Count == 0) return false;
                for (int i = 0; i < properties.Count; i++)
                    if (properties[i] == null || !_finished(properties[i])) return false;
                return true;
            }

            internal static bool Prefix(MaterialFader __instance, bool __runOriginal)
            {
                // Another prefix has already skipped the original, and returning false keeps it
                // skipped.
                if (!__runOriginal) return false;
                // The skip is considered only while running, after the fader has started, and once
                // every fade is finished.
                if (!Running || _started == null || _block == null || !_started(__instance) || !AllFinished(__instance.m_fadeProperties)) return true;
                // The recorded block must be the same object the fader holds now. A new block
                // means the renderers have not received it yet.
                if (!_applied.TryGetValue(__instance, out Applied value) || value == null || !ReferenceEquals(value.Block, _block(__instance))) return true;
                List<Renderer> renderers = __instance.m_renderers;
                // The renderer list must match the snapshot in length, then element by element in
                // the same order. Any added, removed or reordered renderer lets the original run
                // and the postfix record again.
                if (renderers == null || value.Renderers.Length != renderers.Count) return true;
                for (int i = 0; i < renderers.Count; i++) if (!ReferenceEquals(value.Renderers[i], renderers[i])) return true;
                // Only the exact finished state, with the already-proven identity,
                // makes the expensive per-renderer writes redundant.
                return false;
            }

            /// <summary>
            /// Records the state after an original Update that ran on a started, fully finished
            /// fader. The first finished frame therefore still runs the original, and later
            /// identical frames can be skipped.
            /// </summary>
            internal static void Postfix(MaterialFader __instance, bool __runOriginal)
            {
                // Frames whose original was skipped do not reach the snapshot code, so the stored
                // state always comes from a real run.
                if (!Running || !__runOriginal || _started == null || _block == null || !_started(__instance) || !AllFinished(__instance.m_fadeProperties) || __instance.m_renderers == null) return;
                Applied value = _applied.GetOrCreateValue(__instance);
                value.Block = _block(__instance);
                List<Renderer> renderers = __instance.m_renderers;
                // The array is reallocated only when the renderer count changes, and equal-length
                // snapshots are overwritten in place.
                if (value.Renderers.Length != renderers.Count) value.Renderers = new Renderer[renderers.Count];
                renderers.CopyTo(value.Renderers);
            }

            /// <summary>
            /// Replacing the table drops every snapshot at once, so each fader must finish a real
            /// Update again before it can be skipped.
            /// </summary>
            internal static void Clear() { _applied = new ConditionalWeakTable<MaterialFader, Applied>(); }
            internal static void SceneShutdownPrefix() { Clear(); }
        }
    }
}
