namespace ZallaRex;

internal static class GatheringSkills
{
}
