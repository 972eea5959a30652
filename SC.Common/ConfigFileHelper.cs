/*
 * Every call loads the whole file, reads or changes one add element and, for a write, saves the
 * file back; nothing is cached. One static lock serializes all calls through every instance in the
 * process. ClientServiceAppConfigFileHelper wraps one instance for the agent's own config file.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SC.Common
{
    /// <summary>
    /// Reads and writes the appSettings of a file in app.config format
    /// (configuration/appSettings/add key value).
    /// </summary>
    public class ConfigFileHelper
    {
        /// <summary>
        /// Because it is static, it is shared by all instances, including those on different files.
        /// </summary>
        private static readonly object _syncRoot = new object();
        private readonly string _path;

        /// <summary>
        /// With mustExist, a missing file throws; otherwise it is created by the first write.
        /// </summary>
        public ConfigFileHelper(string path, bool mustExist)
        {
            _path = path;
            // The check runs only here; if the file is deleted later, Load treats it as an empty
            // configuration.
            if (mustExist && !File.Exists(path))
            {
                throw new FileNotFoundException("The configuration file does not exist.", path);
            }
        }

        public string GetAppSetting(string key)
        {
            lock (_syncRoot)
            {
                XElement setting = FindSetting(Load(), key);
                // Returns null for a missing file, section or key, or for an add element that has
                // no value attribute.
                return setting == null ? null : (string)setting.Attribute("value");
            }
        }

        public void SetAppSetting(string key, string value)
        {
            lock (_syncRoot)
            {
                XDocument document = Load();
                // When a key appears more than once, only the first add element is read or
                // updated.
                XElement setting = FindSetting(document, key);
                if (setting == null)
                {
                    XElement appSettings = document.Root.Element("appSettings");
                    if (appSettings == null)
                    {
                        appSettings = new XElement("appSettings");
                        document.Root.Add(appSettings);
                    }
                    setting = new XElement("add", new XAttribute("key", key));
                    appSettings.Add(setting);
                }
                // A null value is stored as empty, so a later GetAppSetting returns "" rather than
                // null.
                setting.SetAttributeValue("value", value ?? string.Empty);
                document.Save(_path);
            }
        }

        private XDocument Load()
        {
            // A missing file gives a bare configuration root in memory, which the save in
            // SetAppSetting then writes out as a new file.
            return File.Exists(_path) ? XDocument.Load(_path) : new XDocument(new XElement("configuration"));
        }

        private static XElement FindSetting(XDocument document, string key)
        {
            XElement appSettings = document.Root.Element("appSettings");
            return appSettings == null ? null : appSettings.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
        }
    }

    /// <summary>
    /// Edits the agent's own SCComm.exe.config in the given program folder.
    /// </summary>
    public class ClientServiceAppConfigFileHelper
    {
        private readonly ConfigFileHelper _config;

        public ClientServiceAppConfigFileHelper(string exeFolder)
        {
            // mustExist is true, so a missing SCComm.exe.config throws here.
            _config = new ConfigFileHelper(Path.Combine(exeFolder, "SCComm.exe.config"), true);
        }

        public void SetRemoteHost(string url)
        {
            _config.SetAppSetting("remoteHost", url);
        }
    }
}
