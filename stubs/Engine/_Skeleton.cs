// Stand-in for the game engine: declarations only, replaced by the real stand-in files.
namespace UnityEngine
{
    public partial class Object { }
    public partial class Component : Object { }
    public partial class Behaviour : Component { }
    public partial class MonoBehaviour : Behaviour { }
    public partial class GameObject : Object { }
    public partial class Transform : Component { }
    public partial class RectTransform : Transform { }
    public partial class Canvas : Behaviour { }
    public partial class Texture2D : Object { }
    public partial class Sprite : Object { }
    public partial class GUIStyle { }
    public partial class ParticleSystem : Component { }
    public partial class Rigidbody : Component { }
    public partial class Logger { }
    public partial class ScriptableObject : Object { }
    public partial struct Vector2 { }
    public partial struct Vector3 { }
    public partial struct Color { }
    public partial struct Rect { }
    public enum KeyCode { None, Y, B, Escape }
}
namespace UnityEngine.UI
{
    public partial class Graphic : UnityEngine.MonoBehaviour { }
    public partial class Image : Graphic { }
    public partial class Button : UnityEngine.MonoBehaviour { }
}
namespace UnityEngine.EventSystems
{
    public partial class EventTrigger : UnityEngine.MonoBehaviour { }
    public enum EventTriggerType { PointerEnter }
}
namespace TMPro
{
    public partial class TextMeshProUGUI : UnityEngine.UI.Graphic { }
    public partial class TMP_FontAsset : UnityEngine.Object { }
}
namespace BepInEx { public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { } }
namespace BepInEx.Configuration { public partial class ConfigFile { } }
namespace BepInEx.Bootstrap { public static partial class Chainloader { } }
namespace BepInEx.Logging { public partial class ManualLogSource { } }
