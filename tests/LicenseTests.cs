using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Renrevel;
using Xunit;

namespace Tests
{
    public class LicenseTests
    {
        private static RenrevelManager NewManager()
        {
            return new RenrevelManager(new RenrevelProduct("SelvoTia test", "selvotia"));
        }

        /// <summary>
        /// Values are concatenated into the XML unescaped, and an empty key is written as an empty
        /// element.
        /// </summary>
        private static void WriteLicense(string dir, string key, string type, string expiration)
        {
            File.WriteAllText(Path.Combine(dir, "License.xml"),
                "<License><LicenseKey>" + key + "</LicenseKey><LicenseType>" + type + "</LicenseType>"
                + "<EMail>me@example.org</EMail><GeneratedDate>2026/01/01</GeneratedDate>"
                + "<ExpirationDate>" + expiration + "</ExpirationDate></License>");
        }

        [Fact]
        public void ActivationReachesTheServerWhichRefusesIt()
        {
            string dir = Programs.NewAppDir();
            Programs.StartVendor();
            RenrevelManager manager = NewManager();
            bool activated = true;
            // activated starts true, so the assertion below shows that Activate returned false
            // rather than never running.
            string shown = Programs.CloseForms(() => activated = manager.Activate("me@example.org", "secret"));
            Assert.False(activated);
            Assert.Contains("SelvoTia test: Failed to activate license.", shown);
            // A refused activation must leave no licence file behind.
            Assert.False(File.Exists(Path.Combine(dir, "License.xml")));
        }

        [Fact]
        public void LicenseIsReadCheckedAgainstTheVendorsKeyAndDated()
        {
            string dir = Programs.NewAppDir();
            RenrevelManager manager = NewManager();
            Assert.False(manager.LoadLicense());

            WriteLicense(dir, "", "Full", "2020/01/01");
            // Loading succeeds even with an empty key, so loading does not depend on the
            // signature. A 2020 expiration then counts as expired.
            Assert.True(manager.LoadLicense());
            Assert.Equal(LicenseType.Full, manager.LicenseType);
            Assert.True(manager.IsExpired());

            // signed, but not by the vendor.
            using (RSACryptoServiceProvider own = new RSACryptoServiceProvider(2048)) {
                // A fresh 2048-bit key signs manager.Signature with SHA1. This gives a well-formed
                // key that still fails VerifyLicenseKey.
                WriteLicense(dir, Convert.ToBase64String(own.SignData(Encoding.UTF8.GetBytes(manager.Signature), "SHA1")), "Full", "2020/01/01");
            }
            Assert.True(manager.LoadLicense());
            Assert.False(manager.VerifyLicenseKey());

            WriteLicense(dir, "", "Trial", "2099/12/31");
            Assert.True(manager.LoadLicense());
            Assert.False(manager.IsExpired());

            // An unknown licence type, or a date not in yyyy/MM/dd form, makes LoadLicense return
            // false.
            WriteLicense(dir, "", "Bought", "2099/12/31");
            Assert.False(manager.LoadLicense());
            WriteLicense(dir, "", "Full", "31.12.2099");
            Assert.False(manager.LoadLicense());

            manager.RemoveLicense();
            Assert.False(manager.HasLicense);
        }

        [Fact]
        public void GateShowsTheLicenseFormOrRefusesAnInvalidLicense()
        {
            string dir = Programs.NewAppDir();
            bool ran = false;
            Form form = new Form();
            form.Load += delegate { ran = true; };

            // With no licence file in the new folder, the first form opened is LicenseForm, titled
            // with the product name.
            string shown = Programs.CloseForms(() => NewManager().RunApplication(form));
            Assert.StartsWith("LicenseForm: SelvoTia test", shown);

            WriteLicense(dir, "", "Full", "2099/12/31");
            // A Full, unexpired licence with an empty key still loads, but the gate reports it
            // invalid and the form's Load handler never runs.
            shown = Programs.CloseForms(() => NewManager().RunApplication(form));
            Assert.Contains("Your license is invalid.", shown);
            Assert.False(ran);
        }
    }
}
