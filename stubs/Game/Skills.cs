// Stand-in for the game: a player's skills (levels raised by use, read with status effect bonuses).
// Written from the mod's calls, not the real thing.
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    /// <summary>
    /// Only a few of the game's skill types are listed here; the game also has others, such as
    /// Spears, Polearms, Run, Swim and Jump, so these numbers need not match the game's.
    /// </summary>
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Blocking, Axes, Bows, Pickaxes, WoodCutting, Sneak, All = 999,
    }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    Player m_player;
    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    void Awake() => m_player = GetComponent<Player>();

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill s)) m_skillData[skillType] = s = new Skill();
        return s;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        float level = m_skillData.TryGetValue(skillType, out Skill s) ? s.m_level : 0f;
        m_player?.GetSEMan()?.ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    // Each use adds to the skill; a level takes one more use than the one before.
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || skillType == SkillType.All) return;
        m_player?.GetSEMan()?.ModifyRaiseSkill(skillType, ref factor);
        Skill s = GetSkill(skillType);
        s.m_accumulator += factor;
        while (s.m_level < 100f && s.m_accumulator >= s.m_level + 1f)
        {
            s.m_accumulator -= s.m_level + 1f;
            s.m_level++;
            m_player?.Message(MessageHud.MessageType.TopLeft, $"Skill improved {skillType}: {s.m_level}");
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (var kv in m_skillData) { pkg.Write((int)kv.Key); pkg.Write(kv.Value.m_level); pkg.Write(kv.Value.m_accumulator); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
            m_skillData[(SkillType)pkg.ReadInt()] = new Skill { m_level = pkg.ReadSingle(), m_accumulator = pkg.ReadSingle() };
    }
}
