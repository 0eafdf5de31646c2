using System.Collections.Generic;

namespace ZallaRex.AnimationHelpers;

public static class ClassAnimationReplace
{
		public static readonly Dictionary<MH_Animation, string> MH_AnimationNames = new Dictionary<MH_Animation, string>
		{
			{
				MH_Animation.MageSlam,
				"gpower"
			},
			{
				MH_Animation.MageSummon,
				"gpower"
			},
			{
				MH_Animation.MageBuff,
				"gpower"
			},
			{
				MH_Animation.MageShield,
				"gpower"
			},
			{
				MH_Animation.MageProjectile,
				"@StaffFireball"
			},
			{
				MH_Animation.MageWave,
				"@StaffFireball"
			}
		};

		public enum MH_Animation
		{
			MageSlam,
			MageSummon,
			MageProjectile,
			MageWave,
			MageShield,
			MageBuff
		}
}
