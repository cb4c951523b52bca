// Stand-in for the game: one hit (its damage by type, attacker, backstab and stagger factors).
// Written from the mod's calls, not the real thing.
using UnityEngine;

public partial class HitData
{
    public enum DamageType { Damage, Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum HitType { Undefined, Fall }

    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe;
        public float m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalPhysicalDamage() => m_blunt + m_slash + m_pierce;
        public float GetTotalBlockableDamage() =>
            GetTotalPhysicalDamage() + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public float GetTotalDamage() => m_damage + m_chop + m_pickaxe + GetTotalBlockableDamage();

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        // A resistance or weakness scales the damage of its type.
        public void Apply(DamageType type, DamageModifier mod)
        {
            float f = mod switch
            {
                DamageModifier.Immune => 0f,
                DamageModifier.VeryResistant => 0.25f,
                DamageModifier.Resistant => 0.5f,
                DamageModifier.SlightlyResistant => 0.75f,
                DamageModifier.SlightlyWeak => 1.25f,
                DamageModifier.Weak => 1.5f,
                DamageModifier.VeryWeak => 2f,
                _ => 1f,
            };
            switch (type)
            {
                case DamageType.Damage: m_damage *= f; break;
                case DamageType.Blunt: m_blunt *= f; break;
                case DamageType.Slash: m_slash *= f; break;
                case DamageType.Pierce: m_pierce *= f; break;
                case DamageType.Chop: m_chop *= f; break;
                case DamageType.Pickaxe: m_pickaxe *= f; break;
                case DamageType.Fire: m_fire *= f; break;
                case DamageType.Frost: m_frost *= f; break;
                case DamageType.Lightning: m_lightning *= f; break;
                case DamageType.Poison: m_poison *= f; break;
                case DamageType.Spirit: m_spirit *= f; break;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public ZDOID m_attacker = ZDOID.None;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;

    public Character GetAttacker() => Character.Find(m_attacker);
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();
    public void ApplyModifier(float multiplier) => m_damage.Modify(multiplier);

    // Block power takes off the blockable damage; what is left of it gets through, in proportion.
    public void BlockDamage(float blockPower)
    {
        float blockable = GetTotalBlockableDamage();
        if (blockable <= 0f) return;
        float f = Mathf.Max(0f, blockable - blockPower) / blockable;
        float rest = m_damage.m_damage, chop = m_damage.m_chop, pick = m_damage.m_pickaxe;
        m_damage.Modify(f);
        m_damage.m_damage = rest; m_damage.m_chop = chop; m_damage.m_pickaxe = pick;
    }
}
