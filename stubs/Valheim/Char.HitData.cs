// Stand-in for Valheim's HitData (damage carried by one hit): plain working behaviour written from the mod's callers.
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Impact, Tree, Structural, Boat, Smoke }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public float GetTotalStaggerDamage() { return m_blunt + m_slash + m_pierce + m_lightning; }
        public float GetTotalBlockableDamage() { return m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit; }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier; m_pickaxe *= multiplier;
            m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier; m_nonPlayer *= multiplier;
        }

        public DamageTypes Clone() { return this; }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public DamageType GetMajorityDamageType()
        {
            DamageType type = DamageType.Blunt;
            float best = m_blunt;
            void Take(float v, DamageType t) { if (v > best) { best = v; type = t; } }
            Take(m_slash, DamageType.Slash); Take(m_pierce, DamageType.Pierce); Take(m_fire, DamageType.Fire); Take(m_frost, DamageType.Frost);
            Take(m_lightning, DamageType.Lightning); Take(m_poison, DamageType.Poison); Take(m_spirit, DamageType.Spirit);
            return type;
        }
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageModifiers Clone() { return this; }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                default: return m_spirit;
            }
        }

        internal static float Multiplier(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public bool m_dodgeable, m_blockable, m_ranged, m_ignorePVP;
    public short m_toolTier, m_itemLevel;
    public float m_pushForce, m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_skillRaiseAmount = 1f, m_skillLevel, m_healthReturn, m_radius;
    public Vector3 m_point, m_dir;
    public int m_statusEffectHash;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public HitType m_hitType;
    public Collider m_hitCollider;

    public HitData Clone() { return (HitData)MemberwiseClone(); }

    public void SetAttacker(Character attacker) { m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None; }

    public Character GetAttacker()
    {
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() { return m_damage.GetTotalDamage(); }
    public float GetTotalBlockableDamage() { return m_damage.GetTotalBlockableDamage(); }

    public bool CheckToolTier(int minToolTier) { return m_toolTier >= minToolTier; }

    public void ApplyModifier(float multiplier) { m_damage.Modify(multiplier); }

    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total > 0f) m_damage.Modify(System.Math.Max(0f, total - damage) / total);
    }

    public void ApplyArmor(float ac)
    {
        if (ac <= 0f) return;
        float total = m_damage.m_blunt + m_damage.m_slash + m_damage.m_pierce + m_damage.m_fire + m_damage.m_frost + m_damage.m_lightning + m_damage.m_spirit;
        if (total <= 0f) return;
        float left = ac < total / 2f ? total - ac : total * total / (ac * 4f);
        float f = left / total;
        m_damage.m_blunt *= f; m_damage.m_slash *= f; m_damage.m_pierce *= f; m_damage.m_fire *= f;
        m_damage.m_frost *= f; m_damage.m_lightning *= f; m_damage.m_spirit *= f;
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = modifiers.GetModifier(m_damage.GetMajorityDamageType());
        m_damage.m_blunt *= DamageModifiers.Multiplier(modifiers.m_blunt);
        m_damage.m_slash *= DamageModifiers.Multiplier(modifiers.m_slash);
        m_damage.m_pierce *= DamageModifiers.Multiplier(modifiers.m_pierce);
        m_damage.m_chop *= DamageModifiers.Multiplier(modifiers.m_chop);
        m_damage.m_pickaxe *= DamageModifiers.Multiplier(modifiers.m_pickaxe);
        m_damage.m_fire *= DamageModifiers.Multiplier(modifiers.m_fire);
        m_damage.m_frost *= DamageModifiers.Multiplier(modifiers.m_frost);
        m_damage.m_lightning *= DamageModifiers.Multiplier(modifiers.m_lightning);
        m_damage.m_poison *= DamageModifiers.Multiplier(modifiers.m_poison);
        m_damage.m_spirit *= DamageModifiers.Multiplier(modifiers.m_spirit);
    }
}
