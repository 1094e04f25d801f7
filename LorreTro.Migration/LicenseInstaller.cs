/*
 * Reads the product's per-host license from a folder under the common application data directory
 * and counts conversions against it. Check tells whether a full, activated license is present. The
 * conversion methods compare the registered instance ids with the license's instance limit and
 * record new ones. RunInstaller(true) exposes the class to installer tools.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using LorreTro.License.Tools;

namespace LorreTro.Migration
{
    using License = LorreTro.License.Tools.License;

    [System.ComponentModel.RunInstaller(true)]
    public class LicenseInstaller : System.Configuration.Install.Installer
    {
        public static String LicensePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "galtavex", "V2V Easy Converter"); }
        }

        /// <summary>
        /// Product code array passed to every license lookup in this class.
        /// </summary>
        public static int[] ProductCode = new int[] { 8001 };

        /// <summary>
        /// Returns true only for a full-version license whose activation is Activated or
        /// IsTimeLimited; status is filled in by the helper from the labels given.
        /// </summary>
        public static bool Check(out string status)
        {
            License license = PerHostLicensingHelper.GetLicenseStatus(LicensePath, ProductCode,
                out status,
                "Not installed", "Full version", "Free version", "Invalid", "Need to activate", "Expired",
                "Expires in {0} days", "not activated");

            // If no license or just a trial version - return false
            if (license == null || !license.IsFullVersion())
                return false;

            License.ActivationStatus activation = license.IsActivated();
            bool isActivated = 
                activation == License.ActivationStatus.Activated ||
                activation == License.ActivationStatus.IsTimeLimited;

            // If we are not activated - return false
            if (!isActivated)
                return false;

            return true;
        }

        /// <summary>
        /// Each recorded conversion counts as one registered instance. With a limit of 5, four
        /// recorded conversions give true and five give false.
        /// </summary>
        public static bool CheckNumberOfConversions()
        {
            return GetCurrentNumberOfConversions() < GetMaxNumberOfConversions();
        }

        public static int GetMaxNumberOfConversions()
        {
            string status;

            License license = PerHostLicensingHelper.GetLicenseStatus(LicensePath, ProductCode,
                out status,
                "Not installed", "Full version", "Free version", "Invalid", "Need to activate", "Expired",
                "Expires in {0} days", "not activated");

            return license.LicenceInstances;
        }

        public static int GetCurrentNumberOfConversions()
        {
            LicenseManager licenseManager = new LicenseManager(null, LicensePath, LicenseInstaller.ProductCode);

            return licenseManager.GetRegisteredInstances().Count;
        }

        /// <summary>
        /// Reads the registered ids, appends a new GUID and saves the whole list, so the count that
        /// CheckNumberOfConversions compares grows by one.
        /// </summary>
        public static void RegisterNewConversion()
        {
            LicenseManager licenseManager = new LicenseManager(null, LicensePath, LicenseInstaller.ProductCode);

            List<Guid> l = licenseManager.GetRegisteredInstances();
            
            l.Add(Guid.NewGuid());

            licenseManager.SaveRegisteredInstances(l);
        }
    }
}
