// Stand-in for the game: the HUD, message kinds and the text-entry and menu screens whose state the
// mod reads. Written from the mod's calls, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public RectTransform m_foodBarRoot;

    // Builds its root and the food bar under it when the host did not give them.
    void Awake()
    {
        instance = this;
        if (m_rootObject == null)
        {
            m_rootObject = new GameObject("hudroot", typeof(RectTransform));
            m_rootObject.transform.SetParent(transform, false);
        }
        if (m_foodBarRoot == null)
        {
            var bar = new GameObject("FoodBar", typeof(RectTransform));
            bar.transform.SetParent(m_rootObject.transform, false);
            m_foodBarRoot = bar.GetComponent<RectTransform>();
            m_foodBarRoot.anchoredPosition = new Vector2(60f, 200f);
            m_foodBarRoot.sizeDelta = new Vector2(40f, 120f);
        }
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;                    // the input line is taking keys
    void Awake() => instance = this;
    public bool HasFocus() => m_focused;
}

public partial class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    public readonly List<string> m_lines = new List<string>();
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void AddString(string text) => m_lines.Add(text);
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}
