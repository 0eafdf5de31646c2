/*
 * Maps each mage cast animation kind to an animation name string, where slam, summon, buff and
 * shield share one name and projectile and wave share another.
 */
using System.Collections.Generic;

namespace ZallaRex.AnimationHelpers;

public static class CastAnimations
{
		/// <summary>
		/// All six enum members have an entry, so indexing with any new member added later throws
		/// KeyNotFoundException until it is mapped here.
		/// </summary>
		public static readonly Dictionary<CastAnim, string> Names = new Dictionary<CastAnim, string>
		{
			{
				CastAnim.MageSlam,
				"gpower"
			},
			{
				CastAnim.MageSummon,
				"gpower"
			},
			{
				CastAnim.MageBuff,
				"gpower"
			},
			{
				CastAnim.MageShield,
				"gpower"
			},
			{
				CastAnim.MageProjectile,
				"@StaffFireball"
			},
			{
				CastAnim.MageWave,
				"@StaffFireball"
			}
		};

		public enum CastAnim
		{
			MageSlam,
			MageSummon,
			MageProjectile,
			MageWave,
			MageShield,
			MageBuff
		}
}
