/*
 * Folds gear and talent values into the game's own calculations through Harmony patches: stamina
 * costs, heat resistance, item weight and durability, map reveal radius, an air jump, stagger
 * immunity, slow fall, returning arrows, arrow hits and kill drops. Most patches act only for the
 * local player. The values come from Talents.Stat, GearStats and ZallarexLoot.SecondaryValue. Two
 * patches share static state that depends on call order. GearStats.Landing is set before
 * Projectile.SpawnOnHit, read by ItemDrop.DropItem during that call, and cleared afterwards. The
 * air jump's _used flag is set in the air and cleared on ground contact.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZallaRex;

// Gear that adjusts how the player plays: cooler, cheaper to sprint/jump/dodge,
// cheaper to draw.
[HarmonyPatch]
internal static class GearModifierPatches
{
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentHeatResistanceModifier)), HarmonyPostfix]
    private static void Heat(Player __instance, ref float __result)
    {
        if (__instance != Player.m_localPlayer || Progress.Current == null)
        {
            return;
        }
        // The talent value is a percentage added straight onto the modifier, and negative values
        // count as zero. For example, a heatres of 25 adds 0.25.
        __result += Mathf.Max(0f, Talents.Stat("heatres")) / 100f;
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentRunStaminaModifier)), HarmonyPostfix]
    private static void Sprint(Player __instance, ref float __result)
    {
        if (__instance == Player.m_localPlayer)
        {
            // GearStats.Cut is subtracted from the modifier sum, so larger cuts lower the stamina
            // multiplier. The jump and dodge patches below follow the same pattern.
            __result -= GearStats.Cut("sprintcost");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentJumpStaminaModifier)), HarmonyPostfix]
    private static void Jump(Player __instance, ref float __result)
    {
        if (__instance == Player.m_localPlayer)
        {
            __result -= GearStats.Cut("jumpcost");
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentDodgeStaminaModifier)), HarmonyPostfix]
    private static void Dodge(Player __instance, ref float __result)
    {
        if (__instance == Player.m_localPlayer)
        {
            __result -= GearStats.Cut("dodgecost");
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain)), HarmonyPostfix]
    private static void Draw(ItemDrop.ItemData __instance, ref float __result)
    {
        // Only the weapon the local player is holding gets the cheaper draw. Other items, and
        // other players' weapons, keep their normal drain.
        Player player = Player.m_localPlayer;
        if (player != null && player.GetCurrentWeapon() == __instance)
        {
            // Here the cut works as a multiplier. A Cut of 0.25 leaves 75% of the drain.
            __result *= 1f - GearStats.Cut("drawcost");
        }
    }
}

// Gear stats that ride on a live item: Pack Mule (weightless) and Fortified (more durability).
[HarmonyPatch]
internal static class GearItemPatches
{
    /// <summary>
    /// Priority.Last makes this postfix run after other postfixes on GetWeight, so its zero is the
    /// final value. Items that already weigh nothing are left alone.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight), typeof(int)), HarmonyPostfix,
     HarmonyPriority(Priority.Last)]
    private static void Weight(ItemDrop.ItemData __instance, ref float __result)
    {
        if (__result > 0f && ZallarexLoot.SecondaryValue(__instance, "weightless") > 0f)
        {
            __result = 0f;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetMaxDurability), typeof(int)), HarmonyPostfix]
    private static void MaxDurability(ItemDrop.ItemData __instance, ref float __result)
    {
        // The secondary value is a percentage. A value of 50 turns a maximum durability of 200
        // into 300.
        float pct = ZallarexLoot.SecondaryValue(__instance, "maxdurability");
        if (pct > 0f)
        {
            __result *= 1f + pct / 100f;
        }
    }
}

// Discovery: a wider radius is revealed on the map while exploring.
[HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(Vector3), typeof(float))]
internal static class GearExplorePatch
{
    /// <summary>
    /// __1 is Explore's second argument, the float radius. Scaling it before the original runs
    /// widens the revealed area. A discovery value of 20 turns radius 100 into 120.
    /// </summary>
    private static void Prefix(ref float __1)
    {
        if (Player.m_localPlayer == null || Progress.Current == null)
        {
            return;
        }
        float pct = Talents.Stat("discovery");
        if (pct > 0f)
        {
            __1 *= 1f + pct / 100f;
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Jump), typeof(bool))]
internal static class GearDoubleJumpPatch
{
    /// <summary>
    /// Gives direct access to the private m_body rigidbody, which the air jump needs in order to
    /// read the current velocity.
    /// </summary>
    private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
        AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");

    /// <summary>
    /// A single static flag is enough because only the local player is ever handled. It allows one
    /// air jump per time off the ground.
    /// </summary>
    private static bool _used;

    [HarmonyPriority(Priority.Low)]
    private static bool Prefix(Character __instance)
    {
        if (__instance == null || __instance != Player.m_localPlayer)
        {
            return true;
        }
        // On the ground the flag is cleared and the normal jump runs unchanged.
        if (__instance.IsOnGround())
        {
            _used = false;
            return true;
        }
        if (_used || __instance.IsSwimming() || __instance.IsDead() || Progress.Current == null ||
            Talents.Stat("doublejump") <= 0f)
        {
            // Returning true hands the call back to the original Jump.
            return true;
        }
        try
        {
            if (AirJump(__instance))
            {
                _used = true;
                // Returning false skips the original Jump, so the air jump is the only one
                // applied.
                return false;
            }
        }
        catch (System.Exception ex)
        {
            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogWarning("Double Jump: " + ex.Message);
            }
        }
        // An exception is logged only when debug logging is on, and the original Jump still runs.
        return true;
    }

    private static bool AirJump(Character c)
    {
        // Each refusal returns false, so the prefix lets the original method handle the call.
        if (c.IsEncumbered() || c.InDodge() || c.IsKnockedBack() || c.IsStaggering())
        {
            return false;
        }
        if (!c.HaveStamina(c.m_jumpStaminaUsage))
        {
            // When stamina is short, the stamina bar flashes and no jump is made.
            Hud.instance?.StaminaBarEmptyFlash();
            return false;
        }
        Rigidbody body = Body(c);
        if (body == null)
        {
            return false;
        }
        float factor = c.GetSkillFactor(Skills.SkillType.Jump);
        c.RaiseSkill(Skills.SkillType.Jump, 1f);
        // Horizontal speed is kept and vertical speed is dropped, so a falling player still gets
        // the full upward push. A jump skill factor of 0.5 scales the jump force by 1 + 0.5 × 0.4
        // = 1.2.
        Vector3 impulse = body.linearVelocity;
        impulse.y = 0f;
        impulse += Vector3.up * (c.m_jumpForce * (1f + factor * 0.4f));
        c.GetSEMan().ApplyStatusEffectJumpMods(ref impulse);
        // The jump goes ahead only if status effect modifiers leave at least one component of the
        // impulse positive.
        if (impulse.x <= 0f && impulse.y <= 0f && impulse.z <= 0f)
        {
            return false;
        }
        c.ForceJump(impulse, true);
        return true;
    }

    /// <summary>
    /// Called on every ground-contact update, so the flag is cleared as soon as the player lands,
    /// even if they never press jump on the ground.
    /// </summary>
    internal static void Landed(Character c)
    {
        if (_used && c == Player.m_localPlayer && c.IsOnGround())
        {
            _used = false;
        }
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundContact), typeof(float))]
internal static class GearLandPatch
{
    private static void Postfix(Character __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            GearDoubleJumpPatch.Landed(__instance);
        }
    }
}

// Feather Fall rides the "slow fall" status effect: held by the trinket for as long as it's
// worn, and removed the moment it's taken off.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
internal static class GearFeatherFallPatch
{
    private static readonly AccessTools.FieldRef<Humanoid, System.Collections.Generic.HashSet<StatusEffect>> Effects =
        AccessTools.FieldRefAccess<Humanoid, System.Collections.Generic.HashSet<StatusEffect>>("m_equipmentStatusEffects");

    private static void Postfix(Humanoid __instance)
    {
        try
        {
            // Nothing is done for other humanoids, or when the local player is not wearing a
            // featherfall item.
            if (!(__instance is Player player) || player != Player.m_localPlayer || ObjectDB.instance == null ||
                !GearStats.Worn(player, "featherfall"))
            {
                return;
            }
            // The effect is looked up by the stable hash of its name.
            StatusEffect slow = ObjectDB.instance.GetStatusEffect("SlowFall".GetStableHashCode());
            System.Collections.Generic.HashSet<StatusEffect> held = Effects(player);
            // The Contains check makes repeated equipment updates a no-op once the effect is held,
            // so it is never added twice.
            if (slow == null || held == null || held.Contains(slow))
            {
                return;
            }
            // The effect goes into both the humanoid's equipment effect set and its status effect
            // manager.
            held.Add(slow);
            player.GetSEMan().AddStatusEffect(slow, true, 0, 0f, -1);
        }
        catch (System.Exception ex)
        {
            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogWarning("Feather Fall: " + ex.Message);
            }
        }
    }
}

// Indomitable: the wearer can't be knocked about at all.
[HarmonyPatch]
internal static class GearIndomitablePatches
{
    [HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage),
        typeof(float), typeof(Vector3), typeof(HitData)), HarmonyPrefix]
    private static bool StaggerDamage(Character __instance, ref bool __result)
    {
        // Indomitable wearers make AddStaggerDamage report false and skip it entirely. The two
        // prefixes below skip Stagger and ApplyPushback in the same way.
        if (!GearStats.Indomitable(__instance))
        {
            return true;
        }
        __result = false;
        return false;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Stagger), typeof(Vector3)), HarmonyPrefix]
    private static bool Stagger(Character __instance) => !GearStats.Indomitable(__instance);

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), typeof(Vector3), typeof(float)), HarmonyPrefix]
    private static bool Pushback(Character __instance) => !GearStats.Indomitable(__instance);
}

// Returning arrows: the projectile is remembered while it lands, so the item it drops
// can be recalled.
[HarmonyPatch]
internal static class GearRecallPatches
{
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit)), HarmonyPrefix]
    private static void Landing(Projectile __instance)
    {
        // Only projectiles that GearStats says recall are remembered; all others clear the slot.
        GearStats.Landing = GearStats.Recalls(__instance) ? __instance : null;
    }

    /// <summary>
    /// A finalizer runs even when SpawnOnHit throws, so Landing never outlives the call.
    /// </summary>
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit)), HarmonyFinalizer]
    private static void Landed()
    {
        GearStats.Landing = null;
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem)), HarmonyPostfix]
    private static void Dropped(ItemDrop __result)
    {
        // A drop made during SpawnOnHit is linked to the remembered projectile. The slot is
        // cleared first, so only the first dropped item is linked.
        Projectile landed = GearStats.Landing;
        if (landed == null || __result == null)
        {
            return;
        }
        GearStats.Landing = null;
        try
        {
            GearStats.IssueRecall(__result, landed);
        }
        catch
        {
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.LateUpdate)), HarmonyPostfix]
    private static void Far(Projectile __instance)
    {
        // Only projectiles that spawn an item on landing are checked for distance.
        if (__instance == null || __instance.m_spawnItem == null)
        {
            return;
        }
        try
        {
            GearStats.RecallFar(__instance);
        }
        catch
        {
            // A check that misfires mustn't be able to knock over an attack.
        }
    }
}

[HarmonyPatch]
internal static class GearExplosivePatches
{
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup)), HarmonyPostfix]
    private static void Fired(Projectile __instance, Character __0, ItemDrop.ItemData __4)
    {
        try
        {
            GearStats.MarkArrow(__instance, __0, __4);
        }
        catch
        {
            // A check that misfires mustn't be able to knock over an attack.
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit)), HarmonyPostfix]
    private static void Landed(Projectile __instance, Vector3 __1)
    {
        try
        {
            GearStats.ArrowLanded(__instance, __1);
        }
        catch
        {
            // A check that misfires mustn't be able to knock over an attack.
        }
    }
}

// Trophy Taker and Plunder pay off at kill time
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class GearKillDropsPatch
{
    /// <summary>
    /// The list is passed by reference so KillDrops can change the drops or replace the list
    /// outright.
    /// </summary>
    private static void Postfix(CharacterDrop __instance, ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
    {
        try
        {
            GearStats.KillDrops(__instance, ref __result);
        }
        catch (System.Exception ex)
        {
            if (Plugin.DebugLog.Value)
            {
                Plugin.Log.LogWarning("Trophy Taker / Plunder: " + ex.Message);
            }
        }
    }
}
