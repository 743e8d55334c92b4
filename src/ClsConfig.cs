using System.Collections.Generic;

namespace GarvaRen
{
    public static class ClsConfig
    {
        /// <summary>
        /// The config's appSettings, keyed in upper case; filled by frmStartup.
        /// </summary>
        public static Dictionary<string, string> ConfigList = new Dictionary<string, string>();
    }
}
