/*
 * Lets this mod coexist with the MagicPlugin assembly by swapping two of its Harmony patches for
 * local equivalents and adding a guard in front of its Update method. TryInstall finds the
 * assembly through the BepInEx chainloader and then runs four installers, each wrapped so that an
 * exception only skips that capability. The projectile and teleport installers look up
 * MagicPlugin's exact prefix or postfix in Harmony's patch inventory. They remove it, patch in a
 * replacement with the same priority and ordering, and keep a PatchReplacement record so that
 * RestoreExternalPatchesAndReset can put the external patch back later. Static fields hold the
 * config entries, field accessors and once-only error flags that the replacement patches read at
 * runtime, and the reset clears them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix {
    /// <summary>
    /// Every member is static, so installed state stays for the life of the process until
    /// RestoreExternalPatchesAndReset clears it.
    /// </summary>
    internal static class MagicPluginCompatibility {
        /// <summary>
        /// These are full type names looked up by reflection with throwOnError false. If a name no
        /// longer exists, the lookup returns null and the matching capability logs a warning and
        /// skips.
        /// </summary>
        private const string PluginTypeName = "MagicPlugin.Plugin";
        private const string ConfigTypeName = "MagicPlugin.Functions.ConfigSetup";
        private const string AttackPatchTypeName = "MagicPlugin.Patches.AttackPatch";
        private const string PlayerPatchTypeName = "MagicPlugin.Patches.PlayerPatch";

        /// <summary>
        /// Holds the config entries read by FireProjectileBurstPrefix. It stays null until the
        /// projectile replacement is patched in, and while it is null the prefix does nothing.
        /// </summary>
        private static ProjectileConfiguration _projectileConfiguration;
        /// <summary>
        /// Set only after the Update prefix is applied without an exception, so a repeated install
        /// does not add the prefix a second time.
        /// </summary>
        private static bool _registryGuardInstalled;
        /// <summary>
        /// Each of these three flags limits its runtime warning to the first exception. A failure
        /// that repeats on every attack, teleport or frame is logged once until reset.
        /// </summary>
        private static bool _reportedProjectileRuntimeError;
        private static bool _reportedTeleportRuntimeError;
        private static bool _reportedRegistryRuntimeError;
        /// <summary>
        /// Records of the replaced external patches. A non-null record means the replacement is
        /// live and the external patch has to be restored on reset.
        /// </summary>
        private static PatchReplacement _projectileReplacement;
        private static PatchReplacement _teleportReplacement;
        /// <summary>
        /// Delegates that read the private fields m_nview and m_monsterAI. IsFollowedMagicSummon
        /// treats a null accessor as "not a summon".
        /// </summary>
        private static AccessTools.FieldRef<Character, ZNetView> _characterNViewAccessor;
        private static AccessTools.FieldRef<Tameable, MonsterAI> _tameableMonsterAiAccessor;

        internal static void TryInstall(Harmony harmony) {
            // Without a chainloader entry for MagicPlugin's GUID, no patch is touched at all.
            if (!Chainloader.PluginInfos.TryGetValue(LiquidStuckFixPlugin.MagicPluginGuid, out var pluginInfo)) {
                LiquidStuckFixPlugin.ModLogger.LogDebug("MagicPlugin is not loaded; MagicPlugin-specific compatibility fixes are inactive.");
                return;
            }
            // Instance can be null, so the fallback scans the loaded assemblies for the plugin's
            // main type name.
            Assembly magicAssembly = pluginInfo.Instance?.GetType().Assembly ?? FindAssemblyWithType(PluginTypeName);
            if (magicAssembly == null) {
                LiquidStuckFixPlugin.ModLogger.LogWarning("MagicPlugin compatibility skipped: the plugin assembly could not be resolved.");
                return;
            }
            // The version string is used only in log messages.
            string version = pluginInfo.Metadata.Version?.ToString() ?? "unknown";
            // Each installer runs inside TryInstallCapability, so an exception from one of them
            // still lets the following ones run.
            TryInstallCapability("projectile compatibility", () => TryInstallProjectilePatch(harmony, magicAssembly, version));
            TryInstallCapability("teleport compatibility", () => TryInstallTeleportPatch(harmony, magicAssembly, version));
            TryInstallCapability("Character registry guard", () => TryInstallRegistryGuard(harmony, magicAssembly, version));
            TryInstallCapability("cosmetic peer-ZDO prevention", () => MagicPluginCosmeticZdoPrevention.TryInstall(harmony, version));
        }

        /// <summary>
        /// Returns true only when neither replacement record remains, meaning each replaced
        /// external patch was found in place or re-added. A record whose restore failed is kept so
        /// that a later call can retry it. Config, accessors and flags are cleared in every case,
        /// which turns the replacement prefix and postfix into no-ops because they check for null.
        /// </summary>
        internal static bool RestoreExternalPatchesAndReset() {
            if (RestoreExternalPatch(_projectileReplacement)) {
                _projectileReplacement = null;
            }
            if (RestoreExternalPatch(_teleportReplacement)) {
                _teleportReplacement = null;
            }

            _projectileConfiguration = null;
            _characterNViewAccessor = null;
            _tameableMonsterAiAccessor = null;
            _registryGuardInstalled = false;
            _reportedProjectileRuntimeError = false;
            _reportedTeleportRuntimeError = false;
            _reportedRegistryRuntimeError = false;
            MagicPluginCosmeticZdoPrevention.Reset();
            return _projectileReplacement == null && _teleportReplacement == null;
        }

        /// <summary>
        /// Swaps MagicPlugin's FireProjectileBurst prefix for FireProjectileBurstPrefix only if
        /// four things hold: the exact method exists with the expected signature, it is applied
        /// under MagicPlugin's GUID, every float config can be resolved, and the swap itself
        /// succeeds. Any mismatch logs a warning and leaves the external prefix untouched.
        /// </summary>
        private static void TryInstallProjectilePatch(Harmony harmony, Assembly magicAssembly, string version) {
            // If the prefix has already been replaced, a repeat call must neither unpatch nor
            // duplicate anything.
            if (_projectileReplacement != null) {
                return;
            }

            MethodInfo original = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.FireProjectileBurst));
            // GetMethod with explicit parameter types matches only the overload that takes a
            // single Attack. The return type is then checked for bool.
            MethodInfo expectedExternalPrefix = magicAssembly.GetType(AttackPatchTypeName, throwOnError: false)?
                .GetMethod(
                    "FireProjectileBurst_Prefix",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    binder: null,
                    types: new[] { typeof(Attack) },
                    modifiers: null);
            if (original == null || expectedExternalPrefix == null || expectedExternalPrefix.ReturnType != typeof(bool)) {
                LiquidStuckFixPlugin.ModLogger.LogWarning("MagicPlugin projectile compatibility skipped: the expected FireProjectileBurst patch structure was not found.");
                return;
            }

            // The live patch inventory is checked, not just the assembly, because the method can
            // exist without being applied.
            Patch externalPatch = FindOwnedPatch(original, HarmonyPatchType.Prefix, expectedExternalPrefix);
            if (externalPatch == null) {
                LiquidStuckFixPlugin.ModLogger.LogWarning("MagicPlugin projectile compatibility skipped: the exact MagicPlugin FireProjectileBurst prefix is not installed.");
                return;
            }

            Type pluginType = magicAssembly.GetType(PluginTypeName, throwOnError: false);
            Type configType = magicAssembly.GetType(ConfigTypeName, throwOnError: false);
            // Config is resolved before any unpatching, so a missing field never leaves
            // FireProjectileBurst without either prefix.
            if (!ProjectileConfiguration.TryCreate(pluginType, configType, out ProjectileConfiguration configuration, out string missingField)) {
                LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin projectile compatibility skipped: required float config '{missingField}' was not found.");
                return;
            }

            MethodInfo replacement = AccessTools.DeclaredMethod(typeof(MagicPluginCompatibility), nameof(FireProjectileBurstPrefix));
            // This preset message covers a null replacement: the || short-circuits, so
            // TryReplacePatch never overwrites it.
            string replacementFailure = "the BlastedSwimmingTarredBugFix replacement prefix was not found.";
            if (replacement == null || !TryReplacePatch(harmony, original, externalPatch, replacement, HarmonyPatchType.Prefix, out replacementFailure)) {
                LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin projectile compatibility skipped: {replacementFailure}");
                return;
            }

            // The configuration is published only after patching succeeds. Until then the new
            // prefix sees null and simply returns true.
            _projectileConfiguration = configuration;
            _projectileReplacement = new PatchReplacement(original, externalPatch, HarmonyPatchType.Prefix);
            LiquidStuckFixPlugin.ModLogger.LogInfo($"Installed MagicPlugin FireProjectileBurst compatibility for MagicPlugin {version}.");
        }

        /// <summary>
        /// Follows the same flow as the projectile install, for the TeleportTo(Vector3, Quaternion,
        /// bool) postfix. This one also needs two private-field accessors.
        /// </summary>
        private static void TryInstallTeleportPatch(Harmony harmony, Assembly magicAssembly, string version) {
            if (_teleportReplacement != null) {
                return;
            }

            MethodInfo original = AccessTools.DeclaredMethod(typeof(Player), nameof(Player.TeleportTo), new[] { typeof(Vector3), typeof(Quaternion), typeof(bool) });
            // The expected postfix takes the Player, then the position and rotation by ref, and
            // returns void.
            MethodInfo expectedExternalPostfix = magicAssembly.GetType(PlayerPatchTypeName, throwOnError: false)?
                .GetMethod(
                    "TeleportTo_Postfix",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    binder: null,
                    types: new[] { typeof(Player), typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType() },
                    modifiers: null);
            if (original == null || expectedExternalPostfix == null || expectedExternalPostfix.ReturnType != typeof(void)) {
                LiquidStuckFixPlugin.ModLogger.LogWarning("MagicPlugin teleport compatibility skipped: the expected Player.TeleportTo patch structure was not found.");
                return;
            }

            Patch externalPatch = FindOwnedPatch(original, HarmonyPatchType.Postfix, expectedExternalPostfix);
            if (externalPatch == null) {
                LiquidStuckFixPlugin.ModLogger.LogWarning("MagicPlugin teleport compatibility skipped: the exact MagicPlugin TeleportTo postfix is not installed.");
                return;
            }

            AccessTools.FieldRef<Character, ZNetView> characterNViewAccessor;
            AccessTools.FieldRef<Tameable, MonsterAI> tameableAiAccessor;
            // Accessor creation is tried before any unpatching, so an exception here leaves
            // MagicPlugin's postfix in place.
            try {
                characterNViewAccessor = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
                tameableAiAccessor = AccessTools.FieldRefAccess<Tameable, MonsterAI>("m_monsterAI");
            }
            catch (Exception ex) {
                LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin teleport compatibility skipped: required Valheim field accessors could not be created ({ex.Message}).");
                return;
            }

            MethodInfo replacement = AccessTools.DeclaredMethod(typeof(MagicPluginCompatibility), nameof(TeleportToPostfix));
            string replacementFailure = "the BlastedSwimmingTarredBugFix replacement postfix was not found.";
            // The accessors are stored before patching so the postfix can use them as soon as it
            // is active. They are cleared again if the swap fails.
            _characterNViewAccessor = characterNViewAccessor;
            _tameableMonsterAiAccessor = tameableAiAccessor;
            if (replacement == null || !TryReplacePatch(harmony, original, externalPatch, replacement, HarmonyPatchType.Postfix, out replacementFailure)) {
                _characterNViewAccessor = null;
                _tameableMonsterAiAccessor = null;
                LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin teleport compatibility skipped: {replacementFailure}");
                return;
            }

            _teleportReplacement = new PatchReplacement(original, externalPatch, HarmonyPatchType.Postfix);
            LiquidStuckFixPlugin.ModLogger.LogInfo($"Installed MagicPlugin safe teleport compatibility for MagicPlugin {version}.");
        }

        /// <summary>
        /// Adds a prefix to MagicPlugin.Plugin.Update instead of replacing anything, so there is no
        /// external patch to restore later.
        /// </summary>
        private static void TryInstallRegistryGuard(Harmony harmony, Assembly magicAssembly, string version) {
            if (_registryGuardInstalled) {
                return;
            }

            // Update must be a parameterless instance method that returns void.
            MethodInfo original = magicAssembly.GetType(PluginTypeName, throwOnError: false)?
                .GetMethod(
                    "Update",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    binder: null,
                    types: Type.EmptyTypes,
                    modifiers: null);
            MethodInfo prefix = AccessTools.DeclaredMethod(typeof(MagicPluginCompatibility), nameof(MagicPluginUpdatePrefix));
            if (original == null || original.ReturnType != typeof(void) || prefix == null) {
                LiquidStuckFixPlugin.ModLogger.LogWarning("MagicPlugin Character registry guard skipped: MagicPlugin.Plugin.Update did not match the expected structure.");
                return;
            }

            try {
                // Priority.First puts this prefix ahead of other prefixes on Update, so the
                // character list is pruned before they run.
                harmony.Patch(
                    original,
                    prefix: new HarmonyMethod(prefix) {
                        priority = Priority.First
                    });
                _registryGuardInstalled = true;
                LiquidStuckFixPlugin.ModLogger.LogInfo($"Installed MagicPlugin Character registry guard for MagicPlugin {version}.");
            }
            catch (Exception ex) {
                // Removes the prefix in case Patch threw after applying it. The installed flag
                // stays false, so a later install can try again.
                harmony.Unpatch(original, prefix);
                LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin Character registry guard skipped after a patching failure: {ex.Message}");
            }
        }

        /// <summary>
        /// Harmony injects the instance and, through the triple-underscore names, the private
        /// fields m_character and m_weapon. The config is read once into a local so that the null
        /// check and its use see the same object. Returning true on every path lets the game method
        /// and any later prefixes run, and exceptions are swallowed and reported once.
        /// </summary>
        private static bool FireProjectileBurstPrefix(Attack __instance, Humanoid ___m_character, ItemDrop.ItemData ___m_weapon) {
            try {
                ProjectileConfiguration configuration = _projectileConfiguration;
                if (configuration != null) {
                    ApplyFireProjectileBurstAdjustments(__instance, ___m_character, ___m_weapon, configuration);
                }
            }
            catch (Exception ex) {
                if (!_reportedProjectileRuntimeError) {
                    _reportedProjectileRuntimeError = true;
                    LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin projectile compatibility failed while applying an adjustment: {ex.Message}");
                }
            }
            return true;
        }

        /// <summary>
        /// The order is: filter out non-player and excluded weapons, scale velocity and accuracy on
        /// the Attack in place, then overwrite AOE and damage on matching projectile prefabs.
        /// </summary>
        private static void ApplyFireProjectileBurstAdjustments(Attack attack, Humanoid character, ItemDrop.ItemData weapon, ProjectileConfiguration configuration) {
            // A null or non-player character fails the pattern match, so only players are
            // adjusted.
            if (attack == null || character is not Player player) {
                return;
            }

            ItemDrop.ItemData.SharedData shared = weapon?.m_shared;
            // Only weapons that use the ElementalMagic skill continue.
            if (shared == null || shared.m_skillType != Skills.SkillType.ElementalMagic) {
                return;
            }

            // A null name becomes empty so the string checks below cannot throw.
            string weaponName = shared.m_name ?? "";
            // Skips names ending in "scepter", names containing "flamestaff" or "thunderstaff",
            // and weapons whose ammo type contains "ammo_spells".
            if (weaponName.EndsWith("scepter", StringComparison.Ordinal)
                || weaponName.Contains("flamestaff")
                || weaponName.Contains("thunderstaff")
                || (shared.m_ammoType?.Contains("ammo_spells") ?? false)) {
                return;
            }
            // Also skips weapons whose secondary attack fires the projectile with this exact name.
            if (shared.m_secondaryAttack?.m_attackProjectile != null
                && shared.m_secondaryAttack.m_attackProjectile.name == "BDS_DvergerStaffFire_clusterbomb_projectile") {
                return;
            }

            // These two names use a fixed factor of 1.2 and zero accuracy instead of the config.
            // For example, a velocity of 40 becomes 48, and multiplying by 0 sets both accuracy
            // fields to 0.
            if (weaponName == "$bmp_arcticstaff" || weaponName == "$item_stafficeshards") {
                attack.m_projectileVel *= 1.2f;
                attack.m_projectileVelMin *= 1.2f;
                attack.m_projectileAccuracy *= 0f;
                attack.m_projectileAccuracyMin *= 0f;
            }
            else {
                // Other staffs are scaled by config. With MagicVelocity at 1.5, a velocity of 40
                // becomes 60, and the same factor applies to the minimum velocity.
                attack.m_projectileVel *= configuration.MagicVelocity.Value;
                attack.m_projectileVelMin *= configuration.MagicVelocity.Value;
                attack.m_projectileAccuracy *= configuration.MagicAccuracy.Value;
                attack.m_projectileAccuracyMin *= configuration.MagicAccuracy.Value;
            }

            GameObject projectilePrefab = attack.m_attackProjectile;
            // Unity's overloaded bool check also treats a destroyed object as missing.
            if (!projectilePrefab) {
                return;
            }

            string projectileName = projectilePrefab.name ?? "";
            // The substring checks use the lowercased name, while the two heritage checks compare
            // the original name exactly. The checks are separate ifs, so a name containing several
            // keys has m_aoe written by each one, and the last match wins.
            string loweredName = projectileName.ToLowerInvariant();
            float elementalSkillFactor = player.GetSkillFactor(Skills.SkillType.ElementalMagic);

            if (loweredName.Contains("surtlingstaff")) {
                ApplyProjectileAoe(projectilePrefab, configuration.SurtlingStaffAoe, elementalSkillFactor);
            }
            if (loweredName.Contains("eikthyrsstaff")) {
                ApplyProjectileAoe(projectilePrefab, configuration.EikthyrStaffAoe, elementalSkillFactor);
            }
            if (loweredName.Contains("lightningstaff")) {
                ApplyProjectileAoe(projectilePrefab, configuration.LightningStaffAoe, elementalSkillFactor);
            }
            if (loweredName.Contains("poisonstaff")) {
                ApplyProjectileAoe(projectilePrefab, configuration.PoisonStaffAoe, elementalSkillFactor);
            }
            if (loweredName.Contains("arcticstaff")) {
                ApplyProjectileAoe(projectilePrefab, configuration.ArcticStaffAoe, elementalSkillFactor);
            }
            if (projectileName == "bmp_modersheritage_projectile") {
                ApplyModersHeritage(projectilePrefab, elementalSkillFactor, configuration);
            }
            if (projectileName == "bmp_yagluthsheritage_projectile") {
                ApplyYagluthsHeritage(projectilePrefab, elementalSkillFactor, configuration);
            }
        }

        /// <summary>
        /// Overwrites m_aoe with the config base plus twice the skill factor. A base of 3 and a
        /// skill factor of 0.5 give 3 + 2 × 0.5 = 4. A prefab without a Projectile component is
        /// left unchanged.
        /// </summary>
        private static void ApplyProjectileAoe(GameObject projectilePrefab, ConfigEntry<float> aoeConfig, float elementalSkillFactor) {
            Projectile projectile = projectilePrefab.GetComponent<Projectile>();
            if (projectile) {
                projectile.m_aoe = aoeConfig.Value + 2f * elementalSkillFactor;
            }
        }

        /// <summary>
        /// Writes onto the projectile spawned on hit, not the one fired. Only frost scales with
        /// skill: a base of 20 and a skill factor of 0.5 give 20 × (1 + 0.5) = 30. Chop, pickaxe
        /// and pierce are copied as they are, and AOE follows the base-plus-twice-skill rule.
        /// </summary>
        private static void ApplyModersHeritage(GameObject projectilePrefab, float elementalSkillFactor, ProjectileConfiguration configuration) {
            Projectile spawnedProjectile = TryGetSpawnedProjectile(projectilePrefab);
            if (!spawnedProjectile) {
                return;
            }

            spawnedProjectile.m_aoe = configuration.ModersAoeRange.Value + 2f * elementalSkillFactor;
            spawnedProjectile.m_damage.m_chop = configuration.ModersChopDamage.Value;
            spawnedProjectile.m_damage.m_frost = configuration.ModersFrostDamage.Value * (1f + elementalSkillFactor);
            spawnedProjectile.m_damage.m_pickaxe = configuration.ModersPickaxeDamage.Value;
            spawnedProjectile.m_damage.m_pierce = configuration.ModersPierceDamage.Value;
        }

        /// <summary>
        /// Same pattern as ApplyModersHeritage, with fire as the skill-scaled damage and blunt,
        /// chop and pickaxe copied from config.
        /// </summary>
        private static void ApplyYagluthsHeritage(GameObject projectilePrefab, float elementalSkillFactor, ProjectileConfiguration configuration) {
            Projectile spawnedProjectile = TryGetSpawnedProjectile(projectilePrefab);
            if (!spawnedProjectile) {
                return;
            }

            spawnedProjectile.m_aoe = configuration.YagluthAoeRange.Value + 2f * elementalSkillFactor;
            spawnedProjectile.m_damage.m_blunt = configuration.YagluthBluntDamage.Value;
            spawnedProjectile.m_damage.m_chop = configuration.YagluthChopDamage.Value;
            spawnedProjectile.m_damage.m_fire = configuration.YagluthFireDamage.Value * (1f + elementalSkillFactor);
            spawnedProjectile.m_damage.m_pickaxe = configuration.YagluthPickaxeDamage.Value;
        }

        /// <summary>
        /// Follows the chain projectile, m_spawnOnHit, SpawnAbility, first entry of m_spawnPrefab,
        /// and that entry's Projectile. It returns null when any link is missing or the array is
        /// empty, and entries after the first are ignored.
        /// </summary>
        private static Projectile TryGetSpawnedProjectile(GameObject projectilePrefab) {
            GameObject spawnOnHit = projectilePrefab.GetComponent<Projectile>()?.m_spawnOnHit;
            SpawnAbility spawnAbility = spawnOnHit?.GetComponent<SpawnAbility>();
            if (spawnAbility?.m_spawnPrefab == null || spawnAbility.m_spawnPrefab.Length == 0) {
                return null;
            }
            return spawnAbility.m_spawnPrefab[0]?.GetComponent<Projectile>();
        }

        /// <summary>
        /// The parameter list mirrors the replaced postfix's by-ref position and rotation. __result
        /// is TeleportTo's return value, and summons are moved only when it is true. An exception
        /// while moving summons is logged once and never reaches TeleportTo.
        /// </summary>
        private static void TeleportToPostfix(Player __instance, ref Vector3 pos, ref Quaternion rot, bool __result) {
            if (!__result) {
                return;
            }

            try {
                TeleportFollowingMagicSummons(__instance, pos, rot);
            }
            catch (Exception ex) {
                if (!_reportedTeleportRuntimeError) {
                    _reportedTeleportRuntimeError = true;
                    LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin teleport compatibility failed while moving followed summons: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Scans every character from GetAllCharacters and moves each summon that follows this
        /// player, applying the teleport rotation. Every matching summon lands on the same point.
        /// </summary>
        private static void TeleportFollowingMagicSummons(Player player, Vector3 position, Quaternion rotation) {
            if (!player) {
                return;
            }

            GameObject owner = player.gameObject;
            if (!owner) {
                return;
            }

            // transform.forward is a unit vector, so the target is one unit ahead of the teleport
            // position along the player's current facing. A target of (100, 0, 50) with the player
            // facing +Z gives (100, 0, 51).
            Vector3 targetPosition = position + player.transform.forward;
            List<Character> characters = Character.GetAllCharacters();
            for (int i = 0; i < characters.Count; i++) {
                Character character = characters[i];
                if (!IsFollowedMagicSummon(character, owner)) {
                    continue;
                }

                Transform transform = character.transform;
                transform.position = targetPosition;
                transform.rotation = rotation;
            }
        }

        /// <summary>
        /// A character qualifies only if all of these hold: it is not destroyed, it has a valid
        /// ZNetView, its GameObject name starts with "BMP_" (ordinal, case-sensitive), it is tamed,
        /// and its Tameable's MonsterAI follows exactly the owner GameObject.
        /// </summary>
        private static bool IsFollowedMagicSummon(Character character, GameObject owner) {
            if (!character || !character.gameObject) {
                return false;
            }

            // The static is read once into a local so the null check and the call use the same
            // delegate. A null value means the teleport install failed or was reset.
            AccessTools.FieldRef<Character, ZNetView> characterNViewAccessor = _characterNViewAccessor;
            if (characterNViewAccessor == null) {
                return false;
            }

            ZNetView characterNView = characterNViewAccessor(character);
            if (!characterNView || !characterNView.IsValid()) {
                return false;
            }
            if (!(character.gameObject.name ?? "").StartsWith("BMP_", StringComparison.Ordinal) || !character.IsTamed()) {
                return false;
            }

            Tameable tameable = character.GetComponent<Tameable>();
            AccessTools.FieldRef<Tameable, MonsterAI> tameableAiAccessor = _tameableMonsterAiAccessor;
            // A missing Tameable, accessor or MonsterAI yields null, which does not equal the live
            // owner checked earlier, so the result is false.
            MonsterAI monsterAI = tameable && tameableAiAccessor != null ? tameableAiAccessor(tameable) : null;
            return (monsterAI ? monsterAI.GetFollowTarget() : null) == owner;
        }

        /// <summary>
        /// Walks the list from the end so that RemoveAt does not shift unvisited entries. For [A,
        /// destroyed B, C]: i = 2 keeps C, i = 1 removes B, and i = 0 keeps A. `character is null`
        /// tests for a real null reference, while `!character` also catches destroyed Unity
        /// objects. Only destroyed but non-null references are passed to
        /// CreatureRemovalTracker.TryRemoveCharacterHud.
        /// </summary>
        private static void MagicPluginUpdatePrefix() {
            try {
                List<Character> characters = Character.GetAllCharacters();
                for (int i = characters.Count - 1; i >= 0; i--) {
                    Character character = characters[i];
                    if (character is null || !character) {
                        characters.RemoveAt(i);
                        if (character is not null) {
                            CreatureRemovalTracker.TryRemoveCharacterHud(character);
                        }
                    }
                }
            }
            catch (Exception ex) {
                // The prefix returns void and catches everything, so Update always runs after it
                // even when pruning fails.
                ReportRegistryRuntimeError(ex);
            }
        }

        private static void ReportRegistryRuntimeError(Exception ex) {
            if (_reportedRegistryRuntimeError) {
                return;
            }
            _reportedRegistryRuntimeError = true;
            LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin Character registry guard failed while pruning stale references: {ex.Message}");
        }

        /// <summary>
        /// Returns the first patch owned by MagicPlugin's GUID whose method matches, taken from the
        /// prefix list or, for any type other than Prefix, the postfix list. Returns null when the
        /// method has no patch info at all.
        /// </summary>
        private static Patch FindOwnedPatch(MethodBase original, HarmonyPatchType patchType, MethodInfo expectedMethod) {
            Patches info = Harmony.GetPatchInfo(original);
            if (info == null) {
                return null;
            }

            IEnumerable<Patch> patches = patchType == HarmonyPatchType.Prefix ? info.Prefixes : info.Postfixes;
            foreach (Patch patch in patches) {
                if (patch.owner == LiquidStuckFixPlugin.MagicPluginGuid && IsSameMethod(patch.PatchMethod, expectedMethod)) {
                    return patch;
                }
            }
            return null;
        }

        /// <summary>
        /// The external patch is removed and its absence confirmed before the replacement is added.
        /// The replacement copies the external patch's priority and its before and after lists, so
        /// it sits at the same place in Harmony's ordering. On an exception the replacement is
        /// removed, and the external patch is re-added only if it had already been taken off.
        /// failure is empty on success.
        /// </summary>
        private static bool TryReplacePatch(Harmony harmony, MethodInfo original, Patch externalPatch, MethodInfo replacement, HarmonyPatchType patchType, out string failure) {
            bool externalPatchRemoved = false;
            try {
                // Unpatch by patch method removes that method from original whichever Harmony
                // instance added it.
                harmony.Unpatch(original, externalPatch.PatchMethod);
                // Removal is confirmed through the inventory, so the method never ends up carrying
                // both the external patch and the replacement.
                externalPatchRemoved = FindOwnedPatch(original, patchType, externalPatch.PatchMethod) == null;
                if (!externalPatchRemoved) {
                    failure = $"the exact external {patchType} could not be removed.";
                    return false;
                }

                var harmonyMethod = new HarmonyMethod(replacement) {
                    priority = externalPatch.priority,
                    before = externalPatch.before,
                    after = externalPatch.after
                };
                if (patchType == HarmonyPatchType.Prefix) {
                    harmony.Patch(original, prefix: harmonyMethod);
                }
                else {
                    harmony.Patch(original, postfix: harmonyMethod);
                }

                failure = "";
                return true;
            }
            catch (Exception ex) {
                try {
                    // This cleanup is best-effort. Its own exception is ignored so that the first
                    // exception's message is the one reported.
                    harmony.Unpatch(original, replacement);
                }
                catch {
                }

                // If the external patch was never removed, there is nothing to restore and this
                // counts as restored.
                bool restored = !externalPatchRemoved || TryRestoreExternalPatch(original, externalPatch, patchType);
                failure = $"patch replacement failed ({ex.Message}).";
                if (!restored) {
                    failure += " The original MagicPlugin patch could not be restored.";
                }
                return false;
            }
        }

        /// <summary>
        /// Re-adds the external patch through a Harmony instance carrying the external owner's id,
        /// so FindOwnedPatch recognises it as MagicPlugin's again. Success is judged by the
        /// inventory check, not by whether Patch threw. A patch that is found returns true even
        /// after an exception, and that exception is logged as a warning.
        /// </summary>
        private static bool TryRestoreExternalPatch(MethodInfo original, Patch externalPatch, HarmonyPatchType patchType) {
            Exception restoreException = null;
            try {
                var harmonyMethod = new HarmonyMethod(externalPatch.PatchMethod) {
                    priority = externalPatch.priority,
                    before = externalPatch.before,
                    after = externalPatch.after
                };
                var externalOwner = new Harmony(externalPatch.owner);
                if (patchType == HarmonyPatchType.Prefix) {
                    externalOwner.Patch(original, prefix: harmonyMethod);
                }
                else {
                    externalOwner.Patch(original, postfix: harmonyMethod);
                }
            }
            catch (Exception ex) {
                restoreException = ex;
            }

            try {
                if (FindOwnedPatch(original, patchType, externalPatch.PatchMethod) != null) {
                    if (restoreException != null) {
                        LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin patch restoration reported an error, but the exact {patchType} was found in the Harmony patch inventory: {restoreException.Message}");
                    }
                    return true;
                }
            }
            catch (Exception ex) {
                LiquidStuckFixPlugin.ModLogger.LogError($"Could not verify the restored MagicPlugin {patchType} on {original.DeclaringType?.FullName}.{original.Name}: {ex}");
                return false;
            }

            // Reaching this point means the patch is not in the inventory. Any restore exception
            // is appended to the error.
            LiquidStuckFixPlugin.ModLogger.LogError($"The restored MagicPlugin {patchType} on {original.DeclaringType?.FullName}.{original.Name} was not found in the Harmony patch inventory." +
                                                     (restoreException == null ? "" : $" Restoration also reported: {restoreException}"));
            return false;
        }

        /// <summary>
        /// A null record means nothing was replaced, so this returns true. A patch that is already
        /// back in place also counts as restored without patching again.
        /// </summary>
        private static bool RestoreExternalPatch(PatchReplacement replacement) {
            if (replacement == null) {
                return true;
            }

            try {
                if (FindOwnedPatch(replacement.Original, replacement.PatchType, replacement.ExternalPatch.PatchMethod) != null) {
                    return true;
                }
                return TryRestoreExternalPatch(replacement.Original, replacement.ExternalPatch, replacement.PatchType);
            }
            catch (Exception ex) {
                LiquidStuckFixPlugin.ModLogger.LogError($"Failed to restore a replaced MagicPlugin patch while BlastedSwimmingTarredBugFix was shutting down: {ex}");
            }
            return false;
        }

        /// <summary>
        /// Turns an exception from one installer's reflection probes into a warning instead of
        /// letting it stop TryInstall.
        /// </summary>
        private static void TryInstallCapability(string capability, Action install) {
            try {
                install();
            }
            catch (Exception ex) {
                LiquidStuckFixPlugin.ModLogger.LogWarning($"MagicPlugin {capability} skipped after a structural probe failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Two MethodInfo objects for the same method can differ by reference and by Equals, for
        /// example when they were obtained through different reflected types. The module plus the
        /// metadata token identify the declaration itself. Any exception during that comparison
        /// counts as not the same.
        /// </summary>
        private static bool IsSameMethod(MethodInfo left, MethodInfo right) {
            if (ReferenceEquals(left, right) || left.Equals(right)) {
                return true;
            }

            try {
                return left.Module.Equals(right.Module) && left.MetadataToken == right.MetadataToken;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the first assembly, in the order GetAssemblies lists them, that defines the full
        /// type name, or null if none does.
        /// </summary>
        private static Assembly FindAssemblyWithType(string fullTypeName) {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++) {
                if (assemblies[i].GetType(fullTypeName, throwOnError: false) != null) {
                    return assemblies[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Holds the seventeen float ConfigEntry objects found by reflection on MagicPlugin's
        /// plugin and config types. The entries themselves are stored, not their values, so the
        /// prefix reads each Value when a burst fires and sees later config changes.
        /// </summary>
        private sealed class ProjectileConfiguration {
            private ProjectileConfiguration(
                ConfigEntry<float> magicVelocity,
                ConfigEntry<float> magicAccuracy,
                ConfigEntry<float> surtlingStaffAoe,
                ConfigEntry<float> eikthyrStaffAoe,
                ConfigEntry<float> lightningStaffAoe,
                ConfigEntry<float> poisonStaffAoe,
                ConfigEntry<float> arcticStaffAoe,
                ConfigEntry<float> modersAoeRange,
                ConfigEntry<float> modersChopDamage,
                ConfigEntry<float> modersFrostDamage,
                ConfigEntry<float> modersPickaxeDamage,
                ConfigEntry<float> modersPierceDamage,
                ConfigEntry<float> yagluthAoeRange,
                ConfigEntry<float> yagluthBluntDamage,
                ConfigEntry<float> yagluthChopDamage,
                ConfigEntry<float> yagluthFireDamage,
                ConfigEntry<float> yagluthPickaxeDamage) {
                MagicVelocity = magicVelocity;
                MagicAccuracy = magicAccuracy;
                SurtlingStaffAoe = surtlingStaffAoe;
                EikthyrStaffAoe = eikthyrStaffAoe;
                LightningStaffAoe = lightningStaffAoe;
                PoisonStaffAoe = poisonStaffAoe;
                ArcticStaffAoe = arcticStaffAoe;
                ModersAoeRange = modersAoeRange;
                ModersChopDamage = modersChopDamage;
                ModersFrostDamage = modersFrostDamage;
                ModersPickaxeDamage = modersPickaxeDamage;
                ModersPierceDamage = modersPierceDamage;
                YagluthAoeRange = yagluthAoeRange;
                YagluthBluntDamage = yagluthBluntDamage;
                YagluthChopDamage = yagluthChopDamage;
                YagluthFireDamage = yagluthFireDamage;
                YagluthPickaxeDamage = yagluthPickaxeDamage;
            }

            internal ConfigEntry<float> MagicVelocity { get; }
            internal ConfigEntry<float> MagicAccuracy { get; }
            internal ConfigEntry<float> SurtlingStaffAoe { get; }
            internal ConfigEntry<float> EikthyrStaffAoe { get; }
            internal ConfigEntry<float> LightningStaffAoe { get; }
            internal ConfigEntry<float> PoisonStaffAoe { get; }
            internal ConfigEntry<float> ArcticStaffAoe { get; }
            internal ConfigEntry<float> ModersAoeRange { get; }
            internal ConfigEntry<float> ModersChopDamage { get; }
            internal ConfigEntry<float> ModersFrostDamage { get; }
            internal ConfigEntry<float> ModersPickaxeDamage { get; }
            internal ConfigEntry<float> ModersPierceDamage { get; }
            internal ConfigEntry<float> YagluthAoeRange { get; }
            internal ConfigEntry<float> YagluthBluntDamage { get; }
            internal ConfigEntry<float> YagluthChopDamage { get; }
            internal ConfigEntry<float> YagluthFireDamage { get; }
            internal ConfigEntry<float> YagluthPickaxeDamage { get; }

            /// <summary>
            /// Resolves either every entry or none. missingField is updated step by step so that a
            /// failure names the plugin type, the config type, or the first absent field, since the
            /// || chain stops at the first failed lookup. The first two entries come from the
            /// plugin type and the rest from the config type.
            /// </summary>
            internal static bool TryCreate(Type pluginType, Type configType, out ProjectileConfiguration configuration, out string missingField) {
                configuration = null;
                missingField = PluginTypeName;
                if (pluginType == null) {
                    return false;
                }
                missingField = ConfigTypeName;
                if (configType == null) {
                    return false;
                }

                if (!TryGetFloatConfig(pluginType, "_magicVelocity", out ConfigEntry<float> magicVelocity, out missingField)
                    || !TryGetFloatConfig(pluginType, "_magciAccuracy", out ConfigEntry<float> magicAccuracy, out missingField)
                    || !TryGetFloatConfig(configType, "_surtlingStaffAOE", out ConfigEntry<float> surtlingStaffAoe, out missingField)
                    || !TryGetFloatConfig(configType, "_eikthyrStaffAOE", out ConfigEntry<float> eikthyrStaffAoe, out missingField)
                    || !TryGetFloatConfig(configType, "_lightningStaffAOE", out ConfigEntry<float> lightningStaffAoe, out missingField)
                    || !TryGetFloatConfig(configType, "_poisonStaffAOE", out ConfigEntry<float> poisonStaffAoe, out missingField)
                    || !TryGetFloatConfig(configType, "_arcticStaffAOE", out ConfigEntry<float> arcticStaffAoe, out missingField)
                    || !TryGetFloatConfig(configType, "_modersAoeRange", out ConfigEntry<float> modersAoeRange, out missingField)
                    || !TryGetFloatConfig(configType, "_modersChopDamage", out ConfigEntry<float> modersChopDamage, out missingField)
                    || !TryGetFloatConfig(configType, "_modersFrostDamage", out ConfigEntry<float> modersFrostDamage, out missingField)
                    || !TryGetFloatConfig(configType, "_modersPickaxeDamage", out ConfigEntry<float> modersPickaxeDamage, out missingField)
                    || !TryGetFloatConfig(configType, "_modersPierceDamage", out ConfigEntry<float> modersPierceDamage, out missingField)
                    || !TryGetFloatConfig(configType, "_yagluthAoeRange", out ConfigEntry<float> yagluthAoeRange, out missingField)
                    || !TryGetFloatConfig(configType, "_yagluthBluntDamage", out ConfigEntry<float> yagluthBluntDamage, out missingField)
                    || !TryGetFloatConfig(configType, "_yagluthChopDamage", out ConfigEntry<float> yagluthChopDamage, out missingField)
                    || !TryGetFloatConfig(configType, "_yagluthFireDamage", out ConfigEntry<float> yagluthFireDamage, out missingField)
                    || !TryGetFloatConfig(configType, "_yagluthPickaxeDamage", out ConfigEntry<float> yagluthPickaxeDamage, out missingField)) {
                    return false;
                }

                configuration = new ProjectileConfiguration(
                    magicVelocity,
                    magicAccuracy,
                    surtlingStaffAoe,
                    eikthyrStaffAoe,
                    lightningStaffAoe,
                    poisonStaffAoe,
                    arcticStaffAoe,
                    modersAoeRange,
                    modersChopDamage,
                    modersFrostDamage,
                    modersPickaxeDamage,
                    modersPierceDamage,
                    yagluthAoeRange,
                    yagluthBluntDamage,
                    yagluthChopDamage,
                    yagluthFireDamage,
                    yagluthPickaxeDamage);
                return true;
            }

            /// <summary>
            /// A field counts only if it is static, declared exactly as ConfigEntry&lt;float&gt;,
            /// and currently non-null, because the pattern match rejects a null value. missingField
            /// is set before the lookup so it names the field if the lookup fails.
            /// </summary>
            private static bool TryGetFloatConfig(Type ownerType, string fieldName, out ConfigEntry<float> entry, out string missingField) {
                missingField = ownerType.FullName + "." + fieldName;
                FieldInfo field = AccessTools.Field(ownerType, fieldName);
                if (field != null && field.IsStatic && field.FieldType == typeof(ConfigEntry<float>) && field.GetValue(null) is ConfigEntry<float> configEntry) {
                    entry = configEntry;
                    return true;
                }
                entry = null;
                return false;
            }
        }

        /// <summary>
        /// Holds what RestoreExternalPatch needs to put a removed external patch back: the patched
        /// method, the Patch record with its priority and ordering, and whether it was a prefix or
        /// a postfix.
        /// </summary>
        private sealed class PatchReplacement {
            internal PatchReplacement(MethodInfo original, Patch externalPatch, HarmonyPatchType patchType) {
                Original = original;
                ExternalPatch = externalPatch;
                PatchType = patchType;
            }

            internal MethodInfo Original { get; }
            internal Patch ExternalPatch { get; }
            internal HarmonyPatchType PatchType { get; }
        }
    }
}
