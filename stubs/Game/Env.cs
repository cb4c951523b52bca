// Stand-in for the game: the environment manager (known environments, the forced "debug" one,
// wind, time of day). Written from the mod's calls, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public partial class EnvSetup
{
    public string m_name = "";
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_debugEnv = "";            // forces this environment while set
    public long m_dayLengthSec = 1800;
    public Vector3 m_windDir = Vector3.forward;
    public float m_windIntensity = 0.5f;
    bool m_debugWind;
    float m_debugWindAngle, m_debugWindIntensity;

    void Awake() => instance = this;

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    // Share of the current day gone by, from the world clock.
    public float GetDayFraction()
    {
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (instance == null) return false;
        float f = instance.GetDayFraction();
        return f < 0.25f || f > 0.75f;
    }

    // Angle in degrees clockwise from north (+z).
    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind() => m_debugWind = false;

    public Vector3 GetWindDir() => m_debugWind ? Quaternion.Euler(0f, m_debugWindAngle, 0f) * Vector3.forward : m_windDir;
    public float GetWindIntensity() => m_debugWind ? m_debugWindIntensity : m_windIntensity;
}
