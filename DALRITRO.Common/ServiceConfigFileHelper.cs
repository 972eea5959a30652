using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;

namespace DALRITRO.Common
{
    /// <summary>
    /// Reads the server's configuration file (app.config format) kept in the service folder.
    /// </summary>
    public class ServiceConfigFileHelper
    {
        public const string ConfigFileName = "Service.config";

        private readonly XElement _config;

        /// <summary>
        /// Loads folder\Service.config; throws when the file is missing or not XML.
        /// </summary>
        public ServiceConfigFileHelper(string folder)
        {
            _config = XElement.Load(Path.Combine(folder, ConfigFileName));
        }

        /// <summary>
        /// The first connection string under connectionStrings, or null when there is none.
        /// </summary>
        public SqlConnectionStringBuilder GetConnectionString()
        {
            XElement connectionStrings = _config.Element("connectionStrings");
            XElement add = connectionStrings == null ? null : connectionStrings.Element("add");
            string value = add == null ? null : (string)add.Attribute("connectionString");
            return string.IsNullOrEmpty(value) ? null : new SqlConnectionStringBuilder(value);
        }
    }
}
