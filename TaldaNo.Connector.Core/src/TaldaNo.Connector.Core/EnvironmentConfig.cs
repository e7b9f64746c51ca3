using System;

namespace TaldaNo.Connector.Core
{
    /// <summary>
    /// Folders of the machine the connector runs on
    /// </summary>
    public static class EnvironmentConfig
    {
        /// <summary>
        /// The path of a special folder
        /// </summary>
        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }
    }
}
