using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows;

namespace HelpdeskClient
{
    /// <summary>
    /// The inbound Windows-Firewall rule for the core's UDP port, through netsh, and trust in the
    /// publisher certificate.
    /// </summary>
    public static class FirewallHelper
    {
        /// <summary>
        /// Set by HelpdeskCore to the port it bound; still valid after the core is disposed.
        /// </summary>
        internal static int UdpPort;

        private static string RuleName => $"Helpdesk Support UDP {UdpPort}";

        public static bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool IsPortRuleConfigured()
        {
            return Netsh($"show rule name=\"{RuleName}\"", false) == 0;
        }

        public static void EnsureFirewallRuleSilent()
        {
            if (IsAdministrator() && !IsPortRuleConfigured()) Netsh(AddRuleArgs, false);
        }

        public static void RequestFirewallPortWithPrompt(Window owner, bool showResult)
        {
            if (!IsPortRuleConfigured())
            {
                if (MessageBox.Show(owner, $"Damit der Supporter Sie erreicht, muss der UDP-Port {UdpPort} in der Windows-Firewall freigegeben werden. Jetzt freigeben?", "Windows-Firewall", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                Netsh(AddRuleArgs, !IsAdministrator());
            }
            if (showResult)
            {
                bool ok = IsPortRuleConfigured();
                MessageBox.Show(owner, ok ? $"UDP-Port {UdpPort} ist in der Windows-Firewall freigegeben." : $"UDP-Port {UdpPort} konnte nicht freigegeben werden.", "Windows-Firewall", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
        }

        public static void RemoveFirewallRuleSilent()
        {
            if (IsAdministrator()) Netsh($"delete rule name=\"{RuleName}\"", false);
        }

        public static void ShowFirewallClosedNotification()
        {
            Tell($"Der UDP-Port {UdpPort} wurde in der Windows-Firewall wieder geschlossen.", false);
        }

        /// <summary>
        /// Trusts the certificate of this program's own Authenticode signature, machine-wide as
        /// administrator, else for the current user.
        /// </summary>
        public static void InstallPublisherCertificateExplicit(bool showMessages)
        {
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(typeof(FirewallHelper).Assembly.Location));
            }
            catch (Exception)
            {
                if (showMessages) Tell("Dieses Programm ist nicht digital signiert; es gibt kein Herausgeber-Zertifikat.", true);
                return;
            }
            var location = IsAdministrator() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            try
            {
                foreach (var name in new[] { StoreName.TrustedPublisher, StoreName.Root })
                {
                    using (var store = new X509Store(name, location))
                    {
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(cert);
                    }
                }
                if (showMessages) Tell($"Dem Herausgeber „{cert.GetNameInfo(X509NameType.SimpleName, false)}“ wird auf diesem PC jetzt vertraut.", false);
            }
            catch (Exception ex)
            {
                if (showMessages) Tell("Das Zertifikat konnte nicht installiert werden: " + ex.Message, true);
            }
        }

        private static string AddRuleArgs => $"add rule name=\"{RuleName}\" dir=in action=allow protocol=UDP localport={UdpPort}";

        /// <summary>
        /// Runs "netsh advfirewall firewall ..." hidden, elevated through "runas" when asked;
        /// returns its exit code, or -1 when it could not run (UAC refused).
        /// </summary>
        private static int Netsh(string args, bool elevate)
        {
            var info = new ProcessStartInfo("netsh", "advfirewall firewall " + args) { CreateNoWindow = true, UseShellExecute = elevate, WindowStyle = ProcessWindowStyle.Hidden };
            if (elevate) info.Verb = "runas";
            try
            {
                using (var process = Process.Start(info))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Win32Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Kept apart so the methods above don't load WPF until a message is shown.
        /// </summary>
        private static void Tell(string text, bool warning)
        {
            MessageBox.Show(text, "Helpdesk Support", MessageBoxButton.OK, warning ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}
