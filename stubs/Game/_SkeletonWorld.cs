// Stand-in for the game: declarations only, replaced by the real stand-in files.
using UnityEngine;
public interface Hoverable { }
public interface Interactable { }
public partial class ZNet : MonoBehaviour { }
public partial struct ZDOID { }
public partial class ZNetView : MonoBehaviour { }
public partial class ZNetScene : MonoBehaviour { }
public partial class ZPackage { }
public partial class ObjectDB : MonoBehaviour { }
public partial class ItemDrop : MonoBehaviour { public partial class ItemData { } }
public partial class Inventory { }
public partial class InventoryGrid : MonoBehaviour { }
public partial class InventoryGui : MonoBehaviour { }
public partial class Container : MonoBehaviour { }
public partial class Recipe : ScriptableObject { }
public partial class Piece : MonoBehaviour { public partial class Requirement { } }
public partial class WearNTear : MonoBehaviour { }
public partial class Vagon : MonoBehaviour { }
public partial class Ship : MonoBehaviour { }
public partial class Minimap : MonoBehaviour { public partial class PinData { } }
public partial class Bed : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class ItemStand : MonoBehaviour { }
public partial class Pickable : MonoBehaviour { }
public partial class Trader : MonoBehaviour { }
public partial class StoreGui : MonoBehaviour { }
public partial class WaterVolume : MonoBehaviour { }
public partial struct Vector2i { }
