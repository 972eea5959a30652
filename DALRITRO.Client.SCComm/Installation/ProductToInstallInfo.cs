/*
 * Bundles a product's installer location and its configuration and result keys with two
 * caller-supplied callbacks. Install code can then ask whether installation is needed and run
 * registration without knowing how either is done.
 */
using System;
using SC.Common;

namespace DALRITRO.Client.SCComm.Installation
{
    public class ProductToInstallInfo
    {
        private Action registrationMethod;
        private Func<string, bool> requireInstallMethod;

        public string ConfigurationFileKey { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays null until assigned.
        /// </summary>
        public bool? IsEnabled { get; set; }

        public string InstallerFileName { get; set; }

        public string InstallerPath { get; set; }

        public AlertProducts Product { get; set; }

        public string ResultFileKey { get; set; }

        public ProductToInstallInfo(string configurationFileKey, string resultFileKey, AlertProducts product, string installerPath, string installerFileName, Func<string, bool> requireInstallMethod, Action registrationMethod)
        {
            this.ConfigurationFileKey = configurationFileKey;
            this.InstallerPath = installerPath;
            this.InstallerFileName = installerFileName;
            this.Product = product;

            this.registrationMethod = registrationMethod;
            this.requireInstallMethod = requireInstallMethod;
            this.ResultFileKey = resultFileKey;
        }

        /// <summary>
        /// Passes sourceFile straight to the constructor's callback; a null callback throws
        /// NullReferenceException.
        /// </summary>
        public bool InstallationRequired(string sourceFile)
        {
            return requireInstallMethod.Invoke(sourceFile);
        }

        public void Register()
        {
            registrationMethod.Invoke();
        }
    }
}
