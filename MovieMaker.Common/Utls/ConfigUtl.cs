using System.Configuration;

namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// Reads the program's appSettings.
    /// </summary>
    public class ConfigUtl
    {
        public static ConfigUtl Instance { get; } = new ConfigUtl();

        /// <summary>
        /// The IsDebug key; false when it is absent.
        /// </summary>
        public bool IsDebug()
        {
            return bool.TryParse(ConfigurationManager.AppSettings["IsDebug"], out bool isDebug) && isDebug;
        }
    }
}
