using System.Globalization;
using System.Resources;

namespace PriveVik.Properties
{
    /// <summary>
    /// Strongly typed access to the strings in Resources.resx
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager s_resourceManager =
            new ResourceManager("PriveVik.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// The culture the strings are looked up for; null for the current UI culture
        /// </summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// No proxy service connection point was found in Active Directory
        /// </summary>
        internal static string ERROR_PROXY_SCP_NOT_FOUND
        {
            get { return s_resourceManager.GetString("ERROR_PROXY_SCP_NOT_FOUND", Culture); }
        }
    }
}
