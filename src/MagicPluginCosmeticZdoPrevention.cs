/*
 * Keeps the launch, hit, iceblock-destroyed and Nova ring visuals of four MagicPlugin items from
 * spawning as networked objects, while still letting other peers see them. TryInstall checks the
 * MagicPlugin version and the exact shapes of the Valheim methods and fields it needs, then
 * patches them. Each ZNetScene.Awake re-probes the prefab graphs into static references and a
 * CosmeticFeature mask, which the hooks consult. On the owner, thread-static context from the
 * FireProjectileBurst and Projectile.OnHit hooks lets the EffectList.Create prefix recognise a
 * matching effect list and force ZNetView initialisation off, so those instances stay local. The
 * owner then writes a marker int onto the carrier ZDO (projectile, Aoe or iceblock) or broadcasts
 * RPC_OnHit, and remote clients replay the visual locally when the object is created, the hit RPC
 * arrives or the ZDO is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix
{
    internal static class MagicPluginCosmeticZdoPrevention
    {
        /// <summary>
        /// Item prefab names the probes look up. Each must equal the found prefab's name by ordinal
        /// comparison, so a renamed or cloned prefab leaves the feature that uses it disabled.
        /// </summary>
        private const string FlameStaffName = "BMP_FlameStaff";
        private const string ThunderStaffName = "BMP_ThunderStaff";
        private const string ArcticStaffName = "BMP_ArcticStaff";
        private const string IceScepterName = "BMP_IceScepter";

        /// <summary>
        /// Carrier prefabs whose network objects receive the marker. Their hashes, computed below,
        /// are also compared with ZDO.GetPrefab() at runtime to pick the right replay.
        /// </summary>
        private const string FlameProjectileName = "bmp_flamewand_projectile";
        private const string ThunderProjectileName = "bmp_lightningwand_projectile";
        private const string ArcticProjectileName = "BMP_ArcticStaff_Ice_Projectile";
        private const string ArcticIceblockerName = "BMP_ArcticStaff_Iceblocker";
        private const string IceScepterNovaAoeName = "BMP_DvergerStaffNova_aoe";

        /// <summary>
        /// Cosmetic prefabs whose instances are kept local on the owner and replayed locally on
        /// remote clients.
        /// </summary>
        private const string FlameLaunchEffectName = "BMP_Fx_FlameStaff_Launch";
        private const string ThunderLaunchEffectName = "BMP_Fx_ThunderStaff_Launch";
        private const string ArcticLaunchEffectName = "BMP_Fx_ArcticStaff_Iceshard_Launch";
        private const string ThunderExplosionEffectName = "bmp_lightningwand_explosion";
        private const string ArcticHitEffectName = "BMP_Vfx_ArcticStaff_Ice_Hit";
        private const string ColdHitSoundName = "BMP_Sfx_Dragon_Coldball_Explode";
        private const string ArcticDestroyedEffectName = "BMP_Vfx_ArcticStaff_Iceblocker_Destroyed";
        private const string ArcticDestroyedSoundName = "BMP_Sfx_ArcticStaff_Ice_Destroyed";
        private const string IceScepterNovaRingName = "bmp_fx_DvergerMage_Nova_ring";

        /// <summary>
        /// Expected TimedDestruction timeouts of the networked cosmetics. IsSafeNetworkCosmetic
        /// matches them within 0.01, and a prefab with another timeout leaves its feature disabled.
        /// </summary>
        private const float LaunchEffectLifetime = 8f;
        private const float ArcticHitEffectLifetime = 8f;
        private const float ColdHitSoundLifetime = 3f;
        private const float ArcticDestroyedEffectLifetime = 5f;
        private const float ArcticDestroyedSoundLifetime = 4f;
        /// <summary>
        /// Upper bound for the Nova Aoe m_ttl, which becomes the ring's explicit lifetime.
        /// NovaSuppressionTokenLifetime is how many seconds a suppressed ring waits for its
        /// Aoe.Setup.
        /// </summary>
        private const float MaximumExplicitCosmeticLifetime = 30f;
        private const float NovaSuppressionTokenLifetime = 3f;

        /// <summary>
        /// TryInstall refuses any parsed MagicPlugin version that compares lower than this.
        /// </summary>
        private static readonly Version MinimumCosmeticPatchVersion = new Version(2, 1, 9);
        /// <summary>
        /// Computed once with the same string hash as GetStableHashCode below, so they compare
        /// directly with ZDO prefab hashes.
        /// </summary>
        private static readonly int FlameProjectileHash = GetStableHashCode(FlameProjectileName);
        private static readonly int ThunderProjectileHash = GetStableHashCode(ThunderProjectileName);
        private static readonly int ArcticProjectileHash = GetStableHashCode(ArcticProjectileName);
        private static readonly int ArcticIceblockerHash = GetStableHashCode(ArcticIceblockerName);
        private static readonly int IceScepterNovaAoeHash = GetStableHashCode(IceScepterNovaAoeName);
        /// <summary>
        /// Key of the int ZDO field that carries a CosmeticCarrierKind value from the owning client
        /// to remote clients.
        /// </summary>
        private static readonly int CosmeticCarrierMarkerHash = GetStableHashCode("BlastedSwimmingTarredBugFix_MagicCosmeticCarrier");

        /// <summary>
        /// Set only after every patch succeeds. Each hook returns early while it is false, so a
        /// partial install does nothing.
        /// </summary>
        private static bool _cosmeticZdoPatchInstalled;
        /// <summary>
        /// Limits runtime error logging to the first failure until Reset clears it.
        /// </summary>
        private static bool _reportedCosmeticRuntimeError;
        /// <summary>
        /// Scene that produced the current probe results. HasCosmeticFeature treats them as stale
        /// once ZNetScene.instance is a different object.
        /// </summary>
        private static ZNetScene _probedCosmeticScene;
        /// <summary>
        /// Bits of the features that passed probing for _probedCosmeticScene.
        /// </summary>
        private static CosmeticFeature _cosmeticFeatures;
        /// <summary>
        /// Probed objects compared by reference at runtime. ClearCosmeticFeatureState nulls them
        /// all together, and each is filled only when its probe succeeds.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _flameStaffSharedData;
        private static ItemDrop.ItemData.SharedData _thunderStaffSharedData;
        private static ItemDrop.ItemData.SharedData _arcticStaffSharedData;
        private static ItemDrop.ItemData.SharedData _iceScepterSharedData;
        private static EffectList _flameLaunchEffects;
        private static EffectList _thunderLaunchEffects;
        private static EffectList _arcticLaunchEffects;
        private static EffectList _iceScepterNovaEffects;
        private static GameObject _flameLaunchEffectPrefab;
        private static GameObject _thunderLaunchEffectPrefab;
        private static GameObject _arcticLaunchEffectPrefab;
        private static GameObject _thunderExplosionEffectPrefab;
        private static GameObject _arcticHitEffectPrefab;
        private static GameObject _coldHitSoundPrefab;
        private static GameObject _arcticDestroyedEffectPrefab;
        private static GameObject _arcticDestroyedSoundPrefab;
        private static GameObject _iceScepterNovaRingPrefab;
        /// <summary>
        /// The Nova Aoe m_ttl, used as the Destroy delay for both the owner's local ring and the
        /// ring replayed on remote clients.
        /// </summary>
        private static float _iceScepterNovaRingLifetime;
        /// <summary>
        /// Maps a player whose local Nova ring was just kept off the network to the Time.time by
        /// which CosmeticAoeSetupPostfix must consume the entry.
        /// </summary>
        private static readonly Dictionary<Character, float> PendingNovaSuppressions = new Dictionary<Character, float>();

        /// <summary>
        /// Per-thread context: the hit feature of the current Projectile.OnHit, the hit effect
        /// actually suppressed inside it, whether the current FireProjectileBurst belongs to a
        /// probed staff, and the launch marker waiting for Projectile.Setup. Prefix and finalizer
        /// pairs save and restore these through __state, so nested calls unwind correctly.
        /// </summary>
        [ThreadStatic] private static CosmeticFeature _projectileHitContext;
        [ThreadStatic] private static CosmeticFeature _suppressedProjectileHit;
        [ThreadStatic] private static bool _insideCosmeticProjectileBurst;
        [ThreadStatic] private static CosmeticCarrierKind _suppressedLaunchMarker;

        /// <summary>
        /// Probe result bits. All (127) is used to compute which features stayed disabled.
        /// </summary>
        [Flags]
        private enum CosmeticFeature
        {
            None = 0,
            FlameLaunch = 1,
            ThunderLaunch = 2,
            ThunderHit = 4,
            ArcticLaunch = 8,
            ArcticHit = 16,
            ArcticIceblockDestroyed = 32,
            IceScepterNovaRing = 64,
            All = FlameLaunch | ThunderLaunch | ThunderHit | ArcticLaunch | ArcticHit
                | ArcticIceblockDestroyed | IceScepterNovaRing
        }

        /// <summary>
        /// Values written to the ZDO marker. Writers store a single value; the creation replay
        /// compares by equality and HasCarrierMarker uses a bit test.
        /// </summary>
        [Flags]
        private enum CosmeticCarrierKind
        {
            None = 0,
            FlameStaffLaunch = 1,
            ThunderStaffLaunch = 2,
            ArcticStaffLaunch = 4,
            IceScepterNovaRing = 8,
            ArcticIceblockDestroyed = 16
        }

        /// <summary>
        /// Result of classifying one EffectList.Create call, passed as Harmony __state. None leaves
        /// Create alone, DefaultLifetime only forces local instances, and ExplicitLifetime also
        /// destroys them after the Nova ttl.
        /// </summary>
        private enum LocalizedEffectKind
        {
            None,
            DefaultLifetime,
            ExplicitLifetime
        }

        /// <summary>
        /// Outer burst context captured by the burst prefix and restored by
        /// CosmeticProjectileBurstContextFinalizer.
        /// </summary>
        private readonly struct CosmeticProjectileBurstState
        {
            internal CosmeticProjectileBurstState(bool wasInside, CosmeticCarrierKind previousMarker)
            {
                WasInside = wasInside;
                PreviousMarker = previousMarker;
            }

            internal bool WasInside { get; }
            internal CosmeticCarrierKind PreviousMarker { get; }
        }

        /// <summary>
        /// Outer hit context captured by the OnHit prefix and restored by
        /// CosmeticProjectileHitContextFinalizer.
        /// </summary>
        private readonly struct CosmeticProjectileHitState
        {
            internal CosmeticProjectileHitState(CosmeticFeature previousContext, CosmeticFeature previousSuppressedFeature)
            {
                PreviousContext = previousContext;
                PreviousSuppressedFeature = previousSuppressedFeature;
            }

            internal CosmeticFeature PreviousContext { get; }
            internal CosmeticFeature PreviousSuppressedFeature { get; }
        }

        // Valheim derives stable prefab hashes from the ASCII-only names above.
        private static int GetStableHashCode(this string value)
        {
            // Two djb2-style streams hash the even and the odd characters, stopping at the end of
            // the string or at a NUL, and are combined as hash1 + hash2 * 1566083941 with int
            // wraparound. For "ab", hash1 becomes (5381*33)^'a' = 177573^97 = 177604 and hash2
            // becomes 177573^98 = 177607.
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < value.Length && value[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ value[i];
                // An odd-length string stops here after its last character has fed hash1, so hash2
                // never takes that step.
                if (i == value.Length - 1 || value[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ value[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }

        // A new connection/instance must be structurally rediscovered.
        internal static void Reset()
        {
            // Clearing the install flag lets the next TryInstall call run its version checks,
            // shape checks and patching again. The thread-static fields are reset only on the
            // calling thread.
            _cosmeticZdoPatchInstalled = false;
            _reportedCosmeticRuntimeError = false;
            _probedCosmeticScene = null;
            ClearCosmeticFeatureState();
            _projectileHitContext = CosmeticFeature.None;
            _suppressedProjectileHit = CosmeticFeature.None;
            _insideCosmeticProjectileBurst = false;
            _suppressedLaunchMarker = CosmeticCarrierKind.None;
        }

        // Patch only exact owned structures; act only on exact structural features.
        internal static void TryInstall(Harmony harmony, string version)
        {
            // Repeated calls after a successful install return immediately.
            if (_cosmeticZdoPatchInstalled) return;
            // Example: "2.1.9-beta" parses as 2.1.9 and passes. "2.1" parses with build -1,
            // compares below 2.1.9 and is rejected, as is any string Version.TryParse cannot read.
            if (!TryParseVersion(version, out Version parsedVersion)
                || parsedVersion.CompareTo(MinimumCosmeticPatchVersion) < 0)
            {
                LiquidStuckFixPlugin.ModLogger.LogWarning(
                    $"MagicPlugin cosmetic peer-ZDO prevention requires MagicPlugin {MinimumCosmeticPatchVersion} or later; "
                    + $"MagicPlugin {version} keeps its original cosmetic ZDO behavior.");
                return;
            }

            // Each target is looked up with its exact parameter list, and its return type or field
            // type is checked below. A changed signature therefore skips the whole feature before
            // anything is patched.
            MethodInfo zNetSceneAwake = AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake",
                Type.EmptyTypes);
            MethodInfo burstFire = AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst",
                Type.EmptyTypes);
            MethodInfo effectCreate = AccessTools.DeclaredMethod(typeof(EffectList), "Create",
                new[]
                {
                    typeof(UnityEngine.Vector3), typeof(Quaternion), typeof(Transform),
                    typeof(float), typeof(int), typeof(ZDOID)
                });
            MethodInfo invokeRpc = AccessTools.DeclaredMethod(typeof(ZNetView), "InvokeRPC",
                new[] { typeof(string), typeof(object[]) });
            MethodInfo createObject = AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObject",
                new[] { typeof(ZDO) });
            MethodInfo destroyZdo = AccessTools.DeclaredMethod(typeof(ZNetScene), "OnZDODestroyed",
                new[] { typeof(ZDO) });
            MethodInfo projectileHit = AccessTools.DeclaredMethod(typeof(Projectile), "OnHit",
                new[] { typeof(Collider), typeof(UnityEngine.Vector3), typeof(bool), typeof(UnityEngine.Vector3) });
            MethodInfo projectileRpcHit = AccessTools.DeclaredMethod(typeof(Projectile), "RPC_OnHit",
                new[] { typeof(long) });
            MethodInfo projectileSetup = AccessTools.DeclaredMethod(typeof(Projectile), "Setup",
                new[]
                {
                    typeof(Character), typeof(UnityEngine.Vector3), typeof(float),
                    typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData)
                });
            MethodInfo aoeSetup = AccessTools.DeclaredMethod(typeof(Aoe), "Setup",
                new[]
                {
                    typeof(Character), typeof(UnityEngine.Vector3), typeof(float),
                    typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData)
                });
            MethodInfo destructibleAwake = AccessTools.DeclaredMethod(typeof(Destructible), "Awake",
                Type.EmptyTypes);
            // The hooks force local instantiation by setting this flag directly, so it must exist
            // as a static bool.
            FieldInfo forceDisableInit = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
            FieldInfo projectileNetView = AccessTools.Field(typeof(Projectile), "m_nview");
            FieldInfo aoeNetView = AccessTools.Field(typeof(Aoe), "m_nview");
            FieldInfo destructibleNetView = AccessTools.Field(typeof(Destructible), "m_nview");

            if (zNetSceneAwake?.ReturnType != typeof(void)
                || burstFire?.ReturnType != typeof(void)
                || effectCreate?.ReturnType != typeof(GameObject[])
                || invokeRpc?.ReturnType != typeof(void)
                || createObject?.ReturnType != typeof(GameObject)
                || destroyZdo?.ReturnType != typeof(void)
                || projectileHit?.ReturnType != typeof(void)
                || projectileRpcHit?.ReturnType != typeof(void)
                || projectileSetup?.ReturnType != typeof(void)
                || aoeSetup?.ReturnType != typeof(void)
                || destructibleAwake?.ReturnType != typeof(void)
                || forceDisableInit == null || !forceDisableInit.IsStatic
                || forceDisableInit.FieldType != typeof(bool)
                || projectileNetView?.FieldType != typeof(ZNetView)
                || aoeNetView?.FieldType != typeof(ZNetView)
                || destructibleNetView?.FieldType != typeof(ZNetView))
            {
                LiquidStuckFixPlugin.ModLogger.LogWarning(
                    "MagicPlugin cosmetic peer-ZDO prevention skipped: the expected Valheim effect, scene, or projectile structure was not found.");
                return;
            }

            try
            {
                // The Awake prefix runs first and drops old probe results. The postfix runs last
                // and after the listed Harmony IDs, so prefabs and SharedData patched in by those
                // owners are in place when probing.
                harmony.Patch(zNetSceneAwake,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProbeZNetSceneAwakePrefix)) { priority = Priority.First },
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProbeZNetSceneAwakePostfix))
                    {
                        priority = Priority.Last,
                        after = new[]
                        {
                            "org.bepinex.helpers.ItemManager",
                            "com.jotunn.jotunn",
                            LiquidStuckFixPlugin.MagicPluginGuid
                        }
                    });
                // The Create prefix runs after other prefixes, so it sees the final arguments. Its
                // postfix and finalizer run first, restoring m_forceDisableInit before
                // lower-priority postfixes run.
                harmony.Patch(effectCreate,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticEffectListCreatePrefix)) { priority = Priority.Last },
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticEffectListCreatePostfix)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticEffectListCreateCleanup)) { priority = Priority.First });
                // Only the (string, object[]) InvokeRPC overload is patched. The prefix re-invokes
                // through the overload with a target argument, so it does not re-enter itself.
                harmony.Patch(invokeRpc,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(ProjectileHitRpcPrefix)) { priority = Priority.Last });
                harmony.Patch(createObject,
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticNetworkObjectCreatePostfix)) { priority = Priority.Last });
                harmony.Patch(destroyZdo,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticZdoDestroyedPrefix)) { priority = Priority.Last });
                // The OnHit context prefix runs first and its finalizer last, so they bracket
                // every other patch and the original body.
                harmony.Patch(projectileHit,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileHitContextPrefix)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileHitContextFinalizer)) { priority = Priority.Last });
                harmony.Patch(projectileRpcHit,
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileHitPostfix)) { priority = Priority.Last });
                harmony.Patch(projectileSetup,
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileSetupPostfix)) { priority = Priority.Last });
                harmony.Patch(aoeSetup,
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticAoeSetupPostfix)) { priority = Priority.Last });
                harmony.Patch(destructibleAwake,
                    postfix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticIceblockAwakePostfix)) { priority = Priority.Last });
                // The burst context is bracketed the same way and patched last. The catch below
                // removes it by helper identity rather than by owner ID.
                harmony.Patch(burstFire,
                    prefix: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileBurstContextPrefix)) { priority = Priority.First },
                    finalizer: new HarmonyMethod(typeof(MagicPluginCosmeticZdoPrevention),
                        nameof(CosmeticProjectileBurstContextFinalizer)) { priority = Priority.Last });

                // Set only after all patches succeed, because every hook tests this flag first.
                _cosmeticZdoPatchInstalled = true;
                LiquidStuckFixPlugin.ModLogger.LogInfo(
                    $"Installed structurally gated MagicPlugin cosmetic peer-ZDO prevention for MagicPlugin {version}.");

                // When installing after the scene has already woken, the Awake postfix will not
                // run for that scene, so it is probed here.
                ZNetScene scene = ZNetScene.instance;
                if (scene) TryProbeCosmeticFeatures(scene);
            }
            catch (Exception ex)
            {
                // On any patch failure, state is rolled back and this Harmony ID's patches are
                // removed from every target, so the hooks never run half-installed.
                _cosmeticZdoPatchInstalled = false;
                _probedCosmeticScene = null;
                ClearCosmeticFeatureState();
                TryUnpatchCosmeticBurstContext(harmony, burstFire);
                TryUnpatchCosmeticMethods(harmony, zNetSceneAwake, effectCreate, invokeRpc, createObject,
                    destroyZdo, projectileHit, projectileRpcHit, projectileSetup, aoeSetup,
                    destructibleAwake);
                LiquidStuckFixPlugin.ModLogger.LogWarning(
                    $"MagicPlugin cosmetic peer-ZDO prevention skipped after a patching failure: {ex.Message}");
            }
        }

        // Accept the release stamp while ignoring alternate prerelease/build labels.
        private static bool TryParseVersion(string value, out Version version)
        {
            // Example: "2.1.10+abc" becomes "2.1.10". A string with no '-' or '+' is parsed whole.
            int suffix = value.IndexOfAny(new[] { '-', '+' });
            return Version.TryParse(suffix >= 0 ? value.Substring(0, suffix) : value, out version);
        }

        // Clear the exact-runtime result only immediately before probe-relevant scene state initializes.
        private static void CosmeticProbeZNetSceneAwakePrefix()
        {
            // Runs before ZNetScene.Awake, so no hook acts on references from a previous scene
            // while the new one is being built.
            _probedCosmeticScene = null;
            ClearCosmeticFeatureState();
        }

        // Probe after prefab merging and all scene-scoped SharedData changes are stable.
        private static void CosmeticProbeZNetSceneAwakePostfix(ZNetScene __instance)
        {
            TryProbeCosmeticFeatures(__instance);
        }

        // Enable only exact graphs, explaining each disabled feature separately.
        private static void TryProbeCosmeticFeatures(ZNetScene scene)
        {
            // A second call for the same scene, for example from both TryInstall and the Awake
            // postfix, returns without probing again.
            if (!_cosmeticZdoPatchInstalled || !scene || ReferenceEquals(_probedCosmeticScene, scene))
                return;

            // Recorded first. Each probe below runs inside ProbeCosmeticFeature, so a throwing or
            // failing feature disables only itself.
            _probedCosmeticScene = scene;
            ClearCosmeticFeatureState();
            CosmeticFeature enabledFeatures = CosmeticFeature.None;

            // Launch probes write straight into the static fields through out parameters. A failed
            // probe leaves its three fields null because TryProbeLaunchFeature nulls them first.
            if (ProbeCosmeticFeature(CosmeticFeature.FlameLaunch, () => TryProbeLaunchFeature(scene,
                    FlameStaffName, FlameProjectileName, FlameProjectileHash, FlameLaunchEffectName,
                    out _flameStaffSharedData, out _flameLaunchEffects, out _flameLaunchEffectPrefab)))
                enabledFeatures |= CosmeticFeature.FlameLaunch;

            if (ProbeCosmeticFeature(CosmeticFeature.ThunderLaunch, () => TryProbeLaunchFeature(scene,
                    ThunderStaffName, ThunderProjectileName, ThunderProjectileHash, ThunderLaunchEffectName,
                    out _thunderStaffSharedData, out _thunderLaunchEffects, out _thunderLaunchEffectPrefab)))
                enabledFeatures |= CosmeticFeature.ThunderLaunch;

            // ThunderHit and ArcticHit both assign _coldHitSoundPrefab. Both resolve it by the
            // same name from the same scene, so either assignment stores the same object.
            if (ProbeCosmeticFeature(CosmeticFeature.ThunderHit, () => TryProbeThunderHitFeature(scene)))
                enabledFeatures |= CosmeticFeature.ThunderHit;

            if (ProbeCosmeticFeature(CosmeticFeature.ArcticLaunch, () => TryProbeLaunchFeature(scene,
                    ArcticStaffName, ArcticProjectileName, ArcticProjectileHash, ArcticLaunchEffectName,
                    out _arcticStaffSharedData, out _arcticLaunchEffects, out _arcticLaunchEffectPrefab)))
                enabledFeatures |= CosmeticFeature.ArcticLaunch;

            if (ProbeCosmeticFeature(CosmeticFeature.ArcticHit, () => TryProbeArcticHitFeature(scene)))
                enabledFeatures |= CosmeticFeature.ArcticHit;

            if (ProbeCosmeticFeature(CosmeticFeature.ArcticIceblockDestroyed,
                    () => TryProbeArcticIceblockDestroyedFeature(scene)))
                enabledFeatures |= CosmeticFeature.ArcticIceblockDestroyed;

            if (ProbeCosmeticFeature(CosmeticFeature.IceScepterNovaRing,
                    () => TryProbeIceScepterNovaFeature(scene)))
                enabledFeatures |= CosmeticFeature.IceScepterNovaRing;

            // Published only after all probes finish. Until then, ClearCosmeticFeatureState has
            // left the mask at None.
            _cosmeticFeatures = enabledFeatures;
            if (enabledFeatures != CosmeticFeature.None)
            {
                LiquidStuckFixPlugin.ModLogger.LogInfo(
                    "MagicPlugin cosmetic structural probe enabled: "
                    + FormatCosmeticFeatures(enabledFeatures) + ".");
            }

            // Example: if only FlameLaunch and ArcticHit pass (mask 17), this warning lists the
            // other five features.
            CosmeticFeature disabledFeatures = CosmeticFeature.All & ~enabledFeatures;
            if (disabledFeatures != CosmeticFeature.None)
            {
                LiquidStuckFixPlugin.ModLogger.LogWarning(
                    "MagicPlugin cosmetic structural probe kept original behavior for: "
                    + FormatCosmeticFeatures(disabledFeatures) + ".");
            }
        }

        /// <summary>
        /// Runs one probe and turns an exception into a logged rejection of that feature, returning
        /// false.
        /// </summary>
        private static bool ProbeCosmeticFeature(CosmeticFeature feature, Func<bool> probe)
        {
            try
            {
                return probe();
            }
            catch (Exception ex)
            {
                LiquidStuckFixPlugin.ModLogger.LogWarning(
                    $"MagicPlugin cosmetic structural probe rejected {FormatCosmeticFeatures(feature)}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Resets every probed reference, the feature mask and the pending Nova tokens. It is
        /// called before each probe, on ZNetScene.Awake, on Reset and after a failed install.
        /// </summary>
        private static void ClearCosmeticFeatureState()
        {
            _cosmeticFeatures = CosmeticFeature.None;
            _flameStaffSharedData = null;
            _thunderStaffSharedData = null;
            _arcticStaffSharedData = null;
            _iceScepterSharedData = null;
            _flameLaunchEffects = null;
            _thunderLaunchEffects = null;
            _arcticLaunchEffects = null;
            _iceScepterNovaEffects = null;
            _flameLaunchEffectPrefab = null;
            _thunderLaunchEffectPrefab = null;
            _arcticLaunchEffectPrefab = null;
            _thunderExplosionEffectPrefab = null;
            _arcticHitEffectPrefab = null;
            _coldHitSoundPrefab = null;
            _arcticDestroyedEffectPrefab = null;
            _arcticDestroyedSoundPrefab = null;
            _iceScepterNovaRingPrefab = null;
            _iceScepterNovaRingLifetime = 0f;
            PendingNovaSuppressions.Clear();
        }

        /// <summary>
        /// A launch feature needs a single-projectile, non-ammo item attack whose projectile is a
        /// valid network carrier firing at least one burst, and whose burst effect list holds
        /// exactly the named launch prefab at variant 0, as a timed network cosmetic.
        /// </summary>
        private static bool TryProbeLaunchFeature(ZNetScene scene, string itemName, string projectileName,
            int projectileHash, string effectName, out ItemDrop.ItemData.SharedData sharedData,
            out EffectList effects, out GameObject effectPrefab)
        {
            sharedData = null;
            effects = null;
            effectPrefab = null;

            // Fail closed unless item->Attack->projectile->network graph is singular.
            if (!TryResolveAttackGraph(scene, itemName, false, projectileName, projectileHash,
                    out ItemDrop.ItemData.SharedData foundSharedData, out Attack attack,
                    out GameObject carrierPrefab)
                || !TryGetSafeNetworkProjectile(carrierPrefab, out Projectile networkProjectile)
                || attack.m_projectileBursts <= 0)
            {
                return false;
            }

            GameObject foundEffectPrefab = TryResolveExactScenePrefab(scene, effectName);
            if (!foundEffectPrefab
                || !IsExactSingleEffectList(attack.m_burstEffect, foundEffectPrefab, effectName, 0)
                || !IsSafeNetworkCosmetic(foundEffectPrefab, effectName, LaunchEffectLifetime,
                    requireAudio: false))
            {
                return false;
            }

            // The out values are assigned only on full success.
            sharedData = foundSharedData;
            effects = attack.m_burstEffect;
            effectPrefab = foundEffectPrefab;
            return true;
        }

        /// <summary>
        /// The explosion prefab must have no ZNetView, while the sound must be a timed network
        /// cosmetic. The pair must be the projectile's two hit effects, in that order.
        /// </summary>
        private static bool TryProbeThunderHitFeature(ZNetScene scene)
        {
            GameObject projectilePrefab = TryResolveExactScenePrefab(scene, ThunderProjectileName,
                ThunderProjectileHash);
            GameObject explosionPrefab = TryResolveExactScenePrefab(scene, ThunderExplosionEffectName);
            GameObject soundPrefab = TryResolveExactScenePrefab(scene, ColdHitSoundName);
            if (!TryGetSafeNetworkProjectile(projectilePrefab, out Projectile projectile)
                || !explosionPrefab || !soundPrefab
                || !IsExactPairEffectList(projectile.m_hitEffects, explosionPrefab,
                    ThunderExplosionEffectName, soundPrefab, ColdHitSoundName)
                || !IsSafeLocalOnlyCosmetic(explosionPrefab, ThunderExplosionEffectName)
                || !IsSafeNetworkCosmetic(soundPrefab, ColdHitSoundName, ColdHitSoundLifetime,
                    requireAudio: true))
            {
                return false;
            }

            _thunderExplosionEffectPrefab = explosionPrefab;
            _coldHitSoundPrefab = soundPrefab;
            return true;
        }

        /// <summary>
        /// Here both the hit effect and the sound must be network cosmetics, with 8 s and 3 s
        /// timeouts respectively.
        /// </summary>
        private static bool TryProbeArcticHitFeature(ZNetScene scene)
        {
            GameObject projectilePrefab = TryResolveExactScenePrefab(scene, ArcticProjectileName,
                ArcticProjectileHash);
            GameObject effectPrefab = TryResolveExactScenePrefab(scene, ArcticHitEffectName);
            GameObject soundPrefab = TryResolveExactScenePrefab(scene, ColdHitSoundName);
            if (!TryGetSafeNetworkProjectile(projectilePrefab, out Projectile projectile)
                || !effectPrefab || !soundPrefab
                || !IsExactPairEffectList(projectile.m_hitEffects, effectPrefab,
                    ArcticHitEffectName, soundPrefab, ColdHitSoundName)
                || !IsSafeNetworkCosmetic(effectPrefab, ArcticHitEffectName,
                    ArcticHitEffectLifetime, requireAudio: false)
                || !IsSafeNetworkCosmetic(soundPrefab, ColdHitSoundName, ColdHitSoundLifetime,
                    requireAudio: true))
            {
                return false;
            }

            _arcticHitEffectPrefab = effectPrefab;
            _coldHitSoundPrefab = soundPrefab;
            return true;
        }

        /// <summary>
        /// The iceblock must be a persistent carrier with one Destructible whose destroyed effects
        /// are exactly the effect and then the sound.
        /// </summary>
        private static bool TryProbeArcticIceblockDestroyedFeature(ZNetScene scene)
        {
            GameObject prefab = TryResolveExactScenePrefab(scene, ArcticIceblockerName,
                ArcticIceblockerHash);
            GameObject effectPrefab = TryResolveExactScenePrefab(scene, ArcticDestroyedEffectName);
            GameObject soundPrefab = TryResolveExactScenePrefab(scene, ArcticDestroyedSoundName);
            if (!TryGetSafePersistentDestructible(prefab, out Destructible destructible)
                || !effectPrefab || !soundPrefab
                || !IsExactPairEffectList(destructible.m_destroyedEffect, effectPrefab,
                    ArcticDestroyedEffectName, soundPrefab, ArcticDestroyedSoundName)
                || !IsSafeNetworkCosmetic(effectPrefab, ArcticDestroyedEffectName,
                    ArcticDestroyedEffectLifetime, requireAudio: false)
                || !IsSafeNetworkCosmetic(soundPrefab, ArcticDestroyedSoundName,
                    ArcticDestroyedSoundLifetime, requireAudio: true))
            {
                return false;
            }

            _arcticDestroyedEffectPrefab = effectPrefab;
            _arcticDestroyedSoundPrefab = soundPrefab;
            return true;
        }

        /// <summary>
        /// The Nova uses the secondary attack with exactly one burst and an Aoe whose ttl becomes
        /// the ring lifetime. The ring prefab has no TimedDestruction, so that lifetime is enforced
        /// later with Destroy.
        /// </summary>
        private static bool TryProbeIceScepterNovaFeature(ZNetScene scene)
        {
            if (!TryResolveAttackGraph(scene, IceScepterName, true, IceScepterNovaAoeName,
                    IceScepterNovaAoeHash, out ItemDrop.ItemData.SharedData sharedData,
                    out Attack attack, out GameObject aoePrefab)
                || attack.m_projectileBursts != 1
                || !TryGetSafeNetworkAoe(aoePrefab, out Aoe aoe))
            {
                return false;
            }

            GameObject ringPrefab = TryResolveExactScenePrefab(scene, IceScepterNovaRingName);
            if (!ringPrefab
                || !IsExactSingleEffectList(attack.m_startEffect, ringPrefab,
                    IceScepterNovaRingName, expectedVariant: 0, expectedInheritParentRotation: true)
                || !IsSafeExplicitLifetimeCosmetic(ringPrefab, IceScepterNovaRingName))
            {
                return false;
            }

            _iceScepterSharedData = sharedData;
            _iceScepterNovaEffects = attack.m_startEffect;
            _iceScepterNovaRingPrefab = ringPrefab;
            _iceScepterNovaRingLifetime = aoe.m_ttl;
            return true;
        }

        /// <summary>
        /// Resolves the item prefab and the carrier prefab by exact name (and, for the carrier,
        /// hash). The chosen attack must be a projectile attack firing that very prefab object, one
        /// projectile at a time, without ammo.
        /// </summary>
        private static bool TryResolveAttackGraph(ZNetScene scene, string itemName, bool secondaryAttack,
            string projectileName, int projectileHash, out ItemDrop.ItemData.SharedData sharedData,
            out Attack attack, out GameObject projectilePrefab)
        {
            sharedData = null;
            attack = null;
            projectilePrefab = null;

            // Reject missing, renamed, leaked, or ammo-backed graphs.
            GameObject itemPrefab = TryResolveExactScenePrefab(scene, itemName);
            GameObject foundProjectilePrefab = TryResolveExactScenePrefab(scene, projectileName,
                projectileHash);
            ItemDrop itemDrop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData foundSharedData = itemDrop?.m_itemData?.m_shared;
            Attack foundAttack = secondaryAttack ? foundSharedData?.m_secondaryAttack
                : foundSharedData?.m_attack;
            if (!itemPrefab || !foundProjectilePrefab || itemDrop == null || foundSharedData == null
                || foundAttack == null || foundAttack.m_attackType != Attack.AttackType.Projectile
                || !ReferenceEquals(foundAttack.m_attackProjectile, foundProjectilePrefab)
                || foundAttack.m_projectiles != 1 || !string.IsNullOrEmpty(foundSharedData.m_ammoType))
            {
                return false;
            }

            sharedData = foundSharedData;
            attack = foundAttack;
            projectilePrefab = foundProjectilePrefab;
            return true;
        }

        /// <summary>
        /// Returns null unless lookup by name yields an object with exactly that name and, when a
        /// hash is given, lookup by hash yields the same object.
        /// </summary>
        private static GameObject TryResolveExactScenePrefab(ZNetScene scene, string expectedName,
            int? expectedHash = null)
        {
            GameObject prefab = scene.GetPrefab(expectedName);
            if (!prefab
                || !string.Equals(prefab.name, expectedName, StringComparison.Ordinal)
                || expectedHash.HasValue && !ReferenceEquals(scene.GetPrefab(expectedHash.Value), prefab))
            {
                return null;
            }
            return prefab;
        }

        // Valheim capability for projectiles: authority + ordinary sync + exactly one.
        private static bool TryGetSafeNetworkProjectile(GameObject prefab, out Projectile projectile)
        {
            // Requires a valid network carrier with one Projectile, on the root, found among
            // active and inactive children, and no other IProjectile behaviour.
            projectile = null;
            if (!prefab || !TryGetSafeNetworkCarrier(prefab)) return false;

            var projectiles = prefab.GetComponentsInChildren<Projectile>(true);
            if (projectiles.Length != 1 || projectiles[0].gameObject != prefab
                || !IsOnlyProjectileImplementation(prefab, projectiles[0]))
                return false;

            projectile = projectiles[0];
            return true;
        }

        /// <summary>
        /// The Aoe must sit alone on the root with a finite ttl in (0, 30], no ttlMax, no caster
        /// attachment, and no hit or initiate effects. For example, a ttl of 2.5 passes, while 0 or
        /// 45 fails.
        /// </summary>
        private static bool TryGetSafeNetworkAoe(GameObject prefab, out Aoe aoe)
        {
            aoe = null;
            if (!prefab || !TryGetSafeNetworkCarrier(prefab)) return false;

            var aoes = prefab.GetComponentsInChildren<Aoe>(true);
            if (aoes.Length != 1 || aoes[0].gameObject != prefab
                || !IsOnlyProjectileImplementation(prefab, aoes[0])
                || float.IsNaN(aoes[0].m_ttl) || float.IsInfinity(aoes[0].m_ttl)
                || aoes[0].m_ttl <= 0f || aoes[0].m_ttl > MaximumExplicitCosmeticLifetime
                || aoes[0].m_ttlMax != 0f || aoes[0].m_attachToCaster
                || !IsEmptyEffectList(aoes[0].m_hitEffects)
                || !IsEmptyEffectList(aoes[0].m_initiateEffect))
                return false;

            aoe = aoes[0];
            return true;
        }

        /// <summary>
        /// Counts every IProjectile behaviour in the hierarchy, inactive ones included. Returns
        /// true only when there is exactly one and it is the expected component.
        /// </summary>
        private static bool IsOnlyProjectileImplementation(GameObject prefab,
            Component expectedImplementation)
        {
            var behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
            int implementationCount = 0;
            for (int i = 0; i < behaviours.Length; i++)
            {
                if (!(behaviours[i] is IProjectile)) continue;
                implementationCount++;
                if (!ReferenceEquals(behaviours[i], expectedImplementation)) return false;
            }
            return implementationCount == 1;
        }

        // The iceblock must be a single persistent, non-distant network object with one Destructible.
        private static bool TryGetSafePersistentDestructible(GameObject prefab,
            out Destructible destructible)
        {
            destructible = null;
            if (!prefab) return false;

            // Needs exactly one ZNetView and one Destructible, both on the root. The view must be
            // persistent and not distant.
            var networkViews = prefab.GetComponentsInChildren<ZNetView>(true);
            var destructibles = prefab.GetComponentsInChildren<Destructible>(true);
            if (networkViews.Length != 1 || networkViews[0].gameObject != prefab
                || !networkViews[0].m_persistent || networkViews[0].m_distant
                || destructibles.Length != 1 || destructibles[0].gameObject != prefab)
                return false;

            destructible = destructibles[0];
            return true;
        }

        // World creation and normal ordinary transform sync; joined playback handles distance.
        private static bool TryGetSafeNetworkCarrier(GameObject prefab)
        {
            // Needs exactly one ZNetView and one ZSyncTransform, both on the root. The view must
            // be neither persistent nor distant.
            var networkViews = prefab.GetComponentsInChildren<ZNetView>(true);
            var transforms = prefab.GetComponentsInChildren<ZSyncTransform>(true);
            return networkViews.Length == 1 && networkViews[0].gameObject == prefab
                && !networkViews[0].m_persistent && !networkViews[0].m_distant
                && transforms.Length == 1 && transforms[0].gameObject == prefab;
        }

        /// <summary>
        /// True when the list has one entry that references expectedPrefab and passes
        /// IsExactEffectEntry, using expectedVariant as both the expected and the requested
        /// variant.
        /// </summary>
        private static bool IsExactSingleEffectList(EffectList effects, GameObject expectedPrefab,
            string expectedName, int expectedVariant, bool expectedInheritParentRotation = false)
        {
            var entries = effects?.m_effectPrefabs;
            return entries != null && entries.Length == 1
                && ReferenceEquals(entries[0].m_prefab, expectedPrefab)
                && IsExactEffectEntry(entries[0], expectedName, expectedVariant, expectedVariant,
                    expectedInheritParentRotation);
        }

        /// <summary>
        /// Order matters: the first entry must be firstPrefab and the second secondPrefab, each
        /// with variant -1.
        /// </summary>
        private static bool IsExactPairEffectList(EffectList effects, GameObject firstPrefab,
            string firstName, GameObject secondPrefab, string secondName)
        {
            var entries = effects?.m_effectPrefabs;
            return entries != null && entries.Length == 2
                && IsExactEffectEntry(entries[0], firstName, -1, -1)
                && IsExactEffectEntry(entries[1], secondName, -1, -1)
                && ReferenceEquals(entries[0].m_prefab, firstPrefab)
                && ReferenceEquals(entries[1].m_prefab, secondPrefab);
        }

        /// <summary>
        /// A null list and null or empty entries both count as empty.
        /// </summary>
        private static bool IsEmptyEffectList(EffectList effects)
        {
            return effects?.m_effectPrefabs == null || effects.m_effectPrefabs.Length == 0;
        }

        // A local-only cosmetic carries no ZNetView and plays particles or audio.
        private static bool IsSafeLocalOnlyCosmetic(GameObject prefab, string expectedName)
        {
            // An Animator is allowed here, unlike for the networked cosmetics, and any ZNetView in
            // the hierarchy rejects the prefab.
            if (!prefab || !string.Equals(prefab.name, expectedName, StringComparison.Ordinal)
                || !HasOnlySafeCosmeticComponents(prefab, false, true)
                || prefab.GetComponentsInChildren<ZNetView>(true).Length != 0)
                return false;

            return HasComponentType(prefab, "UnityEngine.ParticleSystem")
                || HasComponentType(prefab, "UnityEngine.AudioSource");
        }

        // Allow only transform, network, timing, sound, shake, light and particle components.
        private static bool HasOnlySafeCosmeticComponents(GameObject prefab, bool allowSyncTransform,
            bool allowAnimator)
        {
            // Walks every component, inactive children included. A null entry, such as a missing
            // script, rejects the prefab.
            var components = prefab.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (!component) return false;
                Type type = component.GetType();
                // Valheim types are matched by exact runtime type, so subclasses fail.
                // ZSyncTransform and Animator pass only when their flags allow them.
                if (type == typeof(Transform) || type == typeof(ZNetView)
                    || type == typeof(TimedDestruction) || type == typeof(ZSFX)
                    || type == typeof(CamShaker) || type == typeof(LightFlicker)
                    || allowSyncTransform && type == typeof(ZSyncTransform)
                    || allowAnimator && string.Equals(type.FullName, "UnityEngine.Animator", StringComparison.Ordinal))
                    continue;

                // Unity particle, renderer, audio and light types are matched by full type name.
                // Anything else rejects the prefab.
                string fullName = type.FullName;
                if (!string.Equals(fullName, "UnityEngine.ParticleSystem", StringComparison.Ordinal)
                    && !string.Equals(fullName, "UnityEngine.ParticleSystemRenderer", StringComparison.Ordinal)
                    && !string.Equals(fullName, "UnityEngine.AudioSource", StringComparison.Ordinal)
                    && !string.Equals(fullName, "UnityEngine.Light", StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True only when the patch is installed, the probe belongs to the current
        /// ZNetScene.instance, and every bit of feature is enabled.
        /// </summary>
        private static bool HasCosmeticFeature(CosmeticFeature feature)
        {
            return _cosmeticZdoPatchInstalled
                && ReferenceEquals(_probedCosmeticScene, ZNetScene.instance)
                && (_cosmeticFeatures & feature) == feature;
        }

        /// <summary>
        /// Bit test on the stored marker: a stored 16 with marker 16 passes, and a stored 8 with
        /// marker 16 fails.
        /// </summary>
        private static bool HasCarrierMarker(ZDO zdo, CosmeticCarrierKind marker)
        {
            return (zdo.GetInt(CosmeticCarrierMarkerHash) & (int)marker) == (int)marker;
        }

        /// <summary>
        /// Lists feature names in a fixed order. For example, mask 17 gives "FlameLaunch,
        /// ArcticHit", and None gives an empty string.
        /// </summary>
        private static string FormatCosmeticFeatures(CosmeticFeature features)
        {
            var names = new List<string>();
            foreach (CosmeticFeature feature in new[]
            {
                CosmeticFeature.FlameLaunch, CosmeticFeature.ThunderLaunch,
                CosmeticFeature.ThunderHit, CosmeticFeature.ArcticLaunch,
                CosmeticFeature.ArcticHit, CosmeticFeature.ArcticIceblockDestroyed,
                CosmeticFeature.IceScepterNovaRing
            })
            {
                if ((features & feature) != 0) names.Add(feature.ToString());
            }
            return string.Join(", ", names);
        }

        // Marking stays attached to the Attack-created network ZDO, not to its prefab hash alone.
        private static void CosmeticProjectileSetupPostfix(ZNetView ___m_nview, ItemDrop.ItemData item)
        {
            // Acts only inside a probed staff's FireProjectileBurst, after the classifier has
            // suppressed that staff's launch effect.
            if (!_cosmeticZdoPatchInstalled || !_insideCosmeticProjectileBurst
                || _suppressedLaunchMarker == CosmeticCarrierKind.None)
                return;

            ItemDrop.ItemData.SharedData sharedData = item?.m_shared;
            // Only the owner writes the marker to the ZDO.
            if (sharedData == null || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return;

            try
            {
                ZDO zdo = ___m_nview.GetZDO();
                int prefabHash = zdo.GetPrefab();
                CosmeticCarrierKind expectedMarker = _suppressedLaunchMarker;

                // Marker kind, carrier prefab hash and item SharedData must all agree. For
                // example, a FlameStaffLaunch marker with a thunder projectile hash returns here,
                // leaving the marker pending and the ZDO unmarked.
                bool expectsCurrentCarrier =
                    expectedMarker == CosmeticCarrierKind.FlameStaffLaunch
                    && prefabHash == FlameProjectileHash
                    && ReferenceEquals(sharedData, _flameStaffSharedData)
                    || expectedMarker == CosmeticCarrierKind.ThunderStaffLaunch
                    && prefabHash == ThunderProjectileHash
                    && ReferenceEquals(sharedData, _thunderStaffSharedData)
                    || expectedMarker == CosmeticCarrierKind.ArcticStaffLaunch
                    && prefabHash == ArcticProjectileHash
                    && ReferenceEquals(sharedData, _arcticStaffSharedData);
                if (!expectsCurrentCarrier) return;

                // Clear before mutation so nested setup cannot inherit the launch marker.
                _suppressedLaunchMarker = CosmeticCarrierKind.None;
                // Only the first matching projectile after one suppressed launch effect is marked.
                zdo.Set(CosmeticCarrierMarkerHash, (int)expectedMarker);
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("marking a staff projectile", ex);
            }
        }

        /// <summary>
        /// Marks an owned iceblock when it wakes, so that its later destruction can be suppressed
        /// on the owner and replayed on remote clients.
        /// </summary>
        private static void CosmeticIceblockAwakePostfix(Destructible __instance, ZNetView ___m_nview)
        {
            if (!HasCosmeticFeature(CosmeticFeature.ArcticIceblockDestroyed)
                || !__instance
                || !IsExactPairEffectList(__instance.m_destroyedEffect,
                    _arcticDestroyedEffectPrefab, ArcticDestroyedEffectName,
                    _arcticDestroyedSoundPrefab, ArcticDestroyedSoundName)
                || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return;

            try
            {
                ZDO zdo = ___m_nview.GetZDO();
                if (zdo.GetPrefab() == ArcticIceblockerHash)
                {
                    zdo.Set(CosmeticCarrierMarkerHash,
                        (int)CosmeticCarrierKind.ArcticIceblockDestroyed);
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("marking an Arctic iceblock", ex);
            }
        }

        // Mark the Nova only when its owner's local ring was just suppressed.
        private static void CosmeticAoeSetupPostfix(Aoe __instance, ZNetView ___m_nview,
            Character owner, ItemDrop.ItemData item)
        {
            // Requires the probed Ice Scepter SharedData with its probed start effect list, still
            // holding exactly the ring entry, and an owned, valid view.
            if (!_cosmeticZdoPatchInstalled || !HasCosmeticFeature(CosmeticFeature.IceScepterNovaRing)
                || item?.m_shared == null || !ReferenceEquals(item.m_shared, _iceScepterSharedData)
                || item.m_shared.m_secondaryAttack?.m_startEffect == null
                || !ReferenceEquals(item.m_shared.m_secondaryAttack.m_startEffect, _iceScepterNovaEffects)
                || !IsExactSingleEffectList(item.m_shared.m_secondaryAttack.m_startEffect,
                    _iceScepterNovaRingPrefab, IceScepterNovaRingName, 0,
                    expectedInheritParentRotation: true)
                || !__instance || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return;

            try
            {
                ZDO zdo = ___m_nview.GetZDO();
                // Marks only the Nova Aoe whose owner holds an unexpired suppression token. The
                // token is removed whether or not it had expired.
                if (zdo.GetPrefab() != IceScepterNovaAoeHash || !TryConsumeNovaSuppression(owner))
                    return;

                zdo.Set(CosmeticCarrierMarkerHash,
                    (int)CosmeticCarrierKind.IceScepterNovaRing);
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("marking an Ice Scepter Nova", ex);
            }
        }

        /// <summary>
        /// Saves the outer context, then marks this burst as cosmetic only when the weapon
        /// SharedData and the burst effect list are the probed objects of an enabled launch
        /// feature. Any marker left by an outer burst is cleared.
        /// </summary>
        private static void CosmeticProjectileBurstContextPrefix(Attack __instance,
            ItemDrop.ItemData ___m_weapon, out CosmeticProjectileBurstState __state)
        {
            __state = new CosmeticProjectileBurstState(_insideCosmeticProjectileBurst,
                _suppressedLaunchMarker);
            ItemDrop.ItemData.SharedData sharedData = ___m_weapon?.m_shared;
            _insideCosmeticProjectileBurst =
                HasCosmeticFeature(CosmeticFeature.FlameLaunch)
                && ReferenceEquals(sharedData, _flameStaffSharedData)
                && ReferenceEquals(__instance.m_burstEffect, _flameLaunchEffects)
                || HasCosmeticFeature(CosmeticFeature.ThunderLaunch)
                && ReferenceEquals(sharedData, _thunderStaffSharedData)
                && ReferenceEquals(__instance.m_burstEffect, _thunderLaunchEffects)
                || HasCosmeticFeature(CosmeticFeature.ArcticLaunch)
                && ReferenceEquals(sharedData, _arcticStaffSharedData)
                && ReferenceEquals(__instance.m_burstEffect, _arcticLaunchEffects);
            _suppressedLaunchMarker = CosmeticCarrierKind.None;
        }

        /// <summary>
        /// Runs even when the burst throws, restoring the outer context.
        /// </summary>
        private static void CosmeticProjectileBurstContextFinalizer(
            CosmeticProjectileBurstState __state)
        {
            _insideCosmeticProjectileBurst = __state.WasInside;
            _suppressedLaunchMarker = __state.PreviousMarker;
        }

        /// <summary>
        /// Decides whether this Create call belongs to a probed cosmetic and, if so, sets
        /// ZNetView.m_forceDisableInit so its instances get no network object.
        /// </summary>
        private static void CosmeticEffectListCreatePrefix(EffectList __instance,
            Transform baseParent, int variant, ZDOID gamepadEffectsExclusiveToPlayer,
            out LocalizedEffectKind __state)
        {
            __state = LocalizedEffectKind.None;

            // EffectList.Create is shared by many Valheim effects.
            if (gamepadEffectsExclusiveToPlayer != ZDOID.None) return;

            // Leaves Create alone when nothing is enabled, when initialisation is already forced
            // or fed an init ZDO, or when no network or scene exists. Because the flag is always
            // false when this prefix sets it, resetting it to false afterwards restores the prior
            // value.
            if (!_cosmeticZdoPatchInstalled || _cosmeticFeatures == CosmeticFeature.None
                || ZNetView.m_forceDisableInit || ZNetView.m_useInitZDO
                || ZNetView.m_initZDO != null
                || ZNet.instance == null || ZNetScene.instance == null)
            {
                return;
            }

            try
            {
                LocalizedEffectKind effectKind = ClassifyLocalCosmeticEffectList(__instance,
                    baseParent, variant);
                if (effectKind == LocalizedEffectKind.None) return;

                // Set last, so a classification exception leaves the flag untouched and __state at
                // None.
                ZNetView.m_forceDisableInit = true;
                __state = effectKind;
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("classifying an effect list", ex);
            }
        }

        /// <summary>
        /// Restores the flag first, then applies the Nova ttl as a Destroy delay to each created
        /// instance.
        /// </summary>
        private static void CosmeticEffectListCreatePostfix(LocalizedEffectKind __state,
            GameObject[] __result)
        {
            CosmeticEffectListCreateCleanup(__state);
            if (__state != LocalizedEffectKind.ExplicitLifetime || __result == null)
                return;

            try
            {
                for (int i = 0; i < __result.Length; i++)
                {
                    GameObject instance = __result[i];
                    if (instance) UnityEngine.Object.Destroy(instance,
                        _iceScepterNovaRingLifetime);
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("limiting a local Ice Scepter Nova ring lifetime", ex);
            }
        }

        /// <summary>
        /// Runs as both postfix and finalizer, so the flag is reset even when Create throws.
        /// Resetting it twice has no further effect.
        /// </summary>
        private static void CosmeticEffectListCreateCleanup(LocalizedEffectKind __state)
        {
            if (__state != LocalizedEffectKind.None) ZNetView.m_forceDisableInit = false;
        }

        // Terrain-only projectiles and non-owned projectiles keep their original hit behavior.
        private static void CosmeticProjectileHitContextPrefix(Projectile __instance,
            ZNetView ___m_nview, out CosmeticProjectileHitState __state)
        {
            // Saves the outer hit context and starts this hit with none.
            __state = new CosmeticProjectileHitState(_projectileHitContext,
                _suppressedProjectileHit);
            _projectileHitContext = CosmeticFeature.None;
            _suppressedProjectileHit = CosmeticFeature.None;

            // Context is set only on the owner of a projectile that can stop on non-terrain hits.
            if (!_cosmeticZdoPatchInstalled || __instance.m_onlyStopOnTerrain
                || !___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner())
                return;

            try
            {
                int prefabHash = ___m_nview.GetZDO().GetPrefab();
                // The hash, the enabled feature and the exact hit effect list must all match
                // before the context is set.
                if (prefabHash == ThunderProjectileHash
                    && HasCosmeticFeature(CosmeticFeature.ThunderHit)
                    && IsExactPairEffectList(__instance.m_hitEffects, _thunderExplosionEffectPrefab,
                        ThunderExplosionEffectName, _coldHitSoundPrefab, ColdHitSoundName))
                {
                    _projectileHitContext = CosmeticFeature.ThunderHit;
                }
                else if (prefabHash == ArcticProjectileHash
                    && HasCosmeticFeature(CosmeticFeature.ArcticHit)
                    && IsExactPairEffectList(__instance.m_hitEffects, _arcticHitEffectPrefab,
                        ArcticHitEffectName, _coldHitSoundPrefab, ColdHitSoundName))
                {
                    _projectileHitContext = CosmeticFeature.ArcticHit;
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("entering a MagicPlugin projectile hit", ex);
            }
        }

        private static void CosmeticProjectileHitContextFinalizer(
            CosmeticProjectileHitState __state)
        {
            _projectileHitContext = __state.PreviousContext;
            _suppressedProjectileHit = __state.PreviousSuppressedFeature;
        }

        // Prefix Valheim's exact hit RPC invocation only; suppress proven local-only targets.
        private static bool ProjectileHitRpcPrefix(ZNetView __instance, string method,
            object[] parameters)
        {
            // Only owner-side RPC_OnHit calls are considered; everything else runs unchanged.
            if (!_cosmeticZdoPatchInstalled
                || !string.Equals(method, "RPC_OnHit", StringComparison.Ordinal)
                || !__instance || !__instance.IsValid() || !__instance.IsOwner())
                return true;

            try
            {
                int prefabHash = __instance.GetZDO().GetPrefab();
                // Requires both the OnHit context and a hit effect actually suppressed within it.
                // A hit whose effects were not created locally keeps its original target.
                bool hasReviewedHitContext =
                    prefabHash == ThunderProjectileHash
                    && HasCosmeticFeature(CosmeticFeature.ThunderHit)
                    && _projectileHitContext == CosmeticFeature.ThunderHit
                    && _suppressedProjectileHit == CosmeticFeature.ThunderHit
                    || prefabHash == ArcticProjectileHash
                    && HasCosmeticFeature(CosmeticFeature.ArcticHit)
                    && _projectileHitContext == CosmeticFeature.ArcticHit
                    && _suppressedProjectileHit == CosmeticFeature.ArcticHit;
                if (!hasReviewedHitContext) return true;

                // Preserve Valheim's arguments exactly; only the target changes.
                __instance.InvokeRPC(ZNetView.Everybody, method, parameters);
                // Skips the original call, since the broadcast replaced it.
                return false;
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("broadcasting a staff hit", ex);
                // On failure, the original invocation still runs.
                return true;
            }
        }

        // Replay the launch or Nova visual for a freshly created, marked remote carrier.
        private static void CosmeticNetworkObjectCreatePostfix(ZDO zdo, GameObject __result)
        {
            // No replay runs on a dedicated server or for a creation that produced no object.
            if (!_cosmeticZdoPatchInstalled || !__result || IsDedicatedServer()) return;

            try
            {
                int prefabHash = zdo.GetPrefab();
                // Unmarked ZDOs read as None and return here. Marked values are compared by
                // equality, not by bits.
                CosmeticCarrierKind carrierKind =
                    (CosmeticCarrierKind)zdo.GetInt(CosmeticCarrierMarkerHash);
                if (carrierKind == CosmeticCarrierKind.None) return;

                ZNetView localView = __result.GetComponent<ZNetView>();
                // Only remote copies replay, because the owner already showed its local effect.
                if (!localView || !localView.IsValid() || localView.IsOwner()) return;

                // Each replay needs marker, prefab hash and enabled feature to agree. Launch
                // visuals use the new projectile's pose, while the Nova ring is placed at the
                // player whose network owner matches the ZDO owner.
                if (carrierKind == CosmeticCarrierKind.FlameStaffLaunch
                    && prefabHash == FlameProjectileHash
                    && HasCosmeticFeature(CosmeticFeature.FlameLaunch))
                {
                    SpawnLocalCosmetic(_flameLaunchEffectPrefab, FlameLaunchEffectName,
                        __result.transform.position, __result.transform.rotation);
                }
                else if (carrierKind == CosmeticCarrierKind.ThunderStaffLaunch
                    && prefabHash == ThunderProjectileHash
                    && HasCosmeticFeature(CosmeticFeature.ThunderLaunch))
                {
                    SpawnLocalCosmetic(_thunderLaunchEffectPrefab, ThunderLaunchEffectName,
                        __result.transform.position, __result.transform.rotation);
                }
                else if (carrierKind == CosmeticCarrierKind.ArcticStaffLaunch
                    && prefabHash == ArcticProjectileHash
                    && HasCosmeticFeature(CosmeticFeature.ArcticLaunch))
                {
                    SpawnLocalCosmetic(_arcticLaunchEffectPrefab, ArcticLaunchEffectName,
                        __result.transform.position, __result.transform.rotation);
                }
                else if (carrierKind == CosmeticCarrierKind.IceScepterNovaRing
                    && prefabHash == IceScepterNovaAoeHash
                    && HasCosmeticFeature(CosmeticFeature.IceScepterNovaRing)
                    && TryFindPlayerOwnedBy(zdo.GetOwner(), out Player ownerPlayer))
                {
                    // Replace the networked ring with a finite non-network visual.
                    SpawnLocalCosmetic(_iceScepterNovaRingPrefab, IceScepterNovaRingName,
                        ownerPlayer.transform.position, ownerPlayer.transform.rotation,
                        _iceScepterNovaRingLifetime);
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("replaying a remote MagicPlugin effect", ex);
            }
        }

        // Replay the suppressed network hit effects on a remote projectile's hit.
        private static void CosmeticProjectileHitPostfix(Projectile __instance,
            ZNetView ___m_nview)
        {
            // No replay runs on a dedicated server.
            if (!_cosmeticZdoPatchInstalled || !__instance || IsDedicatedServer()) return;

            try
            {
                // The owner returns here, because it already created its local hit effects. Remote
                // copies get here through the broadcast RPC.
                if (!___m_nview || !___m_nview.IsValid() || ___m_nview.IsOwner()) return;
                int prefabHash = ___m_nview.GetZDO().GetPrefab();

                // Thunder replays only the sound, because its explosion prefab was probed as
                // having no ZNetView.
                if (prefabHash == ThunderProjectileHash
                    && HasCosmeticFeature(CosmeticFeature.ThunderHit)
                    && IsExactPairEffectList(__instance.m_hitEffects, _thunderExplosionEffectPrefab,
                        ThunderExplosionEffectName, _coldHitSoundPrefab, ColdHitSoundName))
                {
                    SpawnLocalCosmetic(_coldHitSoundPrefab, ColdHitSoundName,
                        __instance.transform.position, Quaternion.identity);
                }
                else if (prefabHash == ArcticProjectileHash
                    && HasCosmeticFeature(CosmeticFeature.ArcticHit)
                    && IsExactPairEffectList(__instance.m_hitEffects, _arcticHitEffectPrefab,
                        ArcticHitEffectName, _coldHitSoundPrefab, ColdHitSoundName))
                {
                    // Arctic replays both halves of its pair at the projectile's position.
                    SpawnLocalCosmetic(_arcticHitEffectPrefab, ArcticHitEffectName,
                        __instance.transform.position, Quaternion.identity);
                    SpawnLocalCosmetic(_coldHitSoundPrefab, ColdHitSoundName,
                        __instance.transform.position, Quaternion.identity);
                }
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("replaying a remote staff hit effect", ex);
            }
        }

        // OnZDODestroyed runs while the local instance can still be found.
        private static void CosmeticZdoDestroyedPrefix(ZNetScene __instance, ZDO zdo)
        {
            // No replay runs on a dedicated server or while the iceblock feature is disabled.
            if (!_cosmeticZdoPatchInstalled
                || !HasCosmeticFeature(CosmeticFeature.ArcticIceblockDestroyed)
                || zdo == null || IsDedicatedServer()) return;

            try
            {
                // Only marked iceblocks replay, so unmarked or unrelated destroyed ZDOs pass
                // through.
                if (zdo.GetPrefab() != ArcticIceblockerHash || !HasCarrierMarker(zdo,
                        CosmeticCarrierKind.ArcticIceblockDestroyed))
                    return;

                // The instance is looked up before the original removes it. Owner copies return,
                // because they created the effect locally.
                ZNetView localView = __instance.FindInstance(zdo);
                if (!localView || !localView.IsValid() || localView.IsOwner()) return;

                Destructible destructible = localView.GetComponent<Destructible>();
                if (!destructible || !IsExactPairEffectList(destructible.m_destroyedEffect,
                        _arcticDestroyedEffectPrefab, ArcticDestroyedEffectName,
                        _arcticDestroyedSoundPrefab, ArcticDestroyedSoundName))
                    return;

                // Both replays use the iceblock's pose as it was just before removal.
                Vector3 position = localView.transform.position;
                Quaternion rotation = localView.transform.rotation;
                SpawnLocalCosmetic(_arcticDestroyedEffectPrefab, ArcticDestroyedEffectName, position,
                    rotation);
                SpawnLocalCosmetic(_arcticDestroyedSoundPrefab, ArcticDestroyedSoundName, position,
                    rotation);
            }
            catch (Exception ex)
            {
                ReportCosmeticRuntimeError("replaying a remote Arctic iceblock destruction", ex);
            }
        }

        // Explicit lifetimes enter only when origin and effect prefab identities both match exactly.
        private static LocalizedEffectKind ClassifyLocalCosmeticEffectList(EffectList effects,
            Transform baseParent, int variant)
        {
            // Checks the launch, hit, iceblock and Nova cases in that order and returns at the
            // first match. Each match records which suppression happened, for the hook that
            // follows it.
            var entries = effects?.m_effectPrefabs;
            if (entries == null) return LocalizedEffectKind.None;

            // Launch lists count only inside a probed burst. The recorded marker is later consumed
            // by CosmeticProjectileSetupPostfix.
            if (_insideCosmeticProjectileBurst
                && HasCosmeticFeature(CosmeticFeature.FlameLaunch)
                && ReferenceEquals(effects, _flameLaunchEffects) && entries.Length == 1
                && IsExactEffectEntry(entries[0], FlameLaunchEffectName, 0, variant)
                && ReferenceEquals(entries[0].m_prefab, _flameLaunchEffectPrefab))
            {
                _suppressedLaunchMarker = CosmeticCarrierKind.FlameStaffLaunch;
                return LocalizedEffectKind.DefaultLifetime;
            }

            if (_insideCosmeticProjectileBurst
                && HasCosmeticFeature(CosmeticFeature.ThunderLaunch)
                && ReferenceEquals(effects, _thunderLaunchEffects) && entries.Length == 1
                && IsExactEffectEntry(entries[0], ThunderLaunchEffectName, 0, variant)
                && ReferenceEquals(entries[0].m_prefab, _thunderLaunchEffectPrefab))
            {
                _suppressedLaunchMarker = CosmeticCarrierKind.ThunderStaffLaunch;
                return LocalizedEffectKind.DefaultLifetime;
            }

            if (_insideCosmeticProjectileBurst
                && HasCosmeticFeature(CosmeticFeature.ArcticLaunch)
                && ReferenceEquals(effects, _arcticLaunchEffects) && entries.Length == 1
                && IsExactEffectEntry(entries[0], ArcticLaunchEffectName, 0, variant)
                && ReferenceEquals(entries[0].m_prefab, _arcticLaunchEffectPrefab))
            {
                _suppressedLaunchMarker = CosmeticCarrierKind.ArcticStaffLaunch;
                return LocalizedEffectKind.DefaultLifetime;
            }

            // Hit lists count only inside the matching OnHit context. Recording the suppression
            // lets ProjectileHitRpcPrefix broadcast the hit.
            if (_projectileHitContext == CosmeticFeature.ThunderHit
                && HasCosmeticFeature(CosmeticFeature.ThunderHit)
                && IsExactPairEffectList(effects, _thunderExplosionEffectPrefab,
                    ThunderExplosionEffectName, _coldHitSoundPrefab, ColdHitSoundName))
            {
                _suppressedProjectileHit = CosmeticFeature.ThunderHit;
                return LocalizedEffectKind.DefaultLifetime;
            }

            if (_projectileHitContext == CosmeticFeature.ArcticHit
                && HasCosmeticFeature(CosmeticFeature.ArcticHit)
                && IsExactPairEffectList(effects, _arcticHitEffectPrefab, ArcticHitEffectName,
                    _coldHitSoundPrefab, ColdHitSoundName))
            {
                _suppressedProjectileHit = CosmeticFeature.ArcticHit;
                return LocalizedEffectKind.DefaultLifetime;
            }

            // Destroyed-effect lists count only when their parent is the owned, marked iceblock.
            if (HasCosmeticFeature(CosmeticFeature.ArcticIceblockDestroyed)
                && IsExactPairEffectList(effects, _arcticDestroyedEffectPrefab,
                    ArcticDestroyedEffectName, _arcticDestroyedSoundPrefab,
                    ArcticDestroyedSoundName)
                && IsOwnedPrefabParent(baseParent, ArcticIceblockerHash,
                    CosmeticCarrierKind.ArcticIceblockDestroyed))
                return LocalizedEffectKind.DefaultLifetime;

            // The Nova ring needs a player at or above baseParent to receive a token. Without one,
            // the ring stays networked.
            if (HasCosmeticFeature(CosmeticFeature.IceScepterNovaRing)
                && ReferenceEquals(effects, _iceScepterNovaEffects) && entries.Length == 1
                && IsExactEffectEntry(entries[0], IceScepterNovaRingName, 0, variant,
                    expectedInheritParentRotation: true)
                && ReferenceEquals(entries[0].m_prefab, _iceScepterNovaRingPrefab)
                && TryRegisterNovaSuppression(baseParent))
            {
                return LocalizedEffectKind.ExplicitLifetime;
            }

            return LocalizedEffectKind.None;
        }

        /// <summary>
        /// Rejects any entry that attaches, follows, inherits scale, randomises, scales or targets
        /// a child transform. For example, expected variant 0 with requested -1 or 0 passes,
        /// requested 1 fails, and an expected -1 accepts any request.
        /// </summary>
        private static bool IsExactEffectEntry(EffectList.EffectData entry, string expectedName,
            int expectedVariant, int requestedVariant,
            bool expectedInheritParentRotation = false)
        {
            return entry != null && entry.m_enabled && entry.m_prefab
                && string.Equals(entry.m_prefab.name, expectedName, StringComparison.Ordinal)
                && entry.m_variant == expectedVariant
                && (requestedVariant < 0 || expectedVariant < 0 || requestedVariant == expectedVariant)
                && !entry.m_attach && !entry.m_follow
                && entry.m_inheritParentRotation == expectedInheritParentRotation
                && !entry.m_inheritParentScale && !entry.m_multiplyParentVisualScale
                && !entry.m_randomRotation && !entry.m_scale
                && string.IsNullOrEmpty(entry.m_childTransform);
        }

        /// <summary>
        /// True only for a valid, owned ZNetView on the parent itself whose ZDO has the expected
        /// prefab hash and carries the marker bit.
        /// </summary>
        private static bool IsOwnedPrefabParent(Transform parent, int expectedPrefabHash,
            CosmeticCarrierKind requiredMarker)
        {
            if (!parent) return false;
            ZNetView parentView = parent.GetComponent<ZNetView>();
            return parentView && parentView.IsValid() && parentView.IsOwner()
                && parentView.GetZDO().GetPrefab() == expectedPrefabHash
                && HasCarrierMarker(parentView.GetZDO(), requiredMarker);
        }

        /// <summary>
        /// Needs exactly one non-persistent, non-distant root ZNetView and an awake-triggered
        /// TimedDestruction within 0.01 s of expectedLifetime. For example, expected 8 accepts
        /// 8.005 and rejects 8.02 or NaN.
        /// </summary>
        private static bool IsSafeNetworkCosmetic(GameObject prefab, string expectedName,
            float expectedLifetime, bool requireAudio)
        {
            if (!prefab || !string.Equals(prefab.name, expectedName, StringComparison.Ordinal)
                || !HasOnlySafeCosmeticComponents(prefab, false, false)) return false;

            var networkViews = prefab.GetComponentsInChildren<ZNetView>(true);
            TimedDestruction timedDestruction = prefab.GetComponent<TimedDestruction>();
            if (networkViews.Length != 1 || networkViews[0].gameObject != prefab
                || networkViews[0].m_persistent || networkViews[0].m_distant
                || !timedDestruction || !timedDestruction.m_triggerOnAwake
                || float.IsNaN(timedDestruction.m_timeout)
                || float.IsInfinity(timedDestruction.m_timeout)
                || Mathf.Abs(timedDestruction.m_timeout - expectedLifetime) > 0.01f)
                return false;
            // Sound cosmetics must contain an AudioSource, and visual ones a ParticleSystem.
            return HasComponentType(prefab, requireAudio ? "UnityEngine.AudioSource" : "UnityEngine.ParticleSystem");
        }

        /// <summary>
        /// The Nova ring is a network object with a ZSyncTransform and no TimedDestruction. Its
        /// lifetime therefore comes from the Aoe ttl instead.
        /// </summary>
        private static bool IsSafeExplicitLifetimeCosmetic(GameObject prefab, string expectedName)
        {
            if (!prefab || !string.Equals(prefab.name, expectedName, StringComparison.Ordinal)
                || !HasOnlySafeCosmeticComponents(prefab, true, false))
                return false;

            var networkViews = prefab.GetComponentsInChildren<ZNetView>(true);
            var transforms = prefab.GetComponentsInChildren<ZSyncTransform>(true);
            if (networkViews.Length != 1 || networkViews[0].gameObject != prefab
                || networkViews[0].m_persistent || networkViews[0].m_distant
                || transforms.Length != 1 || transforms[0].gameObject != prefab
                || prefab.GetComponent<TimedDestruction>())
                return false;
            return HasComponentType(prefab, "UnityEngine.ParticleSystem")
                || HasComponentType(prefab, "UnityEngine.AudioSource");
        }

        /// <summary>
        /// Searches inactive children too and skips null components.
        /// </summary>
        private static bool HasComponentType(GameObject prefab, string fullTypeName)
        {
            var components = prefab.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                if (components[i] && string.Equals(components[i].GetType().FullName, fullTypeName,
                        StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        // All cosmetic carriers spawned here are non-network and non-persistent.
        private static void SpawnLocalCosmetic(GameObject prefab, string expectedName, Vector3 position,
            Quaternion rotation, float? lifetime = null)
        {
            // Throws so that the caller's catch reports the problem once through
            // ReportCosmeticRuntimeError.
            if (!prefab) throw new InvalidOperationException(
                $"the validated {expectedName} prefab is unavailable");

            // Saves and restores the flag, so a call made while it is already forced does not
            // clear it.
            bool wasForceDisabled = ZNetView.m_forceDisableInit;
            try
            {
                // The prefab's ZNetView therefore creates no ZDO. Without a lifetime argument,
                // destruction is left to the prefab's own TimedDestruction.
                ZNetView.m_forceDisableInit = true;
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
                if (lifetime.HasValue)
                    UnityEngine.Object.Destroy(instance, lifetime.Value);
            }
            finally
            {
                ZNetView.m_forceDisableInit = wasForceDisabled;
            }
        }

        /// <summary>
        /// Keys the token by the Player at or above baseParent and expires it
        /// NovaSuppressionTokenLifetime seconds later. A second ring for the same player overwrites
        /// the entry.
        /// </summary>
        private static bool TryRegisterNovaSuppression(Transform baseParent)
        {
            Player player = baseParent ? baseParent.GetComponentInParent<Player>() : null;
            if (!player) return false;
            PendingNovaSuppressions[player] = Time.time + NovaSuppressionTokenLifetime;
            return true;
        }

        /// <summary>
        /// Removes the token whether or not it expired. For example, registered at 10 s (expiry 13
        /// s), a Setup at 12.5 s consumes it, while at 13.2 s it is dropped and false is returned.
        /// </summary>
        private static bool TryConsumeNovaSuppression(Character owner)
        {
            if (!owner || !PendingNovaSuppressions.TryGetValue(owner, out float expiryTime))
                return false;
            PendingNovaSuppressions.Remove(owner);
            return Time.time <= expiryTime;
        }

        /// <summary>
        /// An owner of 0 never matches. Otherwise returns the first live player whose network owner
        /// equals owner, by a linear scan.
        /// </summary>
        private static bool TryFindPlayerOwnedBy(long owner, out Player player)
        {
            if (owner != 0L)
            {
                var players = Player.GetAllPlayers();
                for (int i = 0; i < players.Count; i++)
                {
                    Player candidate = players[i];
                    if (candidate && candidate.GetOwner() == owner)
                    {
                        player = candidate;
                        return true;
                    }
                }
            }
            player = null;
            return false;
        }

        private static bool IsDedicatedServer()
        {
            ZNet network = ZNet.instance;
            return network != null && network.IsDedicated();
        }

        /// <summary>
        /// Logs once until Reset; later failures stay silent.
        /// </summary>
        private static void ReportCosmeticRuntimeError(string operation, Exception ex)
        {
            if (_reportedCosmeticRuntimeError) return;
            _reportedCosmeticRuntimeError = true;
            LiquidStuckFixPlugin.ModLogger.LogWarning(
                $"MagicPlugin cosmetic peer-ZDO prevention failed safely while {operation}: {ex.Message}");
        }

        /// <summary>
        /// Removes every patch type placed by this Harmony ID on each original, ignoring failures
        /// method by method.
        /// </summary>
        private static void TryUnpatchCosmeticMethods(Harmony harmony,
            params MethodBase[] originals)
        {
            for (int i = 0; i < originals.Length; i++)
            {
                try { harmony.Unpatch(originals[i], HarmonyPatchType.All, harmony.Id); }
                catch { }
            }
        }

        /// <summary>
        /// Removes only the two burst helpers from FireProjectileBurst, looked up by name, ignoring
        /// failures.
        /// </summary>
        private static void TryUnpatchCosmeticBurstContext(Harmony harmony, MethodBase original)
        {
            foreach (string helperName in new[]
            {
                nameof(CosmeticProjectileBurstContextFinalizer),
                nameof(CosmeticProjectileBurstContextPrefix)
            })
            {
                try
                {
                    MethodInfo helper = AccessTools.DeclaredMethod(
                        typeof(MagicPluginCosmeticZdoPrevention), helperName);
                    if (helper != null) harmony.Unpatch(original, helper);
                }
                catch { }
            }
        }
    }
}
