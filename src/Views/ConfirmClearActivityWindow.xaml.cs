/*
 * Two-button yes/no dialog: Cancel closes with DialogResult false and Confirm closes with true,
 * which the caller reads from ShowDialog.
 */
using System.Windows;

namespace ADTermPro.Views;

public partial class ConfirmClearActivityWindow : Window
{
    public ConfirmClearActivityWindow()
    {
        InitializeComponent();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
