/*
 * Builds a fixed-width, always-on-top consent window entirely in code, reusing MainWindow's
 * colours, card and button helpers. Its one result is Approved, which the owner reads after the
 * window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace HelpdeskClient
{
    /// <summary>
    /// Asks whether a supporter may connect; Approved stays false unless "Zulassen" is clicked.
    /// </summary>
    public class ConsentApprovalDialog : Window
    {
        public bool Approved { get; private set; }

        public ConsentApprovalDialog()
        {
            Title = "Verbindungsanfrage";
            Width = 420;
            // The width stays at 420 while the height follows the wrapped text and the button row.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            Background = MainWindow.BrushFromHex("#0F172A");
            FontFamily = new FontFamily("Segoe UI");

            var layout = new StackPanel { Margin = new Thickness(22) };
            var card = MainWindow.CreateCardBorder();
            card.Child = new TextBlock { Text = "Ein Supporter möchte sich mit diesem PC verbinden.\nMöchten Sie die Verbindung zulassen?", FontSize = 14, Foreground = MainWindow.BrushFromHex("#F8FAFC"), TextWrapping = TextWrapping.Wrap };
            layout.Children.Add(card);

            var buttons = new UniformGrid { Columns = 2, Margin = new Thickness(0, 14, 0, 0) };
            // Approved is set before Close, so code waiting on the closed window already sees
            // true.
            var allow = MainWindow.CreatePrimaryButton("Zulassen", () => { Approved = true; Close(); });
            allow.Margin = new Thickness(0, 0, 6, 0);
            // Refusing only closes, and closing from the title bar does the same, so in both cases
            // Approved keeps its default false.
            var refuse = MainWindow.CreateOutlineButton("Ablehnen", Close);
            refuse.Margin = new Thickness(6, 0, 0, 0);
            buttons.Children.Add(allow);
            buttons.Children.Add(refuse);
            layout.Children.Add(buttons);
            Content = layout;
        }
    }
}
