using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace HelpdeskClient
{
    /// <summary>
    /// Holds the customer's ID and PIN, registers them at the helpdesk server and serves the
    /// supporter's session on a UDP port, each datagram AES-256 encrypted with a key derived
    /// from ID and PIN. The ID and the consent choice stay in HelpdeskClient.ini in RuntimeDir.
    /// </summary>
    public class HelpdeskCore : IDisposable
    {
        private const string Waiting = "Warte auf eingehende Verbindung...";
        private readonly UdpClient _udp;
        private string _deviceId;
        private byte[] _key;
        private IPEndPoint _peer;
        private string _peerName;
        private bool _disposed;

        public event Action<string, string> StatusChanged;
        public event Action<string, string> CredentialsChanged;
        public event Action<string, string> ChatMessageReceived;
        public event Action SessionEnded;
        /// <summary>
        /// Awaited on a connection request while RequireConsent is set; null or false refuses.
        /// </summary>
        public Func<Task<bool>> ConsentRequested;

        public HttpClient Http { get; } = new HttpClient();
        public string RuntimeDir { get; }
        public string ApiBaseUrl { get; }
        public int ActiveUdpPort { get; }
        public string Pin { get; private set; }
        public bool RequireConsent { get; private set; }
        public string FormattedDeviceId => $"{_deviceId.Substring(0, 3)} {_deviceId.Substring(3, 3)} {_deviceId.Substring(6)}";
        private string SettingsPath => Path.Combine(RuntimeDir, "HelpdeskClient.ini");

        /// <summary>
        /// Binds udpPort, or a free port when it is taken, and makes a fresh PIN (and a new ID
        /// when none is stored).
        /// </summary>
        public HelpdeskCore(string runtimeDir, string apiBaseUrl, int udpPort)
        {
            RuntimeDir = runtimeDir;
            ApiBaseUrl = apiBaseUrl.TrimEnd('/');
            var stored = File.Exists(SettingsPath)
                ? File.ReadAllLines(SettingsPath).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1])
                : new Dictionary<string, string>();
            stored.TryGetValue("id", out _deviceId);
            RequireConsent = !stored.TryGetValue("consent", out var consent) || consent == "1";
            GenerateNewCredentials(_deviceId == null);

            // Mono shares ports unless ReuseAddress is switched off, as Windows does by default.
            _udp = new UdpClient(AddressFamily.InterNetwork);
            _udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            try { _udp.Client.Bind(new IPEndPoint(IPAddress.Any, udpPort)); }
            catch (SocketException) { _udp.Client.Bind(new IPEndPoint(IPAddress.Any, 0)); }
            ActiveUdpPort = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            FirewallHelper.UdpPort = ActiveUdpPort;
        }

        /// <summary>
        /// Starts listening for the supporter and registers at the server.
        /// </summary>
        public Task Start()
        {
            Task.Run(ReceiveLoopAsync);
            return ReRegisterAsync();
        }

        public void GenerateNewCredentials(bool newId)
        {
            if (newId)
            {
                _deviceId = RandomDigits(9);
                SaveSettings();
            }
            Pin = RandomDigits(6);
            _key = DeriveKey(_deviceId, Pin);
            CredentialsChanged?.Invoke(FormattedDeviceId, Pin);
        }

        public async Task ReRegisterAsync()
        {
            try
            {
                var form = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["id"] = _deviceId,
                    ["pin"] = Pin,
                    ["consent"] = RequireConsent ? "1" : "0",
                    ["port"] = ActiveUdpPort.ToString()
                });
                (await Http.PostAsync(ApiBaseUrl + "/register", form)).EnsureSuccessStatusCode();
                if (_peer == null) StatusChanged?.Invoke(Waiting, "#64748b");
            }
            catch (Exception)
            {
                StatusChanged?.Invoke("Helpdesk-Server nicht erreichbar", "#EF4444");
            }
        }

        public async Task SetRequireConsentAsync(bool value)
        {
            RequireConsent = value;
            SaveSettings();
            await ReRegisterAsync();
        }

        public void SendChatMessage(string text)
        {
            if (_peer != null) Send(_peer, "CHAT|" + text);
        }

        /// <summary>
        /// Datagrams are "CONNECT|name", "CHAT|text" and "END"; what fails to decrypt is dropped.
        /// </summary>
        private async Task ReceiveLoopAsync()
        {
            while (!_disposed)
            {
                UdpReceiveResult r;
                try { r = await _udp.ReceiveAsync(); }
                catch (Exception) { continue; }
                string msg = Open(_key, r.Buffer);
                if (msg == null) continue;
                string[] parts = msg.Split(new[] { '|' }, 2);
                string arg = parts.Length > 1 ? parts[1] : "";
                bool fromPeer = r.RemoteEndPoint.Equals(_peer);
                if (parts[0] == "CONNECT")
                {
                    var consent = ConsentRequested;
                    bool ok = !RequireConsent || (consent != null && await consent().ConfigureAwait(false));
                    if (ok)
                    {
                        _peer = r.RemoteEndPoint;
                        _peerName = arg;
                        StatusChanged?.Invoke("Verbunden mit " + arg, "#22C55E");
                    }
                    Send(r.RemoteEndPoint, ok ? "ACCEPT" : "REFUSE");
                }
                else if (parts[0] == "CHAT" && fromPeer)
                {
                    ChatMessageReceived?.Invoke(_peerName, arg);
                }
                else if (parts[0] == "END" && fromPeer)
                {
                    _peer = null;
                    SessionEnded?.Invoke();
                    StatusChanged?.Invoke(Waiting, "#64748b");
                }
            }
        }

        private void Send(IPEndPoint to, string message)
        {
            byte[] data = Seal(_key, message);
            _udp.Send(data, data.Length, to);
        }

        private void SaveSettings()
        {
            File.WriteAllLines(SettingsPath, new[] { "id=" + _deviceId, "consent=" + (RequireConsent ? "1" : "0") });
        }

        private static string RandomDigits(int count)
        {
            var digits = new StringBuilder();
            var b = new byte[1];
            using (var rng = RandomNumberGenerator.Create())
            {
                while (digits.Length < count)
                {
                    rng.GetBytes(b);
                    if (b[0] < 250) digits.Append(b[0] % 10);
                }
            }
            return digits.ToString();
        }

        internal static byte[] DeriveKey(string id, string pin)
        {
            using (var kdf = new Rfc2898DeriveBytes(pin, Encoding.UTF8.GetBytes("HelpdeskClient:" + id), 10000))
                return kdf.GetBytes(32);
        }

        /// <summary>
        /// AES-256-CBC; the random IV goes in front of the cipher text.
        /// </summary>
        internal static byte[] Seal(byte[] key, string text)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
            }
        }

        /// <summary>
        /// Returns null when the data can't be decrypted with key.
        /// </summary>
        internal static string Open(byte[] key, byte[] data)
        {
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = data.Take(16).ToArray();
                    return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Windows Forms' clipboard; needs an STA thread, as MainWindow's handlers have.
        /// </summary>
        public static void SetWindowsClipboardText(string text)
        {
            try { System.Windows.Forms.Clipboard.SetText(text); }
            catch { }
        }

        /// <summary>
        /// Tells the server the customer is gone, then closes the socket and the HTTP client.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            try { Http.PostAsync(ApiBaseUrl + "/unregister", new FormUrlEncodedContent(new Dictionary<string, string> { ["id"] = _deviceId })).Wait(3000); }
            catch (Exception) { }
            _udp.Close();
            Http.Dispose();
        }
    }
}
