/*
 * Shows the customer's side of a chat as a list of coloured bubbles with a text box and a send
 * button under it. Typed text goes out through the callback given to the constructor and is echoed
 * locally as the customer's own bubble. Incoming lines arrive through AddMessage. The window hides
 * instead of closing, so the same object and its history survive until ClearHistory empties them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace HelpdeskClient
{
    /// <summary>
    /// The customer's chat with the supporter, built in code in MainWindow's look. Closing only
    /// hides it, so MainWindow keeps one instance.
    /// </summary>
    public class CustomerChatWindow : Window
    {
        /// <summary>
        /// Receives each trimmed, non-blank outgoing message before it is shown.
        /// </summary>
        private readonly Action<string> _onSend;
        private readonly StackPanel _history = new StackPanel();
        private readonly ScrollViewer _scroll;
        private readonly TextBox _input;

        public CustomerChatWindow(Action<string> onSend)
        {
            _onSend = onSend;
            Title = "Live-Chat mit Supporter";
            Width = 400;
            Height = 480;
            Background = MainWindow.BrushFromHex("#0F172A");
            FontFamily = new FontFamily("Segoe UI");

            // The input row is docked to the bottom and added first, so the message card, added
            // last, fills the rest of the DockPanel.
            var layout = new DockPanel { Margin = new Thickness(14) };
            var inputRow = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            DockPanel.SetDock(inputRow, Dock.Bottom);
            var sendBtn = MainWindow.CreatePrimaryButton("Senden", Send);
            sendBtn.Margin = new Thickness(8, 0, 0, 0);
            // The button is docked right and added before the text box, so the text box takes the
            // remaining width of the row.
            DockPanel.SetDock(sendBtn, Dock.Right);
            _input = new TextBox { FontSize = 13, Padding = new Thickness(8, 6, 8, 6), Background = MainWindow.BrushFromHex("#1E293B"), Foreground = Brushes.White, BorderBrush = MainWindow.BrushFromHex("#334155"), CaretBrush = Brushes.White, VerticalContentAlignment = VerticalAlignment.Center };
            // Only Enter sends; other keys reach the text box as usual.
            _input.KeyDown += (s, e) => { if (e.Key == Key.Enter) Send(); };
            inputRow.Children.Add(sendBtn);
            inputRow.Children.Add(_input);
            layout.Children.Add(inputRow);

            var card = MainWindow.CreateCardBorder();
            card.Padding = new Thickness(10);
            _scroll = new ScrollViewer { Content = _history, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            card.Child = _scroll;
            layout.Children.Add(card);
            Content = layout;

            // Cancelling the close and hiding keeps the controls and the bubbles alive, so the
            // window can be shown again with its history intact.
            Closing += (s, e) => { e.Cancel = true; Hide(); };
        }

        /// <summary>
        /// Hands non-blank input to the core and shows it as the customer's own message.
        /// </summary>
        private void Send()
        {
            string text = _input.Text.Trim();
            if (text.Length == 0) return;
            _input.Clear();
            // The callback runs before the echo, so if it throws, the text is already cleared but
            // no bubble appears.
            _onSend(text);
            AddMessage("Sie", text, true);
        }

        /// <summary>
        /// Own messages sit right in blue, the supporter's left in grey.
        /// </summary>
        public void AddMessage(string sender, string message, bool isOwn)
        {
            var lines = new StackPanel();
            // The time comes from the local clock when the bubble is added, not from when the
            // message was sent.
            lines.Children.Add(new TextBlock { Text = $"{sender} • {DateTime.Now:HH:mm}", FontSize = 10.5, Foreground = MainWindow.BrushFromHex("#CBD5E1") });
            lines.Children.Add(new TextBlock { Text = message, FontSize = 13, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
            // The 40-unit margin on the opposite side keeps a bubble from spanning the full width.
            // Because the method touches WPF controls, it must run on the window's UI thread.
            _history.Children.Add(new Border
            {
                Child = lines,
                Background = MainWindow.BrushFromHex(isOwn ? "#2563EB" : "#334155"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(isOwn ? 40 : 0, 0, isOwn ? 0 : 40, 8),
                HorizontalAlignment = isOwn ? HorizontalAlignment.Right : HorizontalAlignment.Left
            });
            // Scrolls to the newest bubble after each addition.
            _scroll.ScrollToEnd();
        }

        /// <summary>
        /// Removes every bubble but leaves the window and its input as they are.
        /// </summary>
        public void ClearHistory()
        {
            _history.Children.Clear();
        }
    }
}
