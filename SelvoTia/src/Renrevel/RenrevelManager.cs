/*
 * Gates application start-up on a signed license file and keeps the installed product up to date.
 * RunApplication loops: it loads License.xml from the application directory and checks its RSA
 * signature against a string built from the hashed machine name, the hashed processor id and the
 * license fields. It then handles expiry through an alert form and asks the server for the latest
 * version before running the main form. Activation posts machine and account fields through
 * RenrevelClient and saves the returned XML as the license file, which the next pass of the loop
 * reads. RenrevelProduct and RenrevelVersion keep the installed version in a registry key named
 * after the product.
 */
namespace Renrevel
{
    using System;
    using System.Collections.Specialized;
    using System.Text;
    using System.Security.Cryptography;
    using System.Windows.Forms;
    using System.Xml;
    using SelvoTia;
    using Renrevel.Lib;
    using Microsoft.Win32;
    using System.IO;
    using System.Management;
    using System.Globalization;

    /// <summary>
    /// The license fields stay at their default values until LoadLicense succeeds, so Signature,
    /// VerifyLicenseKey and IsExpired give meaningful results only after that call.
    /// </summary>
    public class RenrevelManager
    {
        /// <summary>
        /// Public key, as XML for FromXmlString, that VerifyLicenseKey checks license signatures
        /// against.
        /// </summary>
        private const string PUBLIC_KEY = "<RSAKeyValue><Modulus>zEE53ZhOklZiXYwPEilt1jCgF50pyjQXGiVW0H5DMGsujNZikAdzuDLxQMv3W3YBX9pmtCb0DFP25Vx4OvX0nJzH4IgjJ31/2a2NFrHqCsaDGr6zar7ghWwdDdVTpiWblktOrBSKC6hwVrs1OG7jcWOQcsT992gR6eYrvrxTM9Sc8ObQjFncJF2Cu8ITRKQl3MOVHLLS+HxPKfxONxJhSYTccdi/WSC37woJcSTAQJg7JBQtO8D7wva35y7gAEy+H+KrLul/cSaQ+16znBw7wgxKYeFPsGD9kaCWOrIAFrUqAxmIueQ+es7F4jF/jRhq1YtY0Lcf7NSlEljVftZtBQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string PUBLIC_KEY2 = "<RSAKeyValue><Modulus>zEE53ZhOklZiXYwPEilt1jCgF50pyjQXGiVW0H5DMGsujNZikAdzuDLxQMv3W3YBX9pmtCb0DFP25Vx4OvX0nJzH4IgjJ31/2a2NFrHqCsaDGr6zar7ghWwdDdVTpiWblktOrBSKC6hwVrs1OG7jcWOQcsT992gR6eYrvrxTM9Sc8ObQjFncJF2Cu8ITRKQl3MOVHLLS+HxPKfxONxJhSYTccdi/WSC37woJcSTAQJg7JBQtO8D7wva35y7gAEy+H+KrLul/cSaQ+16znBw7wgxKYeFPsGD9kaCWOrIAFrUqAxmIueQ+es7F4jF/jRhq1YtY0Lcf7NSlEljVftZtBQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private const string LICENSE_FILE = "License.xml";
        
        /// <summary>
        /// Full path of the license file, built from the application directory on the first read of
        /// LicenseFile and reused after that.
        /// </summary>
        private string __LicenseFile = null;
        private string LicenseFile
        {
            get
            {
                if (__LicenseFile == null)
                {
                    __LicenseFile = System.IO.Path.Combine(EntryPoint.AppDirPath, LICENSE_FILE);
                }
                return __LicenseFile;
            }
        }
        private string __LicenseKey;
        private LicenseType __LicenseType;
        private RenrevelProduct __Product;
        private string __EMail;
        private DateTime __ExpirationDate;
        private DateTime __GeneratedDate;
        
        private RenrevelClient m_client = new RenrevelClient();
        private ProgressDialog m_pd = new ProgressDialog();
        
        /// <summary>
        /// Processor hash, filled on the first read of MachineId so that WMI is queried only once
        /// per manager.
        /// </summary>
        private string __machineId;

        public bool HasLicense
        {
            // Only checks that the file exists; its contents are checked later by LoadLicense and
            // VerifyLicenseKey.
            get { return File.Exists(LicenseFile); }
        }
        public string LicenseKey
        {
            get { return __LicenseKey; }
        }
        public LicenseType LicenseType
        {
            get { return __LicenseType; }
        }
        public RenrevelProduct Product
        {
            get { return __Product; }
        }
        public string EMail
        {
            get { return __EMail; }
        }
        public DateTime ExpirationDate
        {
            get { return __ExpirationDate; }
        }
        public DateTime GeneratedDate
        {
            get { return __GeneratedDate; }
        }
        
