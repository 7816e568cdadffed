/*
 * A modal dialog collects a license key and closes with a true DialogResult only once
 * LicenseValidator.ValidateAsync accepts it. While the check runs, the OK button and the text box
 * are disabled, and the finally block enables them again whatever the outcome. A rejected key
 * clears the box, refocuses it and shows the message returned by the validator. Cancel closes the
 * dialog with a false result.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace Sovereign.Installer;

/// <summary>
/// Interaction logic for KeyPromptWindow.xaml
/// </summary>
public partial class KeyPromptWindow : Window
{
    /// <summary>
    /// Returns the raw, untrimmed box text, while validation uses the trimmed value; read it only
    /// after a true dialog result, because a failed check clears the box.
    /// </summary>
    public string LicenseKey => KeyBox.Text;

    public KeyPromptWindow()
    {
        InitializeComponent();
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            MessageBox.Show("Please enter a license key.", "License Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The handler takes its button from sender, so the re-enable in finally targets whichever
        // button raised the click.
        var okButton = sender as Button;
        if (okButton != null) okButton.IsEnabled = false;
        KeyBox.IsEnabled = false;

        try
        {
            var (isValid, msg) = await LicenseValidator.ValidateAsync(key);
            if (isValid)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                MessageBox.Show(msg, "License Error", MessageBoxButton.OK, MessageBoxImage.Error);
                KeyBox.Clear();
                KeyBox.Focus();
            }
        }
        finally
        {
            if (okButton != null) okButton.IsEnabled = true;
            KeyBox.IsEnabled = true;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
