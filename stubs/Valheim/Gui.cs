// Stands in for the game's UI: the inventory's crafting tabs (InventoryGui), button sounds (ButtonSfx), the F2 player
// list (ConnectPanel), the console, menu and text input windows, the HUD and its messages (Hud, MessageHud), hover
// texts and the localization's language.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public Button m_tabCraft, m_tabUpgrade;
    public EffectList m_setActiveGroupEffects = new EffectList();
    public int m_activeGroup;

    private void Awake()
    {
        instance = this;
        if (m_tabCraft) m_tabCraft.onClick.AddListener(OnTabCraftPressed);
        if (m_tabUpgrade) m_tabUpgrade.onClick.AddListener(OnTabUpgradePressed);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabCraftPressed() => SetActiveGroup(0, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTabUpgradePressed() => SetActiveGroup(1, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = index;
        if (playSound) m_setActiveGroupEffects.Create(transform.position, Quaternion.identity, null, 1f, -1, ZDOID.None);
    }
}

// Plays a sound (and a gamepad vibration) object when its button is clicked.
public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab, m_vibrationPrefab;
    private Button m_button;

    private void Start()
    {
        m_button = GetComponent<Button>();
        if (m_button) m_button.onClick.AddListener(OnClick);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnClick() => PlaySfx(m_sfxPrefab, m_vibrationPrefab);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaySfx(GameObject sfxPrefab, GameObject vibrationPrefab)
    {
        if (sfxPrefab) Instantiate(sfxPrefab);
        if (vibrationPrefab) Instantiate(vibrationPrefab);
    }
}

// The F2 player list; m_playerElement is the row template, whose "name" child carries the player's name text.
public class ConnectPanel : MonoBehaviour
{
    public static ConnectPanel instance { get; private set; }
    public GameObject m_playerElement;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { if (m_playerElement) m_playerElement.SetActive(false); }
}

public class Console : MonoBehaviour
{
    private static Console s_instance;
    public bool m_visible;
    private void Awake() => s_instance = this;
    public static bool IsVisible() => s_instance && s_instance.m_visible;
}

public class Menu : MonoBehaviour
{
    private static Menu s_instance;
    public bool m_visible;
    private void Awake() => s_instance = this;
    public static bool IsVisible() => s_instance && s_instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    private static TextInput s_instance;
    public bool m_visible;
    private void Awake() => s_instance = this;
    public static bool IsVisible() => s_instance && s_instance.m_visible;
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public bool m_userHidden;
    private void Awake() => instance = this;
    public static bool IsUserHidden() => instance && instance.m_userHidden;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance { get; private set; }
    public TMP_Text m_messageCenterText;
    public string m_lastMessage;
    public int m_unlockMsgCount;
    public float m_unlockMsgTimer;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() => UpdateUnlockMsg(Time.deltaTime);

    public void ShowMessage(MessageType type, string text)
    {
        m_lastMessage = text;
        // Only the last text is kept and only center messages are shown, whereas the game's
        // MessageHud queues top-left messages and shows them in turn.
        if (type == MessageType.Center && m_messageCenterText) m_messageCenterText.text = text;
    }

    public void QueueUnlockMsg() { m_unlockMsgCount++; m_unlockMsgTimer = 0f; }

    // One summary a second after the last unlock.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUnlockMsg(float dt)
    {
        m_unlockMsgTimer += dt;
        if (m_unlockMsgCount > 0 && m_unlockMsgTimer >= 1f)
        {
            Player.m_localPlayer.Message(MessageType.TopLeft, "$inventory_logs_new", m_unlockMsgCount, null, false);
            m_unlockMsgCount = 0;
        }
    }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";
    public string GetHoverText() => m_text;
    public string GetHoverName() => m_text;
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    public string m_language = "English";
    public string GetSelectedLanguage() => m_language;
}