        public string MachineName
        {
            // The machine name goes into both Signature and the activation request as a hash, so
            // the license is tied to this host name.
            get { return Utils.Hash(System.Environment.MachineName); }
        }
        public string MachineId
        {
            get
            {
                if (__machineId == null)
                {
                    string id = string.Empty;
                    ManagementClass mc = new ManagementClass("Win32_Processor");
                    ManagementObjectCollection objs = mc.GetInstances();
                    // Only the first processor's ProcessorId is kept, because id is no longer
                    // empty after it; later instances are skipped.
                    foreach (ManagementObject o in objs)
                    {
                        if (id == string.Empty)
                        {
                            id = o.Properties["ProcessorId"].Value.ToString();
                        }
                    }
                    __machineId = Utils.Hash(id);
                }
                return __machineId;
            }
        }
        
        public RenrevelClient Client
        {
            get { return m_client; }
        }
        
        public RenrevelManager(RenrevelProduct product)
        {
            this.__Product = product;
        }

        /// <summary>
        /// This is the exact string the license key signs: six fields joined by '*', with dates
        /// written as yyyy/MM/dd. Changing the field order, the delimiter or the date format makes
        /// every issued key fail verification.
        /// </summary>
        public string Signature
        {
            get
            {
                string delim = "*";
                return string.Join(delim, new string[] {
                    this.MachineName,
                    this.MachineId,
                    this.LicenseType.ToString(),
                    this.EMail,
                    this.Date2String(this.ExpirationDate),
                    this.Date2String(this.GeneratedDate)
                });
            }
        }
        
        public ProgressDialog ProgressDialog
        {
            get { return m_pd; }
        }
        
        public static void Alert(string text, MessageBoxIcon icon)
        {
            MessageBox.Show(text, System.Windows.Forms.Application.ProductName, MessageBoxButtons.OK, icon);
        }
        
