// Stand-in for the service host's plug-in contract (ZENMEZO.ServiceModel.Service): the members
// that a plug-in such as PriveVik.ADPwSyncService implements, so that a host can load and drive it.
using System;

namespace ZENMEZO.ServiceModel.Service
{
    /// <summary>
    /// A power state change the host passes on to its plug-ins
    /// </summary>
    public enum PowerChangeEvent
    {
    }

    /// <summary>
    /// A session change the host passes on to its plug-ins
    /// </summary>
    public enum SessionChangeEvent
    {
    }

    /// <summary>
    /// A web event the host passes on to its plug-ins
    /// </summary>
    public enum WebEvent
    {
    }

    /// <summary>
    /// A service plug-in loaded and driven by the service host
    /// </summary>
    public interface ICSEService
    {
        /// <summary>
        /// Start the plug-in with the host's arguments
        /// </summary>
        void Start(string[] args);

        /// <summary>
        /// Stop the plug-in
        /// </summary>
        void Stop();

        /// <summary>
        /// Pause the plug-in
        /// </summary>
        void Pause();

        /// <summary>
        /// Continue after a pause
        /// </summary>
        void Continue();

        /// <summary>
        /// The host is shutting down
        /// </summary>
        void Shutdown();

        /// <summary>
        /// A power state change; true allows it
        /// </summary>
        bool PowerEvent(PowerChangeEvent powerEvent);

        /// <summary>
        /// A session change
        /// </summary>
        void SessionChange(SessionChangeEvent changeEvent, Int32 sessionId);

        /// <summary>
        /// A web event
        /// </summary>
        void WebEvent(WebEvent eventType, object sender, EventArgs args);
    }
}
