using UnityEngine;

namespace ZallaRex.Paladin
{
    internal sealed class FadeOut : MonoBehaviour
    {
    }

    internal sealed class Expand : MonoBehaviour
    {
    }

    internal sealed class HolyWakeFx : MonoBehaviour
    {
    }

    internal sealed class HolyGroundFx : MonoBehaviour
    {
    }

    internal sealed class FallingSwordFx : MonoBehaviour
    {
    }

    internal sealed class JusticeHammerFx : MonoBehaviour
    {
    }

    internal sealed class BladeRiseFx : MonoBehaviour
    {
    }

    internal sealed class BladeEruptFx : MonoBehaviour
    {
    }

    internal sealed class EruptFlamesFx : MonoBehaviour
    {
    }

    internal sealed class FlyingRock : MonoBehaviour
    {
    }

}
