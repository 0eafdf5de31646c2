// Stand-in for Valheim's item data (ItemDrop.ItemData, SharedData): plain working behaviour written from the mod's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public partial class ItemDrop
{
    public class ItemData
    {
        /// <summary>
        /// These values run without gaps and leave out types the game has, such as Ammo and Tool,
        /// so from Legs on a cast number gives a different type here than in the game's enum.
        /// </summary>
        public enum ItemType { None = 0, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Fish, TwoHandedWeaponLeft, Trinket }
        public enum AiTarget { Enemy, FriendHurt, Friends }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public string m_dlc = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public HitData.DamageTypes m_damages = new HitData.DamageTypes();
            public HitData.DamageTypes m_damagesPerLevel = new HitData.DamageTypes();
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public int m_toolTier;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public PieceTable m_buildPieces;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public bool m_aiPrioritized;
            public AiTarget m_aiTargetType;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        /// <summary>
        /// This stub always returns the first icon, or null when there is none; the game picks the
        /// icon by the item's variant.
        /// </summary>
        public Sprite GetIcon()
        {
            return m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[0];
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft: case ItemType.Bow:
                case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs: case ItemType.Shoulder:
                case ItemType.Torch: case ItemType.Utility: case ItemType.Trinket:
                    return true;
            }
            return false;
        }

        public HitData.DamageTypes GetDamage()
        {
            return GetDamage(m_quality, 0f);
        }

        /// <summary>
        /// This stub ignores worldLevel; in the game, a world level above zero raises the equipment
        /// damage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var damages = m_shared.m_damages.Clone();
            damages.Add(m_shared.m_damagesPerLevel, System.Math.Max(0, quality - 1));
            return damages;
        }

        public float GetArmor()
        {
            return GetArmor(m_quality, 0f);
        }

        /// <summary>
        /// This stub ignores worldLevel; in the game, a world level above zero adds to the armor.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetArmor(int quality, float worldLevel)
        {
            return m_shared.m_armor + System.Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBaseBlockPower()
        {
            return m_shared.m_blockPower + System.Math.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        public float GetBlockPower(float skillFactor)
        {
            return GetBlockPower(m_quality, skillFactor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float skillFactor)
        {
            float power = m_shared.m_blockPower + System.Math.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
            return power + power * skillFactor * 0.5f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + System.Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDrawStaminaDrain()
        {
            return m_shared.m_attack.m_drawStaminaDrain;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeaponLoadingTime()
        {
            return m_shared.m_attack.m_requiresReload ? m_shared.m_attack.m_reloadTime : 1f;
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, 0f, stackOverride, false);
        }

        /// <summary>
        /// This stub builds only a short list of lines, while the game's tooltip shows many more
        /// stats and texts.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool brief)
        {
            var s = item.m_shared;
            var text = new StringBuilder(s.m_name);
            if (!brief && s.m_description.Length > 0) text.Append('\n').Append(s.m_description);
            text.Append("\n$item_weight: ").Append(item.GetWeight(stackOverride).ToString("0.0"));
            if (s.m_maxQuality > 1 && !crafting) text.Append("\n$item_quality: ").Append(qualityLevel);
            if (s.m_useDurability) text.Append("\n$item_durability: ").Append(System.Math.Ceiling(crafting ? item.GetMaxDurability(qualityLevel) : item.m_durability)).Append('/').Append(System.Math.Ceiling(item.GetMaxDurability(qualityLevel)));
            float damage = item.GetDamage(qualityLevel, worldLevel).GetTotalDamage();
            if (damage > 0f) text.Append("\n$inventory_damage: ").Append(damage.ToString("0"));
            float armor = item.GetArmor(qualityLevel, worldLevel);
            if (armor > 0f) text.Append("\n$item_armor: ").Append(armor.ToString("0"));
            float block = item.GetBlockPower(qualityLevel, 0f);
            if (block > 0f) text.Append("\n$item_blockpower: ").Append(block.ToString("0"));
            if (s.m_value > 0) text.Append("\n$item_value: ").Append(s.m_value * (stackOverride >= 0 ? stackOverride : item.m_stack));
            return text.ToString();
        }
    }
}
