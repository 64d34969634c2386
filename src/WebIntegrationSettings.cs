using NOAHBSIntegServerDBCore;

namespace NoahWebIntegration
{
    // The webintegration related method are gathered and will be called from there.
    internal static class WebIntegrationSettings
    {
        internal static void UpdateWebConfigSettings()
        {
            NoahWebIntegrationManager.UpdateWebServiceDefConfig(WebConfigSettings);
        }

        internal static ExportConfigurationSettings WebExportSettings = new ExportConfigurationSettings();
        internal static ConfigurationSettings WebConfigSettings = new ConfigurationSettings();
    }
}