        /// <summary>
        /// Loops until some path returns. With a null form it works as a license screen: a valid
        /// trial license only gets a message, and any other valid license opens the license form.
        /// With a form, an expired license shows AlertForm. Yes opens the license form, and Retry
        /// from it restarts the loop. No goes on to the version check and runs the form. Any other
        /// result exits. With no license file, the license form is shown, and only Retry with a
        /// non-null form loops back to read the new file.
        /// </summary>
        public void RunApplication(Form form)
        {
            while (true)
            {
                if (this.HasLicense)
                {
                    if (this.LoadLicense() && this.VerifyLicenseKey())
                    {
                        if (form == null)
                        {
                            if (this.LicenseType == LicenseType.Trial)
                            {
                                Alert("Your license has already activated.", MessageBoxIcon.Information);
                                return;
                            }
                            this.RunLicenseForm();
                        }
                        else
                        {
                            if (this.IsExpired())
                            {
                                AlertForm alertForm = new AlertForm();
                                alertForm.Text = this.Product.Name;
                                System.Windows.Forms.Application.Run(alertForm);
                                if (alertForm.DialogResult == DialogResult.Yes)
                                {
                                    if (this.RunLicenseForm() == DialogResult.Retry)
                                    {
                                        continue;
                                    }
                                    return;
                                }
                                else if (alertForm.DialogResult != DialogResult.No)
                                {
                                    return;
                                }
                            }
                            // Shows the progress dialog before the server round trip; DoEvents
                            // lets it paint, since no message loop is running yet.
                            this.m_pd.Show(null);
                            this.m_pd.Message = "preparing.";
                            this.m_pd.Title = this.Product.Name;
                            System.Windows.Forms.Application.DoEvents();
                            if (!this.CheckVersion())
                            {
                                // A failed latest-version lookup restarts the loop from the
                                // license check; the form runs only after a lookup succeeds.
                                continue;
                            }
                            System.Windows.Forms.Application.DoEvents();
                            System.Windows.Forms.Application.Run(form);
                        }
                        return;
                    }
                    else
                    {
                        Alert("Your license is invalid.", MessageBoxIcon.Error);
                        return;
                    }
                }
                else
                {
                    DialogResult result = this.RunLicenseForm();
                    if (result != DialogResult.Retry)
                    {
                        return;
                    }
                    else
                    {
                        if (form == null)
                        {
                            return;
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns false only when the server gives no latest version. When the registry version is
        /// lower, new files are downloaded, and the new version is recorded only if the download
        /// succeeds. A failed download is logged and still returns true, so the current files run.
        /// </summary>
        private bool CheckVersion()
        {
            RenrevelVersion current = RenrevelVersion.CurrentVersion(this.Product);
            Logger.Log("current version: " + current.Version);
            RenrevelVersion latest = this.m_client.GetLatestVersion(this, this.Product);
            if (latest == null)
            {
                return false;
            }
            Logger.Log("latest version: " + latest.Version);
            if (current.Version < latest.Version)
            {
                Logger.Log("download latest files...");
                System.Windows.Forms.Application.DoEvents();
                if (this.m_client.GetLatestFiles(latest))
                {
                    Logger.Log("update done.");
                    this.Product.WriteVersion(latest);
                }
                else
                {
                    Logger.Log("failed to download files.");
                }
            }
            return true;
        }
        
        /// <summary>
        /// Runs LicenseForm in its own message loop and returns how it closed; RunApplication
        /// treats Retry as a reason to check the license again.
        /// </summary>
        private DialogResult RunLicenseForm()
        {
            LicenseForm licenseForm = new LicenseForm(this);
            System.Windows.Forms.Application.Run(licenseForm);
            return licenseForm.DialogResult;
        }

        /// <summary>
        /// Reads the License root element's children into the fields. Any failure is logged and
        /// returns false: a missing element, an unknown LicenseType name or a date not in
        /// yyyy/MM/dd. Fields already set before the failure keep their new values.
        /// </summary>
        public bool LoadLicense()
        {
            try
            {
                if (!File.Exists(this.LicenseFile))
                {
                    return false;
                }
                string content;
                using (StreamReader sr = File.OpenText(this.LicenseFile))
                {
                    content = sr.ReadToEnd();
                }
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);
                XmlElement rootNode = doc.DocumentElement;
                this.__LicenseKey = this.GetStringValue(rootNode, "LicenseKey");
                this.__LicenseType = (LicenseType)System.Enum.Parse(typeof(LicenseType), this.GetStringValue(rootNode, "LicenseType"));
                this.__EMail = this.GetStringValue(rootNode, "EMail");
                this.__GeneratedDate = this.String2Date(this.GetStringValue(rootNode, "GeneratedDate"));
                this.__ExpirationDate = this.String2Date(this.GetStringValue(rootNode, "ExpirationDate"));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return false;
        }
        
        public void RemoveLicense()
        {
            try
            {
                // A failure to delete is only logged, so callers cannot tell whether the file is
                // gone.
                File.Delete(this.LicenseFile);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
        }

        /// <summary>
        /// The key is a Base64 RSA signature over the UTF-8 Signature string, hashed with
        /// Utils.HASH_ALGO. Signature contains the machine name and processor hashes, so a license
        /// file copied to another machine fails here. A key that is not valid Base64 throws, is
        /// logged, and returns false.
        /// </summary>
        public bool VerifyLicenseKey()
        {
            try
            {
                byte[] licence = Convert.FromBase64String(this.LicenseKey);
                RSACryptoServiceProvider rcsp = new RSACryptoServiceProvider();
                rcsp.FromXmlString(PUBLIC_KEY);
                bool result = rcsp.VerifyData(System.Text.Encoding.UTF8.GetBytes(this.Signature), Utils.HASH_ALGO, licence);
                if (!result)
                {
                    Logger.Log("license key verification failed.");
                }
                return result;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return false;
        }
        
        /// <summary>
        /// ExpirationDate is parsed without a time of day, so it is midnight at the start of that
        /// day, and the license counts as expired from that moment in local time.
        /// </summary>
        public bool IsExpired()
        {
            return (this.ExpirationDate < DateTime.Now);
        }

        public bool Activate(string email, string password)
        {
            return this.__Activate(email, password, false);
        }
        
        public bool GetTrialLicense()
        {
            return this.__Activate(null, null, true);
        }
        
        /// <summary>
        /// Sends the product name and both machine hashes, plus either trial=true or the email and
        /// password. On success the returned license XML is parsed first, so malformed XML throws
        /// before the file is touched; the XML is then written indented over the license file. A
        /// server refusal shows a message box, and exceptions are only logged; both return false.
        /// The new license is not loaded here; RunApplication reads it on its next pass.
        /// </summary>
        private bool __Activate(string email, string password, bool trial)
        {
            try
            {
                NameValueCollection fields = new NameValueCollection();
                fields.Add("product_name", this.Product.Name);
                fields.Add("machine_name", this.MachineName);
                fields.Add("machine_id", this.MachineId);
                if (trial)
                {
                    fields.Add("trial", "true");
                }
                else
                {
                    fields.Add("email", email);
                    fields.Add("password", password);
                }
                NameValueCollection resp = this.m_client.Request("activate", fields);
                if (resp["success"] == "true")
                {
                    string license = resp["license"];
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(license);
                    XmlTextWriter writer = new XmlTextWriter(this.LicenseFile, System.Text.Encoding.UTF8);
                    try
                    {
                        writer.Formatting = Formatting.Indented;
                        doc.Save(writer);
                    }
                    finally
                    {
                        // Closing in finally releases the file handle even when saving throws, so
                        // a later LoadLicense can open the file.
                        writer.Close();
                    }
                    return true;
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Failed to activate license.", this.Product.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return false;
        }
        
        /// <summary>
        /// The XPath is absolute from /License, so node only supplies the document. A missing tag
        /// yields null, and the InnerText access then throws, which LoadLicense catches.
        /// </summary>
        private string GetStringValue(XmlElement node, string tag)
        {
            return node.SelectSingleNode("/License/" + tag).InnerText;
        }
        private string Date2String(DateTime dt)
        {
            // Uses the same invariant format as String2Date, so the dates in Signature match the
            // text stored in the license file.
            return dt.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
        }
        private DateTime String2Date(string str)
        {
            return DateTime.ParseExact(str, "yyyy/MM/dd", CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Name keys the registry location and appears in dialog captions and activation requests; Path
    /// forms a segment of ProductURL.
    /// </summary>
    public class RenrevelProduct
    {
        private string __Name;
        private string __Path;
        public string Name
        {
            get { return __Name; }
        }
        public string Path
        {
            get { return __Path; }
        }
        public RenrevelProduct(string name, string path)
        {
            this.__Name = name;
            this.__Path = path;
        }
        public string ProductURL
        {
            get { return "http://vendor.example/products/" + Path + "/"; }
        }
        
        /// <summary>
        /// Opens HKLM\Software\&lt;Name&gt;. If the key is absent, it is created and seeded with a
        /// default Version; CreateSubKey returns a writable key whatever writable was. The caller
        /// owns the key and must close it.
        /// </summary>
        public RegistryKey GetRegistry(bool writable)
        {
            RegistryKey rkey = Registry.LocalMachine.OpenSubKey(string.Format("Software\\{0}", Name), writable);
            if (rkey == null)
            {
                rkey = Registry.LocalMachine.CreateSubKey("Software\\" + Name);
                rkey.SetValue("Version", "1.0.39");
            }
            return rkey;
        }
        
        public void WriteVersion(RenrevelVersion v)
        {
            RegistryKey rkey = null;
            try
            {
                rkey = GetRegistry(true);
                // Stored as Version.ToString, the same text that CurrentVersion parses back.
                rkey.SetValue("Version", v.Version.ToString());
            }
            finally
            {
                if (rkey != null)
                {
                    rkey.Close();
                }
            }
        }
    }
    /// <summary>
    /// URLs is set only by the two-argument constructor; the one-argument constructor used for the
    /// registry leaves it null.
    /// </summary>
    public class RenrevelVersion
    {
        private Version __version;
        private string[] __urls;
        public Version Version
        {
            get { return __version; }
        }
        public string[] URLs
        {
            get { return __urls; }
        }
        public RenrevelVersion(Version version)
        {
            this.__version = version;
        }
        public RenrevelVersion(Version version, string[] urls)
        {
            this.__version = version;
            this.__urls = urls;
        }
        
        /// <summary>
        /// Any failure falls back to the same default version that GetRegistry seeds. This covers a
        /// key that cannot be opened or created, a missing Version value (as string gives null and
        /// new Version throws), and text that is not a version.
        /// </summary>
        public static RenrevelVersion CurrentVersion(RenrevelProduct p)
        {
            RegistryKey rkey = null;
            try
            {
                rkey = p.GetRegistry(false);
                return new RenrevelVersion(new Version(rkey.GetValue("Version") as string));
            }
            catch
            {
                return new RenrevelVersion(new Version("1.0.39"));
            }
            finally
            {
                if (rkey != null)
                {
                    rkey.Close();
                }
            }
        }
    }
}
