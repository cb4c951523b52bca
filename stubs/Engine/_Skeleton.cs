// Stand-in for the game engine: declarations only, replaced by the real stand-in files.
namespace UnityEngine
{
    public partial class RectTransform : Transform { }
    public partial class Canvas : Behaviour { }
    public partial class Texture2D : Object { }
    public partial class Sprite : Object { }
    public partial class GUIStyle { }
    public partial class ParticleSystem : Component { }
    public partial class Rigidbody : Component { }
    public partial class Logger { }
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
