/*
 * A settable bag of remote settings: three strings and two on/off flags.
 */
namespace CalroLia.Models
{
    public class RemoteFeatureFlags
    {
        public string version { get; set; }
        public string url { get; set; }
        public string runParams { get; set; }
        public bool IdentityEnabled { get; set; }
        public bool UnlockOnFileClose { get; set; }
    }
}
