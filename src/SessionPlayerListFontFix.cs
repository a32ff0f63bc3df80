/*
 * Adds a Korean TextMeshPro font as a fallback to the font of the name label in ConnectPanel's
 * player-element template. TryInstall adds a Harmony postfix to ConnectPanel.Start and also
 * applies the change at once to a panel that already exists. Each change is recorded as a
 * FontBinding. Dispose undoes a change only while the font still holds the list installed here,
 * then resets all static state so TryInstall can run again. The Korean font is looked up once and
 * then cached, and warnings are limited to one of each kind until Dispose.
 */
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
/// Adds Korean glyph coverage to the connected-player name row in Valheim's in-game F2 panel.
/// </summary>
internal static class SessionPlayerListFontFix
{
    /// <summary>
    /// Tried first with Resources.Load; if that fails, GetKoreanFont searches the loaded fonts for
    /// the last segment of this path.
    /// </summary>
    private const string KoreanFontResourcePath = "Fonts & Materials/Noto_Fallback_Fonts/Noto_Sans/NotoSansKR-Regular SDF";
    /// <summary>
    /// Read only by Dispose. A font whose table already contains the Korean font gets no second
    /// entry.
    /// </summary>
    private static readonly List<FontBinding> FontBindings = new List<FontBinding>();

    private static TMP_FontAsset _koreanFont;
    private static bool _installed;
    private static bool _missingFontWarningLogged;
    private static bool _runtimeWarningLogged;

    internal static bool TryInstall(Harmony harmony)
    {
        // Returns the current state without patching: true if already installed, false when there
        // is no graphics device.
        if (_installed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return _installed;
        }

        // DeclaredMethod finds only a parameterless Start declared on ConnectPanel itself and
        // gives null otherwise.
        MethodInfo original = AccessTools.DeclaredMethod(typeof(ConnectPanel), "Start", Type.EmptyTypes);
        MethodInfo replacement = AccessTools.DeclaredMethod(typeof(SessionPlayerListFontFix), nameof(AfterConnectPanelStart));
        if (original is null || replacement is null)
        {
            LiquidStuckFixPlugin.Log.LogWarning("Valheim's F2 ConnectPanel contract was not found; the Korean font fix was skipped.");
            return false;
        }

        harmony.Patch(original, postfix: new HarmonyMethod(replacement));
        _installed = true;
        // An existing panel's Start has already run, so the postfix would never reach it.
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
            // Each step passes null along. Unity's == also treats destroyed objects as null, so
            // any missing link ends in the warning below.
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

            List<TMP_FontAsset> originalFallbacks = sourceFont.fallbackFontAssetTable;
            // A font already patched through another panel or an earlier call is left alone. This
            // keeps bindings to one per font.
            if (originalFallbacks is not null && originalFallbacks.Contains(koreanFont))
            {
                return;
            }

            // The original list is copied, not edited, so Dispose can put the original object back
            // and can tell by reference whether someone replaced the table. For example, [A, B]
            // becomes [A, B, K].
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
            // Skipped if the font is destroyed or its table was reassigned, which leaves that
            // other change in place.
            if (binding.Source == null || binding.Source.fallbackFontAssetTable != binding.InstalledFallbacks)
            {
                continue;
            }

            binding.InstalledFallbacks.Remove(binding.KoreanFont);
            // The original list is restored only if the remaining entries match it in the same
            // order. For example, [A, B, K, X] loses K and gives [A, B, X], which differs from [A,
            // B], so the copy stays.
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
        // A null original counts as empty, and with zero entries the loop never indexes it.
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
            // Also finds font assets that are loaded but not in any scene. The first name match
            // wins.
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

        // Only the warning is suppressed; while no font is found, every call tries the load again.
        if (_koreanFont == null && !_missingFontWarningLogged)
        {
            _missingFontWarningLogged = true;
            LiquidStuckFixPlugin.Log.LogWarning("Valheim's Korean TMP fallback font was not found; F2 player names keep the vanilla font.");
        }

        return _koreanFont;
    }

    private static void WarnOnce(string message)
    {
        // One flag covers all runtime messages, so only the first of them is logged.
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
