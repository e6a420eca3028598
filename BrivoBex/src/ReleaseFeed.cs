using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace BrivoBex
{
    internal sealed class AppRelease
    {
        public Version Version;
        public string Notes;
        public Uri Download;
    }

    internal static class ReleaseFeed
    {
        // An edition sets its channel at build time with
        // <AssemblyMetadata Include="ReleaseFeed" Value="https://…/release.json" /> in the project;
        // without it the edition has no channel.
        public static Uri Configured()
        {
            var setting = typeof(ReleaseFeed).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
                .Cast<AssemblyMetadataAttribute>().FirstOrDefault(x => x.Key == "ReleaseFeed");
            return setting == null || string.IsNullOrEmpty(setting.Value) ? null : Web(setting.Value);
        }
        // The feed is a JSON object: {"version": "0.9.0", "notes": "…", "download": "https://…"}.
        public static async Task<AppRelease> Read(Uri address, CancellationToken token)
        {
            string text;
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            using (token.Register(client.CancelAsync))
                text = await client.DownloadStringTaskAsync(address);
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
            object notes;
            data.TryGetValue("notes", out notes);
            return new AppRelease { Version = Normalize(Version.Parse((string)data["version"])), Notes = notes as string ?? "", Download = Web((string)data["download"]) };
        }
        // Missing parts count as 0, so 0.8.1 and 0.8.1.0 compare equal.
        public static Version Normalize(Version value)
        {
            return new Version(value.Major, value.Minor, Math.Max(0, value.Build), Math.Max(0, value.Revision));
        }
        // Only web addresses are accepted, since the download is handed to the shell to open.
        static Uri Web(string text)
        {
            var uri = new Uri(text, UriKind.Absolute);
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) throw new UriFormatException("Endereço de atualização inválido: " + text);
            return uri;
        }
    }
}
