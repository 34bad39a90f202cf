/*
 * Modal dialog for choosing a date and a typed time. SelectedDateTime is set only when OK is
 * pressed with valid input.
 */
using System.Globalization;
using System.Windows;

namespace RemoteVault.Desktop.WPF.Views;

public partial class TimestampPickerDialog : Window
{
    public DateTime? SelectedDateTime { get; private set; }

    public TimestampPickerDialog()
    {
        InitializeComponent();
        // Today is preselected, so often only the time needs typing.
        DateBox.SelectedDate = DateTime.Today;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        if (DateBox.SelectedDate is not { } date
            || !TimeSpan.TryParseExact(TimeBox.Text.Trim(), [@"hh\:mm", @"hh\:mm\:ss"], CultureInfo.InvariantCulture, out var time))
        {
            ValidationText.Text = "Choose a date and enter a time such as 14:30.";
            ValidationText.Visibility = Visibility.Visible;
            return;
        }

        // Date is used to drop any time part of the picked date before the typed time is added.
        SelectedDateTime = date.Date + time;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // Closes with false; SelectedDateTime stays null.
        DialogResult = false;
    }
}
