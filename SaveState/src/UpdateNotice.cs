/*
 * Holds the release the last update check returned and tells the local pages, as a JSON object,
 * the running version, the newer version when there is one, and whether a check or an install is
 * running.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SaveState
{
    public sealed class UpdateNotice
    {
        private readonly string version;
        private Release release;

        public UpdateNotice(string version) { this.version = version; }

        public void Observe(Release release) { this.release = release; }

        /// <summary>
        /// True only when the observed release is newer than the running version.
        /// </summary>
        public bool HasUpdate { get { return release != null && UpdateCore.IsNewer(version, release.Version); } }

        /// <summary>
        /// With 1.0.0 running and 1.1.0 observed this yields
        /// {"version":"1.0.0","update":"1.1.0","checking":false,"installing":false}.
        /// </summary>
        public string ToJson(bool checking, bool installing)
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "version", version }, { "update", HasUpdate ? release.Version : null }, { "checking", checking }, { "installing", installing } });
        }
    }
}
