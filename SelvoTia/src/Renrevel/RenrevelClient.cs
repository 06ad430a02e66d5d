namespace Renrevel
{
    using System;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.IO;
    using System.Net;
    using System.Text;
    using SelvoTia;
    using Renrevel.Lib;

    public class RenrevelClient
    {
        private string m_server = ConfigurationManager.AppSettings["RenrevelServer"];

        /// <summary>
        /// posts the fields as a form to the vendor's server and reads its URL-encoded reply.
        /// </summary>
        public NameValueCollection Request(string action, NameValueCollection fields)
        {
            using (WebClient wc = new WebClient())
            {
                byte[] resp = wc.UploadValues(this.m_server + action, fields);
                NameValueCollection result = new NameValueCollection();
                foreach (string pair in Encoding.UTF8.GetString(resp).Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = pair.Split(new char[] { '=' }, 2);
                    result.Add(Unescape(kv[0]), kv.Length == 2 ? Unescape(kv[1]) : "");
                }
                return result;
            }
        }

        // (System.Web's HttpUtility is left out: under Mono, loading it takes over the program's appSettings.)
        private static string Unescape(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        /// <summary>
        /// the latest version and its files' URLs; null when the server no longer takes the license.
        /// </summary>
        public RenrevelVersion GetLatestVersion(RenrevelManager manager, RenrevelProduct product)
        {
            NameValueCollection fields = new NameValueCollection();
            fields.Add("product_name", product.Name);
            fields.Add("machine_name", manager.MachineName);
            fields.Add("machine_id", manager.MachineId);
            fields.Add("license_key", manager.LicenseKey);
            NameValueCollection resp;
            try
            {
                resp = this.Request("version", fields);
            }
            catch (WebException ex)
            {
                // offline: nothing to update.
                Logger.Log(ex);
                return RenrevelVersion.CurrentVersion(product);
            }
            if (resp["success"] != "true")
            {
                Logger.Log("the server refused the license.");
                manager.RemoveLicense();
                return null;
            }
            return new RenrevelVersion(
                new Version(resp["version"]),
                resp["urls"].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// downloads each of the version's files into the program's folder.
        /// </summary>
        public bool GetLatestFiles(RenrevelVersion latest)
        {
            using (WebClient wc = new WebClient())
            {
                foreach (string url in latest.URLs)
                {
                    string file = Path.Combine(EntryPoint.AppDirPath, Path.GetFileName(new Uri(url).LocalPath));
                    try
                    {
                        wc.DownloadFile(url, file);
                    }
                    catch (WebException ex)
                    {
                        Logger.Log(ex);
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
