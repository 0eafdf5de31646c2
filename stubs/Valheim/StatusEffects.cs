// Stand-in for Valheim's game types (host not available here): plain working behaviour written from the mod's callers.

public class SEMan { public void ModifyStaminaRegen(ref float staminaMultiplier) {} public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) {} public void ModifySkillLevel(Skills.SkillType skill, ref float level) {}}
public class StatusEffect : UnityEngine.ScriptableObject
{
    public virtual void Setup(Character character) {}
    public virtual void SetLevel(int itemLevel, float skillLevel) {}
    public virtual string GetTooltipString() { return ""; }
    public virtual string GetIconText() { return ""; }
    public virtual void UpdateStatusEffect(float dt) {}
    public virtual void ResetTime() {}
    public virtual void Stop() {}
    public virtual void OnDamaged(HitData hit, Character attacker) {}
    public virtual void ModifyStagger(float baseValue, ref float use) {}
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) {}
    public virtual bool IsDone() { return false; }
    public virtual void SetAttacker(Character attacker) {}
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, UnityEngine.Vector3 dir) {}
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) {}
    public virtual void ModifyHealthRegen(ref float regenMultiplier) {}
}
public class SE_Stats : StatusEffect {}
public class SE_Burning : StatusEffect {}
public class SE_Poison : StatusEffect {}
public class SE_Shield : StatusEffect {}
