/*
 * Builds the customer's main window entirely in code and binds it to one HelpdeskCore instance.
 * The constructor lays out the header, the credentials card, the status card, the consent checkbox
 * and the action buttons. It then subscribes to core events, and every handler that touches a
 * control goes through Dispatcher.BeginInvoke first. A Windows Forms tray icon repeats the main
 * actions, so the process stays usable while the window is hidden. The Loaded handler starts the
 * firewall and update checks in the background. Every exit path ends in ShutdownApplication, and
 * the static helpers at the end build the shared cards, buttons and frozen brushes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;

namespace HelpdeskClient
{
    /// <summary>
    /// The window is never really closed and reopened: closing it, the exit button, the tray
    /// "Beenden" item and a successful update all end the whole process through
    /// ShutdownApplication.
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Supplies the credentials, status and chat events, the HTTP client and the runtime paths;
        /// ShutdownApplication disposes it before the process exits.
        /// </summary>
        private readonly HelpdeskCore _core;
        /// <summary>
        /// Filled from the core when the window is built, then rewritten only by the
        /// CredentialsChanged handler on the UI thread.
        /// </summary>
        private readonly TextBlock _idText;
        private readonly TextBlock _pinText;
        /// <summary>
        /// OnCoreStatusChanged always recolours these two together from the same hex value.
        /// </summary>
        private readonly TextBlock _statusText;
        private readonly Ellipse _statusDot;
        private Button _firewallBtn;
        private Button _chatBtn;
        private Button _updateBtn;
        
        /// <summary>
        /// Created once and only shown or hidden afterwards; SessionEnded clears its history
        /// instead of replacing it.
        /// </summary>
        private CustomerChatWindow _chatWindow;
        /// <summary>
        /// Null until the background check reports an available update, and set only on the UI
        /// thread; while it is null, the update button ignores clicks.
        /// </summary>
        private SelfUpdateHelper.UpdateCheckResult _pendingUpdate;
        /// <summary>
        /// Becomes null once ShutdownApplication has disposed it, which is why every later use goes
        /// through "?.".
        /// </summary>
        private System.Windows.Forms.NotifyIcon _trayIcon;

        /// <summary>
        /// Remembers the last connection state so each connect or disconnect balloon appears only
        /// once per transition, not on every status message.
        /// </summary>
        private bool _wasConnected = false;
        /// <summary>
        /// Several paths can reach ShutdownApplication, for example the Closing event after the
        /// exit button; this flag makes every call after the first return at once.
        /// </summary>
        private bool _isShuttingDown = false;

        /// <summary>
        /// When startInTray is true, the window is hidden inside the Loaded handler, so the
        /// background checks there still start after the window has been shown.
        /// </summary>
        public MainWindow(HelpdeskCore core, bool startInTray)
        {
            _core = core;

            Title = "Helpdesk Support Modul";
            Width = 468;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BrushFromHex("#0F172A");
            Foreground = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            
            try
            {
                // Uses the executable's own associated icon; any failure is swallowed and WPF's
                // default window icon stays.
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (icon != null)
                {
                    // Converts the Win32 icon handle into a BitmapSource that a WPF window can
                    // use.
                    this.Icon = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
            }
            catch { }

            // The tray icon is created visible here, before the window has ever been shown.
            SetupTrayIcon();

            // Typed messages go straight to the core; the window exists before the chat button and
            // the ChatMessageReceived handler are wired, so both find it.
            _chatWindow = new CustomerChatWindow((msg) =>
            {
                _core.SendChatMessage(msg);
            });

            var layout = new StackPanel { Margin = new Thickness(26, 18, 26, 18) };
            
            var headerStack = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            var title = new TextBlock { Text = "Bereit für Verbindung", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = BrushFromHex("#F8FAFC"), HorizontalAlignment = HorizontalAlignment.Center };
            var subtitle = new TextBlock { Text = "Portables Fernwartungs-Modul • E2E AES-256 UDP & HTTPS", FontSize = 12, Foreground = BrushFromHex("#94A3B8"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
            headerStack.Children.Add(title);
            headerStack.Children.Add(subtitle);
            layout.Children.Add(headerStack);

            var card = CreateCardBorder();
            card.Margin = new Thickness(0, 0, 0, 14);
            var cardLayout = new StackPanel();

            var gridHeader = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            gridHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var lblAccess = new TextBlock { Text = "IHRE ZUGANGSDATEN", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = BrushFromHex("#94A3B8"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(lblAccess, 0);
            gridHeader.Children.Add(lblAccess);
            // Copies ID and PIN together as one line; the ID and PIN labels below copy each value
            // on its own.
            var btnCopy = CreateSecondaryButton("Kopieren", () => HelpdeskCore.SetWindowsClipboardText($"Kunden-ID: {_core.FormattedDeviceId} | PIN: {_core.Pin}"));
            Grid.SetColumn(btnCopy, 1);
            gridHeader.Children.Add(btnCopy);
            cardLayout.Children.Add(gridHeader);

            var gridId = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            gridId.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gridId.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lblId = new TextBlock { Text = "Kunden-ID:", FontSize = 15, Foreground = BrushFromHex("#CBD5E1"), VerticalAlignment = VerticalAlignment.Center };
            _idText = new TextBlock { Text = _core.FormattedDeviceId, FontFamily = new FontFamily("Consolas"), FontSize = 22, FontWeight = FontWeights.Bold, Foreground = BrushFromHex("#38BDF8"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = "Klicken, um nur die Kunden-ID zu kopieren" };
            _idText.MouseLeftButtonUp += (s, e) => HelpdeskCore.SetWindowsClipboardText(_core.FormattedDeviceId);
            Grid.SetColumn(lblId, 0);
            Grid.SetColumn(_idText, 1);
            gridId.Children.Add(lblId);
            gridId.Children.Add(_idText);
            cardLayout.Children.Add(gridId);

            var separator = new Border { Height = 1, Background = BrushFromHex("#334155"), Margin = new Thickness(0, 2, 0, 12) };
            cardLayout.Children.Add(separator);

            var gridPw = new Grid();
            gridPw.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            gridPw.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridPw.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var lblPw = new TextBlock { Text = "Passwort / PIN:", FontSize = 15, Foreground = BrushFromHex("#CBD5E1"), VerticalAlignment = VerticalAlignment.Center };
            _pinText = new TextBlock { Text = _core.Pin, FontFamily = new FontFamily("Consolas"), FontSize = 22, FontWeight = FontWeights.Bold, Foreground = BrushFromHex("#F8FAFC"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), Cursor = Cursors.Hand, ToolTip = "Klicken, um nur das Passwort (PIN) zu kopieren" };
            _pinText.MouseLeftButtonUp += (s, e) => HelpdeskCore.SetWindowsClipboardText(_core.Pin);
            // This handler never writes _pinText; the labels change only when the core raises
            // CredentialsChanged, which the handler further down applies.
            var btnNewPin = CreateSecondaryButton("Neu", async () => { _core.GenerateNewCredentials(false); await _core.ReRegisterAsync(); });
            Grid.SetColumn(lblPw, 0);
            Grid.SetColumn(_pinText, 1);
            Grid.SetColumn(btnNewPin, 2);
            gridPw.Children.Add(lblPw);
            gridPw.Children.Add(_pinText);
            gridPw.Children.Add(btnNewPin);
            cardLayout.Children.Add(gridPw);

            card.Child = cardLayout;
            layout.Children.Add(card);

            var statusCard = CreateCardBorder();
            statusCard.Padding = new Thickness(16, 12, 16, 12);
            statusCard.Margin = new Thickness(0, 0, 0, 12);
            var statusStack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The starting grey matches what OnCoreStatusChanged uses for the waiting text, so the
            // first status event causes no visible jump.
            _statusDot = new Ellipse { Width = 10, Height = 10, Fill = BrushFromHex("#64748b"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            _statusText = new TextBlock { Text = "Warte auf eingehende Verbindung...", FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = BrushFromHex("#94A3B8"), VerticalAlignment = VerticalAlignment.Center };
            statusStack.Children.Add(_statusDot);
            statusStack.Children.Add(_statusText);
            statusCard.Child = statusStack;
            layout.Children.Add(statusCard);

            // IsChecked is set in the initializer before the Checked and Unchecked handlers are
            // attached, so building the window does not call SetRequireConsentAsync.
            var requireConsentCheck = new CheckBox
            {
                Content = "Vor Verbindung um Zustimmung fragen („Anklopfen“)",
                IsChecked = _core.RequireConsent,
                Foreground = BrushFromHex("#CBD5E1"),
                FontSize = 12.5,
                Margin = new Thickness(4, 0, 4, 12),
                Cursor = Cursors.Hand
            };
            requireConsentCheck.Checked += async (s, e) => await _core.SetRequireConsentAsync(true);
            requireConsentCheck.Unchecked += async (s, e) => await _core.SetRequireConsentAsync(false);
            layout.Children.Add(requireConsentCheck);

            // The button stays collapsed until the update check succeeds. It disables itself while
            // downloading, so a second click cannot start a parallel download. If the download or
            // signature check fails, it restores its text and enables itself again.
            _updateBtn = CreatePrimaryButton("⬆️ Neues Update verfügbar – Jetzt installieren", async () =>
            {
                if (_pendingUpdate == null || string.IsNullOrEmpty(_pendingUpdate.ExeUrl)) return;
                _updateBtn.IsEnabled = false;
                _updateBtn.Content = "Prüfe digitale Signatur & aktualisiere...";

                bool ok = await SelfUpdateHelper.DownloadVerifyAndApplyAsync(_core.Http, _pendingUpdate.ExeUrl, _core.RuntimeDir);
                // Passing false skips the firewall-closed notice; the process exits, so no code
                // after this call runs.
                if (ok) ShutdownApplication(false);
                else
                {
                    _updateBtn.IsEnabled = true;
                    _updateBtn.Content = "⬆️ Neues Update verfügbar – Jetzt installieren";
                    MessageBox.Show("Das Update konnte nicht geladen oder seine digitale Herausgeber-Signatur nicht verifiziert werden.", "Update-Sicherheitshinweis", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
            // Replaces the template CreatePrimaryButton applied, so this button uses its own
            // normal and hover colours.
            ApplyRoundedButtonTemplate(_updateBtn, "#059669", "#047857");
            _updateBtn.Margin = new Thickness(0, 0, 0, 10);
            _updateBtn.Visibility = Visibility.Collapsed;
            layout.Children.Add(_updateBtn);

            _chatBtn = CreateOutlineButton("💬 Live-Chat mit Supporter öffnen", () =>
            {
                if (_chatWindow != null)
                {
                    _chatWindow.Show();
                    _chatWindow.Activate();
                }
            });
            _chatBtn.Margin = new Thickness(0, 0, 0, 8);
            layout.Children.Add(_chatBtn);

            _firewallBtn = CreateOutlineButton("🛡️ Vollzugriff & UDP-Port prüfen", () =>
            {
                // Passes this window as owner for the prompt, then relabels the button to match
                // the rule state that results.
                FirewallHelper.RequestFirewallPortWithPrompt(this, true);
                RefreshFirewallButtonState();
            });
            _firewallBtn.Margin = new Thickness(0, 0, 0, 8);
            layout.Children.Add(_firewallBtn);

            var btnMinimize = CreateOutlineButton("In den System-Tray minimieren (Hintergrundbetrieb)", () =>
            {
                // Only hides the window; the core, the event handlers and the tray icon keep
                // running.
                Hide();
                _trayIcon?.ShowBalloonTip(2500, "Helpdesk Support", "Läuft im Hintergrund weiter. Doppelklick auf das Tray-Icon zum Öffnen.", System.Windows.Forms.ToolTipIcon.Info);
            });
            btnMinimize.Margin = new Thickness(0, 0, 0, 10);
            layout.Children.Add(btnMinimize);

            var btnExit = CreatePrimaryButton("Sitzung beenden und schließen", () => ShutdownApplication(true));
            layout.Children.Add(btnExit);

            var footer = new TextBlock { Text = "🔒 E2E-verschlüsselter UDP-Stream + 256-Bit HTTPS • Portabel", FontSize = 11, Foreground = BrushFromHex("#64748B"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
            layout.Children.Add(footer);

            Content = layout;

            // Subscriptions come after the layout, because the handlers write to controls that
            // must already exist.
            _core.StatusChanged += OnCoreStatusChanged;
            _core.CredentialsChanged += (id, pin) => { Dispatcher.BeginInvoke(new Action(() => { _idText.Text = id; _pinText.Text = pin; })); };
            // The core awaits the Task this returns. A TaskCompletionSource connects that Task to
            // a modal dialog posted onto the UI thread, so the calling thread does not block while
            // the customer decides.
            _core.ConsentRequested = () =>
            {
                var tcs = new TaskCompletionSource<bool>();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var dialog = new ConsentApprovalDialog();
                        // Sets the owner only while the main window is visible; in tray mode the
                        // dialog opens without an owner.
                        if (this.IsVisible) dialog.Owner = this;
                        dialog.ShowDialog();
                        // TrySetResult cannot throw if the Task is already complete; any exception
                        // while showing the dialog produces a refusal (false) instead of leaving
                        // the core waiting.
                        tcs.TrySetResult(dialog.Approved);
                    }
                    catch 
                    { 
                        tcs.TrySetResult(false); 
                    }
                }));
                return tcs.Task;
            };

            _core.ChatMessageReceived += (sender, msg) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_chatWindow != null)
                    {
                        // false marks the message as coming from the other side; a hidden chat
                        // window is shown and brought to the front on every incoming message.
                        _chatWindow.AddMessage(sender, msg, false);
                        if (!_chatWindow.IsVisible) _chatWindow.Show();
                        _chatWindow.Activate();
                    }
                }));
            };

            _core.SessionEnded += () =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_chatWindow != null)
                    {
                        // Clearing the history means the next session starts with an empty chat
                        // window.
                        _chatWindow.ClearHistory();
                        _chatWindow.Hide();
                    }
                }));
            };

            // Closing the window by its title bar ends the application; it does not minimize to
            // the tray.
            Closing += (s, e) => ShutdownApplication(true);

            Loaded += (s, e) =>
            {
                if (startInTray) Hide();

                // The silent firewall setup runs on a pool thread, and only the relabelling of the
                // button goes back to the UI thread.
                _ = Task.Run(() =>
                {
                    FirewallHelper.EnsureFirewallRuleSilent();
                    Dispatcher.BeginInvoke(new Action(RefreshFirewallButtonState));
                });

                _ = Task.Run(async () =>
                {
                    // Does nothing visible unless a result comes back with IsUpdateAvailable set;
                    // the task is discarded, so its errors never reach the window.
                    var upd = await SelfUpdateHelper.CheckForUpdateAsync(_core.Http, _core.ApiBaseUrl, 35);
                    if (upd != null && upd.IsUpdateAvailable)
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            _pendingUpdate = upd;
                            // When ServerVersion is empty, a fixed fallback string appears in the
                            // label in its place.
                            _updateBtn.Content = $"⬆️ Update v{(string.IsNullOrEmpty(upd.ServerVersion) ? "4.0" : upd.ServerVersion)} (Build {upd.RemoteBuild}) verfügbar – Jetzt aktualisieren";
                            _updateBtn.Visibility = Visibility.Visible;
                        }));
                    }
                });
            };
        }

        /// <summary>
        /// Touches the button, so it must run on the UI thread; every caller dispatches to it or
        /// already runs there. It shows three states: rule present and running as admin, rule
        /// present only, or no rule (shown in a warning colour). Example: rule configured without
        /// admin rights takes the second branch.
        /// </summary>
        private void RefreshFirewallButtonState()
        {
            if (_firewallBtn == null) return;
            bool portOk = FirewallHelper.IsPortRuleConfigured();
            bool isAdmin = FirewallHelper.IsAdministrator();

            if (portOk && isAdmin)
            {
                _firewallBtn.Content = $"✅ Vollzugriff (Admin) & UDP-Port {_core.ActiveUdpPort} aktiv";
                _firewallBtn.Foreground = BrushFromHex("#4ADE80");
            }
            else if (portOk)
            {
                _firewallBtn.Content = $"✅ UDP-Port {_core.ActiveUdpPort} aktiv (Windows-Firewall freigegeben)";
                _firewallBtn.Foreground = BrushFromHex("#4ADE80");
            }
            else
            {
                _firewallBtn.Content = $"🛡️ UDP-Port {_core.ActiveUdpPort} in Windows-Firewall freigeben";
                _firewallBtn.Foreground = BrushFromHex("#FBBF24");
            }
        }

        /// <summary>
        /// Menu and double-click events arrive from Windows Forms; items that touch WPF windows or
        /// state post their work through the Dispatcher.
        /// </summary>
        private void SetupTrayIcon()
        {
            _trayIcon = new System.Windows.Forms.NotifyIcon { Text = "Helpdesk Support Modul", Visible = true };
            try
            {
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
                if (icon != null) _trayIcon.Icon = icon;
            }
            catch { _trayIcon.Icon = System.Drawing.SystemIcons.Shield; }

            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            contextMenu.Items.Add("Fenster anzeigen", null, (s, e) => Dispatcher.BeginInvoke(new Action(ShowMainWindow)));
            contextMenu.Items.Add("UDP-Port in Firewall freigeben", null, (s, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                FirewallHelper.RequestFirewallPortWithPrompt(this, true);
                RefreshFirewallButtonState();
            })));
            contextMenu.Items.Add("Herausgeber-Zertifikat auf diesem PC vertrauen", null, (s, e) => 
                Dispatcher.BeginInvoke(new Action(() => FirewallHelper.InstallPublisherCertificateExplicit(true))));
            // These two items read the credentials directly in the menu handler rather than
            // through the Dispatcher.
            contextMenu.Items.Add("Zugangsdaten anzeigen", null, (s, e) => 
                MessageBox.Show($"Kunden-ID: {_core.FormattedDeviceId}\nPasswort / PIN: {_core.Pin}", "Ihre Zugangsdaten", MessageBoxButton.OK, MessageBoxImage.Information));
            contextMenu.Items.Add("Zugangsdaten kopieren", null, (s, e) => HelpdeskCore.SetWindowsClipboardText($"Kunden-ID: {_core.FormattedDeviceId} | PIN: {_core.Pin}"));
            contextMenu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            contextMenu.Items.Add("Beenden", null, (s, e) => Dispatcher.BeginInvoke(new Action(() => ShutdownApplication(true))));
            
            _trayIcon.ContextMenuStrip = contextMenu;
            _trayIcon.DoubleClick += (s, e) => Dispatcher.BeginInvoke(new Action(ShowMainWindow));
        }

        /// <summary>
        /// Restores a minimized window to Normal before activating it, because Show alone would
        /// leave it minimized.
        /// </summary>
        private void ShowMainWindow()
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Status is recognised by its text. The exact waiting string keeps the text grey while the
        /// dot takes the given colour, and any text starting with "Verbunden" counts as connected.
        /// Example: "Verbunden …" after waiting sets _wasConnected and shows a single balloon; the
        /// waiting text that follows clears it and shows the end balloon.
        /// </summary>
        private void OnCoreStatusChanged(string text, string hexColor)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _statusText.Text = text;
                var b = BrushFromHex(hexColor);
                _statusDot.Fill = b;
                _statusText.Foreground = text == "Warte auf eingehende Verbindung..." ? BrushFromHex("#94A3B8") : b;

                if (text.StartsWith("Verbunden"))
                {
                    if (!_wasConnected)
                    {
                        _wasConnected = true;
                        _trayIcon?.ShowBalloonTip(3000, "Helpdesk Support", "Ein Supporter hat sich verbunden.", System.Windows.Forms.ToolTipIcon.Info);
                    }
                }
                else if (text == "Warte auf eingehende Verbindung...")
                {
                    if (_wasConnected)
                    {
                        _wasConnected = false;
                        _trayIcon?.ShowBalloonTip(3000, "Helpdesk Support", "Die Verbindung wurde beendet.", System.Windows.Forms.ToolTipIcon.Info);
                    }
                }
            }));
        }

        /// <summary>
        /// Order matters: the tray icon is removed first so it does not stay in the notification
        /// area, then the window is hidden and the core disposed before the firewall rule is
        /// removed.
        /// </summary>
        private void ShutdownApplication(bool showNotification = true)
        {
            if (_isShuttingDown) return;
            _isShuttingDown = true;

            try
            {
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.Dispose();
                    _trayIcon = null;
                }
            }
            catch { }

            try { Hide(); } catch { }
            try { _core.Dispose(); } catch { }

            // Read before RemoveFirewallRuleSilent, because once the rule is removed
            // IsPortRuleConfigured would no longer report it and the notice could never appear.
            bool wasAdmin = FirewallHelper.IsAdministrator() && FirewallHelper.IsPortRuleConfigured();
            FirewallHelper.RemoveFirewallRuleSilent();
            PortableLogger.Info("Programm beendet.");

            if (showNotification && wasAdmin)
                FirewallHelper.ShowFirewallClosedNotification();

            // Ends the process directly, taking the chat window and any pending background tasks
            // with it.
            Environment.Exit(0);
        }

        /// <summary>
        /// Builds the shared rounded card look used by the credentials and status blocks; callers
        /// override margin or padding afterwards.
        /// </summary>
        internal static Border CreateCardBorder()
        {
            return new Border
            {
                Background = BrushFromHex("#1E293B"),
                BorderBrush = BrushFromHex("#334155"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(20, 18, 20, 18),
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 14, ShadowDepth = 2, Opacity = 0.25 }
            };
        }

        /// <summary>
        /// All three button factories set their colours and padding first and apply the template
        /// last, because ApplyRoundedButtonTemplate reads those values from the button.
        /// </summary>
        internal static Button CreatePrimaryButton(string text, Action onClick)
        {
            var btn = new Button
            {
                Content = text,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                Background = BrushFromHex("#2563EB"),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(16, 11, 16, 11),
                Cursor = Cursors.Hand
            };
            ApplyRoundedButtonTemplate(btn, "#2563EB", "#1D4ED8");
            // The click handler calls onClick directly; an async lambda passed here runs without
            // being awaited.
            btn.Click += (s, e) => onClick();
            return btn;
        }

        internal static Button CreateOutlineButton(string text, Action onClick)
        {
            var btn = new Button
            {
                Content = text,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = BrushFromHex("#CBD5E1"),
                Background = BrushFromHex("#1E293B"),
                BorderBrush = BrushFromHex("#334155"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 8, 12, 8),
                Cursor = Cursors.Hand
            };
            ApplyRoundedButtonTemplate(btn, "#1E293B", "#334155");
            btn.Click += (s, e) => onClick();
            return btn;
        }

        internal static Button CreateSecondaryButton(string text, Action onClick)
        {
            var btn = new Button
            {
                Content = text,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = BrushFromHex("#E2E8F0"),
                Background = BrushFromHex("#334155"),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(10, 4, 10, 4),
                Cursor = Cursors.Hand
            };
            ApplyRoundedButtonTemplate(btn, "#334155", "#475569");
            btn.Click += (s, e) => onClick();
            return btn;
        }

        /// <summary>
        /// Replaces the default button chrome with a rounded Border around a centred
        /// ContentPresenter. Border brush, thickness and padding are copied from the button when
        /// this runs, so later changes to those properties do not reach the template. The hover
        /// trigger finds the Border by its name "border".
        /// </summary>
        internal static void ApplyRoundedButtonTemplate(Button btn, string normalHex, string hoverHex)
        {
            var template = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.Name = "border";
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetValue(Border.BackgroundProperty, BrushFromHex(normalHex));
            borderFactory.SetValue(Border.BorderBrushProperty, btn.BorderBrush);
            borderFactory.SetValue(Border.BorderThicknessProperty, btn.BorderThickness);
            borderFactory.SetValue(Border.PaddingProperty, btn.Padding);

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentPresenter);

            template.VisualTree = borderFactory;
            var trigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty, BrushFromHex(hoverHex), "border"));
            template.Triggers.Add(trigger);
            btn.Template = template;
        }

        internal static SolidColorBrush BrushFromHex(string hex)
        {
            // ConvertFromString accepts "#RRGGBB" forms such as "#2563EB" and throws on text it
            // cannot parse. Freezing makes the brush immutable, which lets one brush instance be
            // shared between controls.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
    }
}
