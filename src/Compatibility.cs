using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace BlastedSwimmingTarredBugFix;

/// <summary>
/// Installs liquid cleanup only when the known destroy-only patch is absent.
/// </summary>
internal static class LiquidVolumeLifetimeInstaller
{
    /// <summary>
    /// Stops repeated TryInstall calls from patching OnDestroy more than once.
    /// </summary>
    private static bool _installed;

    internal static void TryInstall(Harmony harmony)
    {
        if (_installed)
        {
            return;
        }

        if (Chainloader.PluginInfos.ContainsKey("Azumatt.MyPitsDontLeak"))
        {
            LiquidStuckFixPlugin.Log.LogInfo("MyPitsDontLeak detected; skipping the integrated LiquidVolume lifetime patches.");
            return;
        }

        MethodInfo original = AccessTools.DeclaredMethod(typeof(LiquidVolume), nameof(LiquidVolume.OnDestroy), Type.EmptyTypes);
        MethodInfo replacement = AccessTools.DeclaredMethod(typeof(LiquidVolumeLifetime), nameof(LiquidVolumeLifetime.ReplaceDisposals));
        if (original is null || replacement is null)
        {
            LiquidStuckFixPlugin.Log.LogWarning("LiquidVolume lifetime compatibility skipped: one or more required methods were not found.");
            return;
        }

        try
        {
            harmony.Patch(original, transpiler: new HarmonyMethod(replacement));
            _installed = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed LiquidVolume lifetime compatibility.");
        }
        catch (Exception exception)
        {
            bool rolledBack = LiquidStuckFixPlugin.TryUnpatch(harmony, "LiquidVolume lifetime compatibility");
            if (rolledBack)
            {
                LiquidStuckFixPlugin.Log.LogWarning($"LiquidVolume lifetime compatibility was rolled back after an installation failure: {exception.Message}");
            }
            else
            {
                LiquidStuckFixPlugin.Log.LogError($"LiquidVolume lifetime compatibility installation failed and rollback was incomplete: {exception}");
            }

            // If rollback was incomplete, the patch stays marked as installed, so a later call
            // does not stack another transpiler on the leftovers.
            _installed = !rolledBack;
        }
    }

    /// <summary>
    /// Lets TryInstall patch again on its next call.
    /// </summary>
    internal static void ResetInstallationState()
    {
        _installed = false;
    }
}

/// <summary>
/// Replaces ZNetScene's removal scan only when Scenic is absent.
/// </summary>
internal static class SceneCleanupInstaller
{
    private static bool _installed;

    internal static void TryInstall(Harmony harmony)
    {
        if (_installed)
        {
            return;
        }

        if (Chainloader.PluginInfos.ContainsKey("redseiko.valheim.scenic"))
        {
            LiquidStuckFixPlugin.Log.LogWarning("Scenic detected; skipping the integrated scene cleanup patch. Remove Scenic to use the hardened built-in implementation.");
            return;
        }

        MethodInfo original = AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.RemoveObjects), new[] { typeof(List<ZDO>), typeof(List<ZDO>) });
        // Checked before patching because Prefix receives this field through the ___m_instances
        // parameter.
        FieldInfo instances = AccessTools.Field(typeof(ZNetScene), "m_instances");
        MethodInfo replacement = AccessTools.DeclaredMethod(typeof(ZNetSceneRemoveObjectsPatch), nameof(ZNetSceneRemoveObjectsPatch.Prefix));
        if (original is null || instances is null || replacement is null)
        {
            LiquidStuckFixPlugin.Log.LogWarning("Integrated scene cleanup skipped: one or more required ZNetScene members were not found.");
            return;
        }

        try
        {
            harmony.Patch(original, prefix: new HarmonyMethod(replacement));
            _installed = true;
            LiquidStuckFixPlugin.Log.LogInfo("Installed integrated scene cleanup compatibility.");
        }
        catch (Exception exception)
        {
            bool rolledBack = LiquidStuckFixPlugin.TryUnpatch(harmony, "Integrated scene cleanup");
            if (rolledBack)
            {
                LiquidStuckFixPlugin.Log.LogWarning($"Integrated scene cleanup was rolled back after an installation failure: {exception.Message}");
            }
            else
            {
                LiquidStuckFixPlugin.Log.LogError($"Integrated scene cleanup installation failed and rollback was incomplete: {exception}");
            }

            // Same rule as the liquid installer: stay marked installed unless the rollback fully
            // succeeded.
            _installed = !rolledBack;
        }
    }

    internal static void ResetInstallationState()
    {
        _installed = false;
        ZNetSceneRemoveObjectsPatch.ResetState();
    }
}

/// <summary>
/// Hardened equivalent of Scenic's ZNet.RemoveObjectsPostfix without requiring Scenic at runtime.
/// </summary>
internal static class ZNetSceneRemoveObjectsPatch
{
    /// <summary>
    /// Shared across calls to avoid allocating every pass. This makes Prefix non-reentrant, and it
    /// is emptied in finally so no ZDO references outlive a pass.
    /// </summary>
    private static readonly List<ZDO> RemovalBuffer = new List<ZDO>();

