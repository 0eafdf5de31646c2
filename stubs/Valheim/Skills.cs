// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108, Ride = 110 }

    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level, m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor * Game.m_skillGainRate;
            float need = GetNextLevelRequirement();
            if (m_accumulator < need) return false;
            m_level = System.Math.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() { return (float)System.Math.Pow(m_level + 1f, 1.5) * 0.5f + 0.5f; }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public void Awake()
    {
        m_player = GetComponent<Player>();
        foreach (SkillType type in System.Enum.GetValues(typeof(SkillType)))
            if (type != SkillType.None && GetSkillDef(type) == null) m_skills.Add(new SkillDef { m_skill = type });
    }

    public bool IsSkillValid(SkillType type) { return System.Enum.IsDefined(typeof(SkillType), type); }
    public SkillDef GetSkillDef(SkillType type) { return m_skills.Find(d => d.m_skill == type); }

    public Skill GetSkill(SkillType skillType)
    {
        Skill skill;
        if (m_skillData.TryGetValue(skillType, out skill)) return skill;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData.Add(skillType, skill);
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        Skill skill = GetSkill(skillType);
        float level = skill != null ? skill.m_level : 0f;
        m_player?.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType) { return System.Math.Clamp(GetSkillLevel(skillType) / 100f, 0f, 1f); }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill == null) return;
        float before = skill.m_level;
        if (!skill.Raise(factor) || m_player == null) return;
        m_player.OnSkillLevelup(skillType, skill.m_level);
        m_player.Message(before <= 0f ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }

    public List<Skill> GetSkillList() { return new List<Skill>(m_skillData.Values); }

    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (KeyValuePair<SkillType, Skill> pair in m_skillData)
        {
            pkg.Write((int)pair.Key);
            pkg.Write(pair.Value.m_level);
            pkg.Write(pair.Value.m_accumulator);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The stored version number is read and dropped, so every entry is read as a level plus an
        // accumulator. The game reads the accumulator only from its newer save versions, so older
        // skill data would fall out of step here.
        pkg.ReadInt();
        m_skillData.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle(), accumulator = pkg.ReadSingle();
            Skill skill = IsSkillValid(type) ? GetSkill(type) : null;
            if (skill == null) continue;
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}
