// Stand-in for the game: the cart (attach and detach, its container) and ships (who is aboard).
// Written from the mod's calls, not the real thing: no physics; an attached cart trails its puller.
using System.Collections.Generic;
using UnityEngine;

public partial class Vagon : MonoBehaviour
{
    public string m_name = "Cart";
    /// <summary>How far behind its puller an attached cart rolls.</summary>
    public float m_attachOffset = 2.5f;
    Container m_container;
    Character m_attachedTo;

    void Awake()
    {
        if (m_container == null) m_container = GetComponentInChildren<Container>();
    }

    public bool IsAttached() => m_attachedTo != null;
    public bool IsAttached(Character character) => character != null && m_attachedTo == character;

    public string GetHoverText() =>
        m_name + (IsAttached() ? "\n[<color=yellow><b>E</b></color>] Detach" : "\n[<color=yellow><b>E</b></color>] Attach");

    /// <summary>Attaches the cart to the user, or lets go when the user is the one pulling it.</summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        if (IsAttached(character)) m_attachedTo = null;
        else if (!IsAttached()) m_attachedTo = character;
        else return false;
        return true;
    }

    void Update()
    {
        if (m_attachedTo == null) return;
        if (m_attachedTo.IsDead()) { m_attachedTo = null; return; }
        Transform puller = m_attachedTo.transform;
        transform.position = puller.position - puller.forward * m_attachOffset;
        transform.rotation = puller.rotation;
    }

    void OnDestroy() => m_attachedTo = null;
}

public partial class Ship : MonoBehaviour
{
    /// <summary>The deck, in the ship's own axes, centred on it: a player inside it is aboard.</summary>
    public Vector3 m_deckSize = new Vector3(4f, 4f, 12f);
    readonly List<Player> m_players = new List<Player>();

    void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    // Who is aboard, updated each physics step.
    void CustomFixedUpdate(float fixedDeltaTime)
    {
        m_players.Clear();
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null) continue;
            Vector3 p = transform.InverseTransformPoint(player.transform.position);
            if (Mathf.Abs(p.x) <= m_deckSize.x / 2f && Mathf.Abs(p.z) <= m_deckSize.z / 2f && p.y >= -0.5f && p.y <= m_deckSize.y)
                m_players.Add(player);
        }
    }

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);
}
