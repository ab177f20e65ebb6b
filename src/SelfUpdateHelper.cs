using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace HelpdeskClient
{
    /// <summary>
    /// Asks the server for a newer build and replaces the running exe with a download signed by
    /// the same publisher.
    /// </summary>
    public static class SelfUpdateHelper
    {
        public class UpdateCheckResult
        {
            public bool IsUpdateAvailable { get; set; }
            public string ExeUrl { get; set; }
            public string ServerVersion { get; set; }
            public int RemoteBuild { get; set; }
        }

        /// <summary>
        /// The server's /update answers three lines: version, build, download URL. Null on failure.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdateAsync(HttpClient http, string apiBaseUrl, int localBuild)
        {
            try
            {
                string[] lines = (await http.GetStringAsync(apiBaseUrl.TrimEnd('/') + "/update")).Split('\n');
                int build = int.Parse(lines[1].Trim());
                return new UpdateCheckResult { ServerVersion = lines[0].Trim(), RemoteBuild = build, ExeUrl = lines[2].Trim(), IsUpdateAvailable = build > localBuild };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The running exe can be renamed but not overwritten, so it is moved aside to ".old"
        /// before the download takes its place and is started.
        /// </summary>
        public static async Task<bool> DownloadVerifyAndApplyAsync(HttpClient http, string exeUrl, string runtimeDir)
        {
            string exe = typeof(SelfUpdateHelper).Assembly.Location;
            string download = Path.Combine(runtimeDir, "HelpdeskClient.update.exe");
            try
            {
                File.WriteAllBytes(download, await http.GetByteArrayAsync(exeUrl));
                var own = X509Certificate.CreateFromSignedFile(exe);
                if (!own.Equals(X509Certificate.CreateFromSignedFile(download))) throw new InvalidDataException("Anderer Herausgeber");
                File.Delete(exe + ".old");
                File.Move(exe, exe + ".old");
                File.Move(download, exe);
                Process.Start(exe);
                return true;
            }
            catch (Exception)
            {
                try { File.Delete(download); } catch { }
                return false;
            }
        }
    }
}
