// Stand-in for the AutoUpdater.NET package (Autoupdater.NET.Official), which the NuGet registry here
// does not serve. Only the members that CalroLin calls, written from those calls: it reads an update
// XML (<item> with <version> and <url>) and, when it offers a newer version, asks to open its url.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static string AppTitle { get; set; }
        public static Bitmap Icon { get; set; }

        public static void Start(string appCast, Assembly myAssembly = null)
        {
            var installed = (myAssembly ?? Assembly.GetEntryAssembly()).GetName().Version;
            Task.Run(async () =>
            {
                try
                {
                    using (var http = new HttpClient())
                    {
                        var item = XDocument.Parse(await http.GetStringAsync(appCast)).Root;
                        var offered = new Version((string)item.Element("version"));
                        var url = (string)item.Element("url");
                        // AutoUpdater.NET downloads and runs the update itself; this stub only
                        // opens the url.
                        if (offered > installed && MessageBox.Show($"Version {offered} is available; you have {installed}. Download it now?", AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                }
                catch { }
            });
        }
    }
}
