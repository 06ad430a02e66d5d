// Stand-in for the vendor's server, on the loopback address: VendorServer.exe PORT RELEASE_DIR
// - POST activate: always "success=false". It is the licence server: no licence can be had here.
// - POST version: "success=true", the version in RELEASE_DIR/version, and as urls the address
//   of each other file in RELEASE_DIR.
// - GET NAME: the file NAME in RELEASE_DIR.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace VendorServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:" + args[0] + "/";
            string dir = Path.GetFullPath(args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("vendor server stand-in on " + prefix + " serving " + dir);
            while (true) {
                HttpListenerContext context = listener.GetContext();
                string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring(1));
                Console.WriteLine(context.Request.HttpMethod + " /" + name);
                byte[] body;
                if (name == "activate") {
                    body = Encoding.UTF8.GetBytes("success=false");
                } else if (name == "version") {
                    List<string> urls = new List<string>();
                    foreach (string file in Directory.GetFiles(dir)) {
                        if (Path.GetFileName(file) != "version") {
                            urls.Add(prefix + Uri.EscapeDataString(Path.GetFileName(file)));
                        }
                    }
                    body = Encoding.UTF8.GetBytes(
                        "success=true&version=" + Uri.EscapeDataString(File.ReadAllText(Path.Combine(dir, "version")).Trim())
                        + "&urls=" + Uri.EscapeDataString(string.Join(" ", urls.ToArray())));
                } else if (name != "" && File.Exists(Path.Combine(dir, name))) {
                    body = File.ReadAllBytes(Path.Combine(dir, name));
                } else {
                    context.Response.StatusCode = 404;
                    body = new byte[0];
                }
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }
    }
}
