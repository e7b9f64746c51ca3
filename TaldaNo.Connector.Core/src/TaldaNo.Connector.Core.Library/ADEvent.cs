/*
 * A serializable connector event carrying the forest name. The name comes from the AD.ForestName
 * setting, otherwise from the current forest. If the lookup throws, a warning is logged and Forest
 * stays null.
 */
using log4net;
using System;

namespace TaldaNo.Connector.Core.Library
{
	/// <summary>
	/// Represent a AD Event
	/// </summary>
	[Serializable]
	public class ADEvent : ConnectorEvent
	{
        private static readonly ILog s_logger = LogManager.GetLogger("ADEvent");
        public string Forest;

	    public ADEvent()
            : base()
	    {
	        try
	        {
	            Forest = Settings.GetString("AD.ForestName", null) ??
	                     System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest().Name;
            }
            catch (Exception e)
            {
                s_logger.WarnFormat("Unable to get Forest name: {0}", e);
            }
        }
    }
}
