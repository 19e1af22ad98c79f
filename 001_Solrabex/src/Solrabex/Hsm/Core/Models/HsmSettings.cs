/*
 * Holds the HSM API address and two cache durations, which default to 86400 and 3600.
 */
namespace Solrabex.Hsm.Core.Models
{
    public class HsmSettings
    {
        public string ApiUrl { get; set; }
        public int CacheDuration { get; set; } = 86400;
        public int CacheSlidingDuration { get; set; } = 3600;
    }
}
