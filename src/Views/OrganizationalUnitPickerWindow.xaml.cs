/*
 * A dialog for choosing an organizational unit from a tree. The view model loads the tree when the
 * window opens and fills in children as nodes expand. On OK, the selected node's distinguished
 * name is exposed as SelectedOrganizationalUnitPath.
 */
using System.Windows;
using System.Windows.Controls;
using ADTermPro.Services;
using ADTermPro.ViewModels;
using Node = ADTermPro.ViewModels.OrganizationalUnitPickerViewModel.OrganizationalUnitPickerNodeViewModel;

namespace ADTermPro.Views;

public partial class OrganizationalUnitPickerWindow : Window
{
    private readonly OrganizationalUnitPickerViewModel _viewModel;

    public OrganizationalUnitPickerWindow(string currentPath)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowThemeService.ApplyTitleBarTheme(this, LocalAppSettings.GetTheme());
        _viewModel = new OrganizationalUnitPickerViewModel(currentPath);
        DataContext = _viewModel;
        Loaded += async (_, _) => await _viewModel.LoadAsync();
    }

    public string SelectedOrganizationalUnitPath { get; private set; } = string.Empty;

    private async void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
    {
        // Expanded bubbles up through nested items, so the original source identifies the item
        // that was actually opened.
        if ((e.OriginalSource as TreeViewItem)?.DataContext is not Node node)
        {
            return;
        }

        try
        {
            await _viewModel.EnsureChildrenLoadedAsync(node);
        }
        catch (Exception)
        {
            // The placeholder child stays in place; the user can collapse and expand again to retry.
        }
    }

    private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        _viewModel.SelectedNode = e.NewValue as Node;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // OK does nothing until the view model allows a selection and a node is chosen.
        if (!_viewModel.CanSelect || _viewModel.SelectedNode is null)
        {
            return;
        }

        SelectedOrganizationalUnitPath = _viewModel.SelectedNode.DistinguishedName;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