    /// <summary>
    /// Stops the pass on a failure and falls back to vanilla when nothing was removed yet, preserving Scenic's earmark and ownership destruction behavior.
    /// </summary>
    internal static bool Prefix(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects, Dictionary<ZDO, ZNetView> ___m_instances)
    {
        bool removedAny = false;
        try
        {
            // Only the low byte of the frame count is used. For example, frame 1000 gives 1000 &
            // 0xFF = 232, and every ZDO in either list is stamped with 232 for this pass.
            byte frameEarmark = unchecked((byte)(Time.frameCount & 0xFF));
            MarkCurrentObjects(currentNearObjects, frameEarmark);
            MarkCurrentObjects(currentDistantObjects, frameEarmark);

            RemovalBuffer.Clear();
            // Removals are only collected here, because removing from the dictionary while
            // enumerating it would throw.
            foreach (KeyValuePair<ZDO, ZNetView> pair in ___m_instances)
            {
                ZDO zdo = pair.Key;
                if (zdo is null)
                {
                    continue;
                }

                ZNetView view = pair.Value;
                // Unity's overloaded null check also catches views that were destroyed but are
                // still referenced. Any entry not stamped this frame is scheduled for removal.
                if (view == null || !(bool)view || zdo.TempRemoveEarmark != frameEarmark)
                {
                    RemovalBuffer.Add(zdo);
                }
            }

            ZDOMan zDOMan = ZDOMan.instance;
            foreach (ZDO zdo in RemovalBuffer)
            {
                ___m_instances.TryGetValue(zdo, out ZNetView view);
                // Set before any destruction, so an exception from here on counts as a partial
                // pass and vanilla is not run on top of it.
                removedAny = true;
                if (view != null && (bool)view)
                {
                    // If the view is now bound to a different ZDO, its GameObject is left alone
                    // and only the stale dictionary entry is dropped.
                    ZDO viewZdo = view.GetZDO();
                    if (viewZdo is null)
                    {
                        UnityEngine.Object.Destroy(view.gameObject);
                    }
                    else if (ReferenceEquals(viewZdo, zdo))
                    {
                        view.ResetZDO();
                        UnityEngine.Object.Destroy(view.gameObject);
                    }
                }

                // Only non-persistent ZDOs owned by this peer are destroyed in ZDOMan. Other ZDOs
                // only leave the scene.
                if (zDOMan is not null && !zdo.Persistent && zdo.IsOwner())
                {
                    zDOMan.DestroyZDO(zdo);
                }

                zdo.Created = false;
                ___m_instances.Remove(zdo);
            }

            return false;
        }
        catch (Exception exception)
        {
            string behavior = removedAny ? "stopping this cleanup pass; remaining entries will be retried" : "falling back to vanilla";
            LiquidStuckFixPlugin.Log.LogWarning($"Integrated ZNetScene.RemoveObjects cleanup failed; {behavior}: {exception.Message}");
            return !removedAny;
        }
        finally
        {
            RemovalBuffer.Clear();
        }
    }

    internal static void ResetState()
    {
        RemovalBuffer.Clear();
    }

    /// <summary>
    /// Null entries are skipped rather than failing the whole pass.
    /// </summary>
    private static void MarkCurrentObjects(List<ZDO> objects, byte earmark)
    {
        for (int index = 0; index < objects.Count; index++)
        {
            ZDO zdo = objects[index];
            if (zdo is not null)
            {
                zdo.TempRemoveEarmark = earmark;
            }
        }
    }
}

/// <summary>
/// Adds Korean glyph coverage to the connected-player name row in Valheim's in-game F2 panel.
/// </summary>
internal static class SessionPlayerListFontFix
{
    private const string KoreanFontResourcePath = "Fonts & Materials/Noto_Fallback_Fonts/Noto_Sans/NotoSansKR-Regular SDF";
    private static readonly List<FontBinding> FontBindings = new List<FontBinding>();

    private static TMP_FontAsset _koreanFont;
    private static bool _installed;
    private static bool _missingFontWarningLogged;
    private static bool _runtimeWarningLogged;

    internal static bool TryInstall(Harmony harmony)
    {
        // With a null graphics device, no font work is done. Returning _installed lets a repeated
        // call still report an earlier success.
        if (_installed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return _installed;
        }

        MethodInfo original = AccessTools.DeclaredMethod(typeof(ConnectPanel), "Start", Type.EmptyTypes);
        MethodInfo replacement = AccessTools.DeclaredMethod(typeof(SessionPlayerListFontFix), nameof(AfterConnectPanelStart));
        if (original is null || replacement is null)
        {
            LiquidStuckFixPlugin.Log.LogWarning("Valheim's F2 ConnectPanel contract was not found; the Korean font fix was skipped.");
            return false;
        }

        // Not wrapped in try, so a patching failure propagates to the caller.
        harmony.Patch(original, postfix: new HarmonyMethod(replacement));
        _installed = true;
        // A panel that already ran Start will not hit the postfix, so it is fixed up immediately.
        if (ConnectPanel.instance != null)
        {
            AfterConnectPanelStart(ConnectPanel.instance);
        }

        return true;
    }

