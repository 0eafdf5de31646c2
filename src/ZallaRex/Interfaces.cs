namespace ZallaRex
{
    /// <summary>A status effect that shows a short label on its icon.</summary>
    public interface IZallarexLabel
    {
        string Label { get; }
    }

    /// <summary>A status effect that shows no countdown.</summary>
    public interface IZallarexNoTimer
    {
    }

    /// <summary>A passive skill that adds to one of the player's stat sums (Talents.Stat).</summary>
    public interface IStatPassive
    {
        string StatKey { get; }
        float CurrentBonus { get; }
    }
}

namespace ZallaRex.UI
{
    /// <summary>A status effect that the UI lists among the debuffs.</summary>
    public interface IZallarexDebuff
    {
    }

    /// <summary>A status effect that ticks: negative is damage per second, positive healing per second.</summary>
    public interface IZallarexTickRate
    {
        float RatePerSecond { get; }
    }
}

namespace ZallaRex.Paladin
{
    /// <summary>What the shared paladin layer asks of the class system that hosts it.</summary>
    public interface IPaladinHost
    {
        bool IsPaladin { get; }
        int GetRank(string id);
        void StartCooldown(string id, float seconds);
    }
}
