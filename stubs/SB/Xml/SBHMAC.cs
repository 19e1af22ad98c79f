// Stand-in for the SBHMAC namespace that 001 imports. 001 calls nothing in it; this type only lets the using resolve.
namespace SBHMAC;

internal static class __Global
{
}
