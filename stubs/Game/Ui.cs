// Stand-in for the game: input buttons, localisation, the message display, chat, map pins and the UI's open/closed state.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>Named buttons bound to keys; plug-ins add or rebind buttons at run time. No joystick: its buttons read false, its axes 0.</summary>
public static class ZInput
{
    static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>();

    static ZInput()
    {
        AddButton("Forward", KeyCode.W);
        AddButton("Backward", KeyCode.S);
        AddButton("Left", KeyCode.A);
        AddButton("Right", KeyCode.D);
        AddButton("Jump", KeyCode.Space);
        AddButton("Use", KeyCode.E);
        AddButton("Block", KeyCode.Mouse1);
        AddButton("Run", KeyCode.LeftShift);
        AddButton("Crouch", KeyCode.LeftControl);
    }

    public static void AddButton(string name, KeyCode key)
    {
        if (!string.IsNullOrEmpty(name)) s_buttons[name] = key;
    }

    public static bool IsButton(string name) => name != null && s_buttons.ContainsKey(name);

    public static KeyCode GetButtonKey(string name) => name != null && s_buttons.TryGetValue(name, out KeyCode k) ? k : KeyCode.None;

    public static bool GetButton(string name)
    {
        KeyCode k = GetButtonKey(name);
        return k != KeyCode.None && Input.GetKey(k);
    }

    public static bool GetButtonDown(string name)
    {
        KeyCode k = GetButtonKey(name);
        return k != KeyCode.None && Input.GetKeyDown(k);
    }


    public static float GetJoyLeftStickX() => 0f;
    public static float GetJoyLeftStickY() => 0f;
}

/// <summary>Replaces "$KEY_Button" with the key bound to the button; other text is kept.</summary>
public class Localization
{
    static Localization s_instance;
    static readonly Regex s_key = new Regex(@"\$KEY_(\w+)");

    public static Localization instance => s_instance ??= new Localization();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_key.Replace(text, m => ZInput.IsButton(m.Groups[1].Value) ? ZInput.GetButtonKey(m.Groups[1].Value).ToString() : m.Value);
    }
}

/// <summary>The message display: prints each message to Console.Out as "[Center] text" or "[TopLeft] text".</summary>
public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType { TopLeft = 1, Center = 2 }

    private void Awake() => instance = this;


    internal static void Show(MessageType type, string text) => Console.Out.WriteLine("[" + type + "] " + text);
}

public class Talker
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

[Serializable]
public class UserInfo
{
    public string Name = "";

    public static UserInfo GetLocalUser() => new UserInfo
    {
        Name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : GameBoot.PlayerName,
    };
}

/// <summary>Chat: in-world texts are printed to Console.Out as "[Shout] name: text".</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;

    private void Awake() => instance = this;

    public void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text) =>
        Console.Out.WriteLine("[" + type + "] " + (user != null ? user.Name : "") + ": " + text);
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    /// <summary>Host: whether the large map is open (false unless set).</summary>
    public static bool m_isOpen;

    public List<PinData> m_pins = new List<PinData>();

    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, None }

    [Serializable]
    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    private void Awake() => instance = this;

    public static bool IsOpen() => m_isOpen;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_name = name ?? "", m_type = type, m_pos = pos, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() => instance = this;
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>Host: whether the inventory is open (false unless set).</summary>
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Menu : MonoBehaviour
{
    /// <summary>Host: whether the menu is open (false unless set).</summary>
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}
