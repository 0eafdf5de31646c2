namespace ZallaRex
{
    /// <summary>What an ability pays to cast.</summary>
    public enum CostType { None, Eitr, Stamina, Health }

    /// <summary>How a cast ended.</summary>
    public enum CastResult { Done, Failed, ToggledOff }

    /// <summary>How a talent node is drawn; Auto picks from the node itself.</summary>
    public enum NodeShape { Auto, Passive, Ability, Choice }

    /// <summary>Elite affixes. Stored by name on the monster, so the names must stay.</summary>
    public enum AffixId
    {
        Quick, Regenerating, Splitting, Armored, SplitFocus, Shielded, Berserking, Vampiric, EitrIgnition, Cursed, Fortified,
        LeechingAura, Resilient, Thorned, Summoner, Commander, Crippling, Sundering, Spellbreaker, SecondWind, MageHunter, Healer, Rejuvenator
    }

    /// <summary>Damage types: the game's own and the mod's. Parsed by name.</summary>
    public enum DmgType
    {
        Slash, Pierce, Blunt, Fire, Frost, Lightning, Poison, Spirit, Holy, Shadow, Arcane, Nature, Chaos, Blood, Necrotic,
        Water, Wind, Earth, Sonic, Psychic, True
    }
}

namespace ZallaRex.Warrior
{
    /// <summary>What a Warrior passive raises.</summary>
    public enum PassiveKind { MaxHealth, MaxStamina, HealthPerSecond, StaminaRegen, LowHealthDamage, SkillBonus }
}
