/*
 * Checks HelpdeskCore end to end against the stub helpdesk server, which runs as a mono process
 * and plays the supporter through form POSTs. SelfUpdateHelper, FirewallHelper and PortableLogger
 * are also checked, using the local machine directly. Core events are recorded as strings in a
 * queue so each test can assert on them or poll for them. The fixture's server is shared by all
 * tests in the class, while each test gets a new temp directory and therefore a new customer ID.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using HelpdeskClient;
using Xunit;

namespace HelpdeskClient.Tests
{
    /// <summary>
    /// Runs stubs/HelpdeskServer on a free port, serving its own (unsigned) exe as build 36.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public readonly string BaseUrl;
        public readonly HttpClient Http = new HttpClient();
        private readonly Process _server;

        public ServerFixture()
        {
            // The port is probed over TCP because the stub's HttpListener serves HTTP on that
            // port.
            int port = FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelpdeskServer.exe");
            // The arguments are the port, version "4.1", build 36, and the server's own exe as the
            // file served at /download.
            _server = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} 4.1 36 \"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // The stub writes its "listening on" line only after listener.Start, so reading it
            // makes the tests wait until the server accepts requests.
            _server.StandardOutput.ReadLine();
            BaseUrl = $"http://127.0.0.1:{port}";
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // The port is read from the bound probe and released again by Stop, so the caller
            // receives a number that was free a moment ago.
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _server.Kill();
        }
    }

    public class HelpdeskClientTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture _server;
        /// <summary>
        /// xUnit builds a new test-class instance per test, so each test has its own queue. It is
        /// concurrent because the core raises events from its receive loop on another thread.
        /// </summary>
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();

        public HelpdeskClientTests(ServerFixture server)
        {
            _server = server;
        }

        private static string NewDir()
        {
            // A fresh directory has no HelpdeskClient.ini, so each core created there makes a new
            // ID and starts with consent required.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        private async Task<HelpdeskCore> StartCore(bool requireConsent, int udpPort = 0, string dir = null)
        {
            // With udpPort 0 the OS picks the port. The constructor already raised
            // CredentialsChanged before any handler was attached, so the first credentials are not
            // recorded.
            var core = new HelpdeskCore(dir ?? NewDir(), _server.BaseUrl, udpPort);
            core.StatusChanged += (text, color) => _events.Enqueue("status:" + text);
            core.CredentialsChanged += (id, pin) => _events.Enqueue($"credentials:{id}:{pin}");
            core.ChatMessageReceived += (sender, text) => _events.Enqueue($"chat:{sender}:{text}");
            core.SessionEnded += () => _events.Enqueue("ended");
            // Handlers are attached before Start, so the status from the first registration is
            // captured.
            await core.Start();
            // Saves the choice to the ini and registers again, so the stub's consent flag matches
            // it.
            await core.SetRequireConsentAsync(requireConsent);
            return core;
        }

        /// <summary>
        /// The supporter's side: a form POST to the stand-in; the status name when it fails.
        /// </summary>
        private async Task<string> Supporter(string path, HelpdeskCore core, params string[] pairs)
        {
            // The stub keys customers by the plain ID: "123 456 789" becomes "123456789".
            var form = new Dictionary<string, string> { ["id"] = core.FormattedDeviceId.Replace(" ", "") };
            // The pairs alternate name and value; for example, ("pin", "123456", "name", "Max")
            // adds pin=123456 and name=Max.
            for (int i = 0; i < pairs.Length; i += 2) form[pairs[i]] = pairs[i + 1];
            var response = await _server.Http.PostAsync(_server.BaseUrl + path, new FormUrlEncodedContent(form));
            // A failing call returns the status name, for example "Forbidden" for a 403.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : response.StatusCode.ToString();
        }

        private static async Task Eventually(Func<Task<bool>> condition)
        {
            // Polls 100 times at 50 ms, about five seconds, then asserts once more so a miss fails
            // the test.
            for (int i = 0; i < 100; i++)
            {
                if (await condition()) return;
                await Task.Delay(50);
            }
            Assert.True(await condition());
        }

        private Task Eventually(string expectedEvent)
        {
            // Matches any recorded event regardless of its position.
            return Eventually(() => Task.FromResult(_events.Contains(expectedEvent)));
        }

        [Fact]
        public async Task ConsentedSessionChatsBothWaysAndEnds()
        {
            using (var core = await StartCore(true))
            {
                // The core reads ConsentRequested only when a CONNECT datagram arrives, so setting
                // it after StartCore is early enough.
                core.ConsentRequested = () => Task.FromResult(true);
                // The stub answers only after the core replies. The core raises the connected
                // status before sending ACCEPT, so that status is already the last event.
                Assert.Equal("yes", await Supporter("/connect", core, "pin", core.Pin, "name", "Max"));
                Assert.Equal("status:Verbunden mit Max", _events.Last());

                await Supporter("/chat", core, "text", "Hallo, ich bin da");
                // The chat travels over UDP to the core's receive loop asynchronously, so the
                // event is polled.
                await Eventually("chat:Max:Hallo, ich bin da");
                core.SendChatMessage("Danke!");
                // Each /messages call drains the stub's list, so the loop repeats until exactly
                // "Danke!" has been collected.
                await Eventually(async () => await Supporter("/messages", core) == "Danke!");

                await Supporter("/end", core);
                // END raises SessionEnded and then the waiting status, so the waiting status ends
                // up as the last event.
                await Eventually("ended");
                await Eventually(() => Task.FromResult(_events.Last() == "status:Warte auf eingehende Verbindung..."));
            }
        }

        [Fact]
        public async Task RefusedConsentAnswersNo()
        {
            using (var core = await StartCore(true))
            {
                core.ConsentRequested = () => Task.FromResult(false);
                // The handler returns false, so the core sends REFUSE. That completes the stub's
                // wait immediately, and /connect answers "no".
                Assert.Equal("no", await Supporter("/connect", core, "pin", core.Pin, "name", "Max"));
                Assert.DoesNotContain(_events, e => e.StartsWith("status:Verbunden"));
            }
        }

        [Fact]
        public async Task WithoutConsentNoOneIsAskedAndATakenPortIsAvoided()
        {
            // Holding this port makes the core's first bind fail, so it falls back to a port
            // chosen by the OS.
            using (var taken = new UdpClient(0))
            {
                int takenPort = ((IPEndPoint)taken.Client.LocalEndPoint).Port;
                using (var core = await StartCore(false, takenPort))
                {
                    bool asked = false;
                    // With RequireConsent off, the core accepts without calling the handler, so
                    // asked stays false even though the handler would refuse.
                    core.ConsentRequested = () => { asked = true; return Task.FromResult(false); };
                    Assert.NotEqual(takenPort, core.ActiveUdpPort);
                    Assert.Equal("yes", await Supporter("/connect", core, "pin", core.Pin, "name", "Max"));
                    Assert.False(asked);
                }
            }
        }

        [Fact]
        public async Task NewPinKeepsTheIdAndRefusesTheOldPin()
        {
            string dir = NewDir();
            using (var core = await StartCore(false, 0, dir))
            {
                string id = core.FormattedDeviceId, oldPin = core.Pin;
                core.GenerateNewCredentials(false);
                // Registering again replaces the PIN stored by the stub, so the old PIN now gets a
                // 403.
                await core.ReRegisterAsync();
                Assert.Equal($"credentials:{id}:{core.Pin}", _events.Last(e => e.StartsWith("credentials:")));
                Assert.NotEqual(oldPin, core.Pin);
                Assert.Equal("Forbidden", await Supporter("/connect", core, "pin", oldPin, "name", "Max"));
                Assert.Equal("yes", await Supporter("/connect", core, "pin", core.Pin, "name", "Max"));
                // A second core on the same directory reads the ini written earlier: the same ID,
                // and consent=0 from SetRequireConsentAsync(false).
                using (var restarted = new HelpdeskCore(dir, _server.BaseUrl, 0))
                {
                    Assert.Equal(id, restarted.FormattedDeviceId);
                    Assert.False(restarted.RequireConsent);
                }
            }
        }

        [Fact]
        public async Task UnreachableServerShowsRedStatus()
        {
            // Nothing listens on a freshly probed port, so the registration POST fails and the red
            // status is raised.
            using (var core = new HelpdeskCore(NewDir(), $"http://127.0.0.1:{ServerFixture.FreePort()}", 0))
            {
                string status = null;
                core.StatusChanged += (text, color) => status = $"{text} {color}";
                await core.Start();
                Assert.Equal("Helpdesk-Server nicht erreichbar #EF4444", status);
            }
        }

        [Fact]
        public async Task UpdateIsAvailableOnlyForAHigherServerBuild()
        {
            // Build 35 is below the served 36, so an update is offered. At 36 the comparison build
            // > localBuild is false.
            var update = await SelfUpdateHelper.CheckForUpdateAsync(_server.Http, _server.BaseUrl, 35);
            Assert.True(update.IsUpdateAvailable);
            Assert.Equal("4.1", update.ServerVersion);
            Assert.Equal(36, update.RemoteBuild);
            Assert.Equal(_server.BaseUrl + "/download", update.ExeUrl);
            Assert.False((await SelfUpdateHelper.CheckForUpdateAsync(_server.Http, _server.BaseUrl, 36)).IsUpdateAvailable);
        }

        [Fact]
        public async Task UnsignedDownloadIsRefusedAndReplacesNothing()
        {
            string exe = typeof(SelfUpdateHelper).Assembly.Location, dir = NewDir();
            byte[] before = File.ReadAllBytes(exe);
            // The served file is unsigned, so reading a signature throws before any file is moved.
            // The method returns false and deletes the download.
            Assert.False(await SelfUpdateHelper.DownloadVerifyAndApplyAsync(_server.Http, _server.BaseUrl + "/download", dir));
            Assert.Equal(before, File.ReadAllBytes(exe));
            // An empty directory shows the failed download was removed.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void FirewallRuleIsAddedAndRemovedThroughNetsh()
        {
            Environment.SetEnvironmentVariable("NETSH_RULES", Path.Combine(NewDir(), "rules"));
            FirewallHelper.UdpPort = 45081;
            Assert.False(FirewallHelper.IsPortRuleConfigured());
            FirewallHelper.EnsureFirewallRuleSilent();
            // EnsureFirewallRuleSilent adds the rule only when running as administrator, so the
            // rule exists exactly in that case.
            Assert.Equal(FirewallHelper.IsAdministrator(), FirewallHelper.IsPortRuleConfigured());
            FirewallHelper.RemoveFirewallRuleSilent();
            // Deletion also needs administrator rights; without them no rule was added in the
            // first place.
            Assert.False(FirewallHelper.IsPortRuleConfigured());
        }

        [Fact]
        public void UnsignedProgramInstallsNoCertificate()
        {
            // Sums the certificates in the TrustedPublisher and Root stores for both the current
            // user and the machine, so an addition anywhere changes the total.
            int Count() => new[] { StoreName.TrustedPublisher, StoreName.Root }
                .SelectMany(name => new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine }.Select(location => new X509Store(name, location)))
                .Sum(store => { store.Open(OpenFlags.ReadOnly); return store.Certificates.Count; });
            int before = Count();
            // Without a signature the method returns early, and with showMessages false it shows
            // no message box.
            FirewallHelper.InstallPublisherCertificateExplicit(false);
            Assert.Equal(before, Count());
        }

        [Fact]
        public void LoggerAppendsATimestampedLine()
        {
            PortableLogger.Info("Programm beendet.");
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelpdeskClient.log");
            // The pattern matches the logger's "yyyy-MM-dd HH:mm:ss INFO " prefix on the last line
            // of the log.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d INFO Programm beendet\.$", File.ReadAllLines(log).Last());
        }
    }
}