    private static void AfterConnectPanelStart(ConnectPanel __instance)
    {
        try
        {
            GameObject element = __instance.m_playerElement;
            Transform textTransform = element == null ? null : element.transform.Find("name");
            TMP_Text nameLabel = textTransform == null ? null : textTransform.GetComponent<TMP_Text>();
            TMP_FontAsset sourceFont = nameLabel == null ? null : nameLabel.font;
            if (sourceFont == null)
            {
                WarnOnce("The F2 player-list name template has no TMP font; the Korean font fix was skipped.");
                return;
            }

            TMP_FontAsset koreanFont = GetKoreanFont();
            if (koreanFont == null || sourceFont == koreanFont)
            {
                return;
            }

            // The font asset is shared with other text. The fallback list is copied instead of
            // edited in place, so Dispose can hand back the exact original list, including null.
            List<TMP_FontAsset> originalFallbacks = sourceFont.fallbackFontAssetTable;
            // Prevents adding the Korean font twice when Start runs again.
            if (originalFallbacks is not null && originalFallbacks.Contains(koreanFont))
            {
                return;
            }

            List<TMP_FontAsset> installedFallbacks = originalFallbacks is null
                ? new List<TMP_FontAsset>()
                : new List<TMP_FontAsset>(originalFallbacks);
            installedFallbacks.Add(koreanFont);
            FontBindings.Add(new FontBinding(sourceFont, originalFallbacks, installedFallbacks, koreanFont));
            sourceFont.fallbackFontAssetTable = installedFallbacks;
        }
        catch (Exception exception)
        {
            WarnOnce($"The F2 player-list Korean fallback could not be applied: {exception.GetBaseException().Message}");
        }
    }

    internal static void Dispose()
    {
        foreach (FontBinding binding in FontBindings)
        {
            // Skipped if the font is gone or its fallback table was replaced since; that newer
            // table is not overwritten.
            if (binding.Source == null || binding.Source.fallbackFontAssetTable != binding.InstalledFallbacks)
            {
                continue;
            }

            binding.InstalledFallbacks.Remove(binding.KoreanFont);
            // The original reference is restored only when nothing else was added to the installed
            // list. Otherwise the list is kept with just the Korean entry removed.
            if (SameFallbacks(binding.InstalledFallbacks, binding.OriginalFallbacks))
            {
                binding.Source.fallbackFontAssetTable = binding.OriginalFallbacks;
            }
        }

        FontBindings.Clear();
        _koreanFont = null;
        _installed = false;
        _missingFontWarningLogged = false;
        _runtimeWarningLogged = false;
    }

    private static bool SameFallbacks(List<TMP_FontAsset> current, List<TMP_FontAsset> original)
    {
        // A null original counts as empty. When both are empty, the loop never indexes the null
        // list.
        if (current.Count != (original?.Count ?? 0))
        {
            return false;
        }

        for (int i = 0; i < current.Count; i++)
        {
            if (!ReferenceEquals(current[i], original[i]))
            {
                return false;
            }
        }

        return true;
    }

    private static TMP_FontAsset GetKoreanFont()
    {
        if (_koreanFont != null)
        {
            return _koreanFont;
        }

        _koreanFont = Resources.Load<TMP_FontAsset>(KoreanFontResourcePath);
        if (_koreanFont == null)
        {
            // Used when Resources.Load finds nothing: search already-loaded font assets by name
            // instead.
            TMP_FontAsset[] loadedFonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            foreach (TMP_FontAsset font in loadedFonts)
            {
                if (font.name == "NotoSansKR-Regular SDF")
                {
                    _koreanFont = font;
                    break;
                }
            }
        }

        // Warns once per install; Dispose resets the flag.
        if (_koreanFont == null && !_missingFontWarningLogged)
        {
            _missingFontWarningLogged = true;
            LiquidStuckFixPlugin.Log.LogWarning("Valheim's Korean TMP fallback font was not found; F2 player names keep the vanilla font.");
        }

        return _koreanFont;
    }

    /// <summary>
    /// Only the first runtime warning after install is logged, since the postfix can fire for every
    /// panel start.
    /// </summary>
    private static void WarnOnce(string message)
    {
        if (!_runtimeWarningLogged)
        {
            _runtimeWarningLogged = true;
            LiquidStuckFixPlugin.Log.LogWarning(message);
        }
    }

    private sealed class FontBinding
    {
        internal FontBinding(TMP_FontAsset source, List<TMP_FontAsset> originalFallbacks, List<TMP_FontAsset> installedFallbacks, TMP_FontAsset koreanFont)
        {
            Source = source;
            OriginalFallbacks = originalFallbacks;
            InstalledFallbacks = installedFallbacks;
            KoreanFont = koreanFont;
        }

        internal TMP_FontAsset Source { get; }

        internal List<TMP_FontAsset> OriginalFallbacks { get; }

        internal List<TMP_FontAsset> InstalledFallbacks { get; }

        internal TMP_FontAsset KoreanFont { get; }
    }
}
