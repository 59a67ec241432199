// Plain stand-in for the game's own screens and input: chat, the centre banner, translation,
// the inventory, the menu, the map, the camera, the text box, the cursor and the controller.
// What a player would see is raised as events the host prints.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>Each line added to the chat window.</summary>
    public static event Action<string> LineAdded;

    // How long the chat window stays up; read by name by the plugin.
    private float m_hideTimer = 10f;

    public void AddString(string text) => LineAdded?.Invoke(text);

    /// <summary>What the local player typed, said in public chat under their name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(string text)
    {
        string name = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Someone";
        AddString(name + ": " + text);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center }

    public static MessageHud instance;
    /// <summary>Each message put up through ShowMessage.</summary>
    public static event Action<MessageType, string> Shown;

    public TMP_Text m_messageCenterText;

    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center && m_messageCenterText != null) m_messageCenterText.text = Localization.instance.Localize(text);
        Shown?.Invoke(type, text);
    }
}

public static class Hud
{
    public static bool IsUserHidden() => false;
}

/// <summary>Turns "$token" names into words, from the table the game has loaded.</summary>
public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public void AddWord(string token, string word) => _words[token.TrimStart('$')] = word;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        foreach (var pair in _words) text = text.Replace("$" + pair.Key, pair.Value);
        return text;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool _visible;

    public static bool IsVisible() => instance != null && instance._visible;
    public void Show() => _visible = true;
    public void Hide() => _visible = false;

    /// <summary>Tab opens and closes the inventory while the player takes input.</summary>
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab) && (_visible || Player.m_localPlayer != null && Player.m_localPlayer.TakeInput())) _visible = !_visible;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool _visible;

    public static bool IsVisible() => instance != null && instance._visible;

    /// <summary>Escape opens and closes the game's menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true)) _visible = !_visible;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public int m_textureSize = 256;
    public float m_pixelSize = 80f;
    // Which map cells the player has seen; read by name by the plugin.
    private BitArray m_explored;
    private bool _open;

    public static bool IsOpen() => instance != null && instance._open;

    public void Init() => m_explored = new BitArray(m_textureSize * m_textureSize);

    /// <summary>Marks the cells within a radius of a world position as seen.</summary>
    public void Explore(Vector3 pos, float radius)
    {
        float half = m_textureSize / 2f;
        for (int y = 0; y < m_textureSize; y++)
            for (int x = 0; x < m_textureSize; x++)
            {
                float dx = (x + 0.5f - half) * m_pixelSize - pos.x;
                float dz = (y + 0.5f - half) * m_pixelSize - pos.z;
                if (dx * dx + dz * dz <= radius * radius) m_explored[x * m_textureSize + y] = true;
            }
    }

    /// <summary>M opens and closes the map while the player takes input.</summary>
    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.M) && (_open || Player.m_localPlayer != null && Player.m_localPlayer.TakeInput())) _open = !_open;
    }
}

public static class ZInput
{
    /// <summary>How far the wheel turned this frame; the host sets it.</summary>
    public static float MouseScroll;

    public static float GetMouseScrollWheel() => MouseScroll;
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetButtonDown(string name) => false;
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; }

    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    /// <summary>The camera holds the cursor while the player is in the world and no menu is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show(); else ZCursor.Hide();
    }

    /// <summary>The wheel zooms the camera in and out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera()
    {
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 1f, 10f);
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !TextInput.IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool InInventoryEtc() => InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible();
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The game's text box: it asks for a line and hands what was typed to whoever asked.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    private TextReceiver _receiver;

    public string Topic { get; private set; }
    public string Text { get; private set; }

    public static bool IsVisible() => instance != null && instance._receiver != null;

    public void RequestText(TextReceiver receiver, string topic, int charLimit)
    {
        _receiver = receiver;
        Topic = topic;
        Text = receiver.GetText();
        CharLimit = charLimit;
    }

    public int CharLimit { get; private set; }

    /// <summary>The player finished typing.</summary>
    public void Submit(string text)
    {
        var receiver = _receiver;
        _receiver = null;
        if (text.Length > CharLimit) text = text.Substring(0, CharLimit);
        receiver?.SetText(text);
    }
}
