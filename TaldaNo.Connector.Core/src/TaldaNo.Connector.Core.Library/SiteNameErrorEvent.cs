namespace TaldaNo.Connector.Core.Library
{

    public class SiteNameErrorEvent : HealthEvent
    {
        public SiteNameErrorEvent()
        {
            MessageID = "_I18N_Connector_AD_Health_SiteNameError";
        }

        public override string GetRegistrationId()
        {
            return "SiteNameErrorEventRegistrationId";
        }
    }

}
