namespace ZallaRex;

internal sealed class CastTicket
{
}
