/*
 * Holds one character's boon progress: level, XP, unspent level-ups in Pending, and owned boons.
 * Save writes it as one '|'-joined string in the player's custom data, and Load reads that back:
 * three integers first, then one serialized boon per field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EnvReporter;

internal sealed class BoonState
{
    private const string Key = "pilgrim.boons.v1";

    public int Level = 1;
    public int Xp;
    public int Pending;
    public readonly List<Boon> Boons = new List<Boon>();

    public static BoonState Load(Player p)
    {
        var s = new BoonState();

        if (p == null || p.m_customData == null ||
            !p.m_customData.TryGetValue(Key, out string blob) || string.IsNullOrEmpty(blob))
            return s;

        // If parsing fails partway, fields read before the failure keep their values and the rest
        // stay at their defaults; the error is only logged.
        try
        {
            string[] parts = blob.Split('|');
            s.Level = int.Parse(parts[0]);
            s.Xp = int.Parse(parts[1]);
            s.Pending = int.Parse(parts[2]);

            // Empty segments are skipped, so a trailing '|' adds no boon.
            for (int i = 3; i < parts.Length; i++)
                if (parts[i].Length > 0)
                    s.Boons.Add(Boon.Deserialize(parts[i]));
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("[Pilgrim] boon load failed: " + e.Message);
        }

        return s;
    }

    public void Save(Player p)
    {
        if (p == null || p.m_customData == null)
            return;

        var parts = new List<string> { Level.ToString(), Xp.ToString(), Pending.ToString() };
        parts.AddRange(Boons.Select(b => b.Serialize()));

        p.m_customData[Key] = string.Join("|", parts);
    }

    public void AddXp(int amount)
    {
        Xp += amount;

        // One call can grant several levels. With NeedForNext(1)=100 and NeedForNext(2)=150,
        // gaining 300 XP from zero ends at level 3 with 50 XP and 2 pending. NeedForNext must stay
        // positive for the loop to end.
        while (Xp >= BoonCfg.NeedForNext(Level))
        {
            Xp -= BoonCfg.NeedForNext(Level);
            Level++;
            Pending++;
        }
    }

    public void Respec()
    {
        Boons.Clear();
        Pending = 0;
        Level = 1;
        Xp = 0;
    }

    // Keystones carry no axis rolls, so HasKeystone is the ONLY source of truth for a keystone's rule.
    public bool HasKeystone(KeystoneId id) => Boons.Any(b => b.Keystone == id);

    public Dictionary<BoonAxis, int> Totals()
    {
        // Every axis starts at zero, so callers can index any axis in Axes.All; keystones add
        // nothing here.
        var t = Axes.All.ToDictionary(a => a, _ => 0);

        foreach (Boon b in Boons)
            if (!b.IsKeystone)
                foreach (AxisRoll r in b.Rolls)
                    t[r.Axis] += r.Net;

        return t;
    }
}
