/*
 * Keeps its GameObject on the local player's position every frame, and stays put without one.
 */
using UnityEngine;

namespace EnvReporter
{
    internal class PilgrimCrateMarker : MonoBehaviour
    {
        private void Update()
        {
            Player local = Player.m_localPlayer;
            if (local != null)
                transform.position = local.transform.position;
        }
    }
}
