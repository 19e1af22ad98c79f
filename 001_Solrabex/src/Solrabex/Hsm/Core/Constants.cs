/*
 * Holds the one name string used for this core's named HTTP client.
 */
namespace Solrabex.Hsm.Core
{
    static class Constants
    {
        internal const string HTTP_CLIENT_NAME = "Solrabex.Hsm.Core";
    }
}
