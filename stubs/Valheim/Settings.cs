// Stands in for the game's settings window (Valheim.SettingsGui): Settings with its tabs, the graphics tab and the
// static graphics-settings event it listens to while open.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Valheim.SettingsGui
{
    public interface ISettingsTab
    {
        void Open();
        void Close();
    }

    public static class GraphicsSettingsManager
    {
        public static event Action GraphicsSettingsChanged;
        public static void ApplySettings() => GraphicsSettingsChanged?.Invoke();
    }

    public class GraphicsSettings : MonoBehaviour, ISettingsTab
    {
        public int m_uiUpdates;
        public void Open() { SubscribeEvents(); UpdateUI(); }
        public void Close() => UnsubscribeEvents();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SubscribeEvents() => GraphicsSettingsManager.GraphicsSettingsChanged += UpdateUI;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnsubscribeEvents() => GraphicsSettingsManager.GraphicsSettingsChanged -= UpdateUI;

        public void UpdateUI() => m_uiUpdates++;
    }

    // Tabs are opened when the window starts and closed by OnBack; a window destroyed without OnBack leaves them open.
    public class Settings : MonoBehaviour
    {
        public static Settings instance { get; private set; }
        public List<ISettingsTab> SettingsTabs = new List<ISettingsTab>();

        private void Awake() => instance = this;
        private void Start() { foreach (ISettingsTab tab in SettingsTabs) tab.Open(); }

        public void OnBack()
        {
            foreach (ISettingsTab tab in SettingsTabs) tab.Close();
            Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { if (instance == this) instance = null; }
    }
}
