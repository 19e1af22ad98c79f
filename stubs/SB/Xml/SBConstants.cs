// Stand-in for the SBConstants namespace that 001 imports. 001 calls nothing in it; this type only lets the using resolve.
namespace SBConstants;

internal static class __Global
{
}
