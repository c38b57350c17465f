using System.Configuration;

namespace Veldabex.ConfigurationSections
{
    /// <summary>
    /// The application's settings, read from the appSettings of the config file under the key
    /// "Section.Name", e.g. "ImportExport.StatsExportEncoding".
    /// </summary>
    public static class VeldabexConfiguration
    {
        public static class ImportExport
        {
            public static readonly ConfigurationValue StatsExportEncoding = new ConfigurationValue("ImportExport.StatsExportEncoding");
            public static readonly ConfigurationValue StatsExportExtension = new ConfigurationValue("ImportExport.StatsExportExtension");
        }
    }

    public class ConfigurationValue
    {
        private readonly string _key;

        public ConfigurationValue(string key)
        {
            _key = key;
        }

        public string String
        {
            get { return ConfigurationManager.AppSettings[_key]; }
        }
    }
}
