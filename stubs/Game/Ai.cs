// Stand-in for the game: creature awareness and taming. Written from the mod's calls, not the real thing.
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    bool m_alerted;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alert) => m_alerted = alert;
}

// Marks a creature that can be tamed; its taming time lives in its ZDO.
public partial class Tameable : MonoBehaviour { }
