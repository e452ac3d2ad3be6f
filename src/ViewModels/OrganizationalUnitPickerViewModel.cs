/*
 * Backs a tree picker for directory organizational units. Root nodes come from the directory OU
 * service, and each node's children are fetched lazily when needed. LoadAsync fills TreeNodes and
 * sets a status message. When an initial path was given, it then preselects that path: first by
 * walking the ancestry chain built from the active profile's base DN, then by a depth-first search
 * that loads children as it goes. Changes to bound collections and properties go through the
 * captured dispatcher, while service calls resume off it with ConfigureAwait(false).
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using ADTermPro.Models;
using ADTermPro.Services;

namespace ADTermPro.ViewModels;

public sealed class OrganizationalUnitPickerViewModel : INotifyPropertyChanged
{
    private OrganizationalUnitPickerNodeViewModel? _selectedNode;
    private bool _isLoading;
    private readonly Dispatcher _dispatcher;
    private string _statusMessage = "Loading organizational units...";

    public OrganizationalUnitPickerViewModel(string? currentPath)
    {
        // Uses the application's dispatcher, or the constructing thread's dispatcher when
        // Application.Current is null, so all later UI updates target that thread.
        _dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        TreeNodes = new ObservableCollection<OrganizationalUnitPickerNodeViewModel>();
        // Null becomes an empty string, which LoadAsync treats as nothing to preselect.
        CurrentPath = currentPath ?? string.Empty;
    }

    public ObservableCollection<OrganizationalUnitPickerNodeViewModel> TreeNodes { get; }

    public string CurrentPath { get; }

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (_isLoading == value)
            {
                return;
            }

            _isLoading = value;
            OnPropertyChanged();
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (_statusMessage == value)
            {
                return;
            }

            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    public OrganizationalUnitPickerNodeViewModel? SelectedNode
    {
        get => _selectedNode;
        set
        {
            // The reference check means reassigning the same node raises nothing. SelectedPath and
            // CanSelect are computed from SelectedNode, so their change notifications are raised
            // here too.
            if (ReferenceEquals(_selectedNode, value))
            {
                return;
            }

            _selectedNode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedPath));
            OnPropertyChanged(nameof(CanSelect));
        }
    }

    /// <summary>
    /// Null and non-selectable nodes show the prompt text; only selectable nodes are converted to a
    /// friendly path.
    /// </summary>
    public string SelectedPath =>
        SelectedNode?.IsSelectable == true
            ? OrganizationalUnitDisplayService.ToFriendlyPath(SelectedNode.DistinguishedName)
            : "Select an OU to continue.";

    public bool CanSelect => SelectedNode?.IsSelectable == true;

    public event PropertyChangedEventHandler? PropertyChanged;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        await InvokeOnUiAsync(() =>
        {
            IsLoading = true;
            StatusMessage = "Loading organizational units...";
        }).ConfigureAwait(true);

        try
        {
            IReadOnlyList<OrganizationalUnitNode> nodes;
            try
            {
                // After this await the code may be on a pool thread, which is why every tree or
                // status change below is wrapped in InvokeOnUiAsync.
                nodes = await AppServiceFactory.DirectoryOuService.GetRootNodesAsync(ct).ConfigureAwait(false);
                await InvokeOnUiAsync(() =>
                {
                    // Clearing first means a repeated LoadAsync replaces the roots rather than
                    // appending to them.
                    TreeNodes.Clear();
                    foreach (var node in nodes)
                    {
                        TreeNodes.Add(new OrganizationalUnitPickerNodeViewModel(node));
                    }

                    // The status is empty once any root exists. With no roots, the message depends
                    // on whether the directory is online: online means no OUs were found, offline
                    // means they are unavailable.
                    StatusMessage = TreeNodes.Count > 0
                        ? string.Empty
                        : AppServiceFactory.IsDirectoryOnline
                            ? "No organizational units were found for the current directory connection."
                            : "Directory organizational units are unavailable. Check Settings and retry the directory connection.";
                }).ConfigureAwait(true);

                // Preselection runs inside the try, so an exception from lazy child loading during
                // the search lands in the catch and clears the whole tree.
                if (!string.IsNullOrWhiteSpace(CurrentPath))
                {
                    await SelectCurrentPathAsync(ct).ConfigureAwait(false);
                }
            }
            catch
            {
                // Any exception, cancellation included, empties the tree and shows a generic
                // message; nothing is rethrown to the caller.
                await InvokeOnUiAsync(() =>
                {
                    TreeNodes.Clear();
                    StatusMessage = "Directory organizational units could not be loaded.";
                }).ConfigureAwait(true);
            }
        }
        finally
        {
            // Runs on both success and failure, so IsLoading never stays true.
            await InvokeOnUiAsync(() => IsLoading = false).ConfigureAwait(true);
        }
    }

    public async Task EnsureChildrenLoadedAsync(OrganizationalUnitPickerNodeViewModel parentNode, CancellationToken ct = default)
    {
        // Placeholders have no distinguished name to query, and loaded nodes are skipped, so a
        // node's children are fetched once.
        if (parentNode == null || parentNode.IsPlaceholder || parentNode.IsLoaded)
        {
            return;
        }

        // Exceptions from the service are not caught here; they propagate to the caller.
        var children = await AppServiceFactory.DirectoryOuService.GetChildrenAsync(parentNode.DistinguishedName, ct).ConfigureAwait(false);

        await InvokeOnUiAsync(() =>
        {
            if (parentNode.HasPlaceholderChild)
            {
                parentNode.Children.Clear();
            }

            parentNode.SetChildren(children);
        }).ConfigureAwait(true);
    }

    private async Task SelectCurrentPathAsync(CancellationToken ct)
    {
        // Trimming lets the DN compare cleanly against the base DN and node names.
        var normalizedDn = CurrentPath?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalizedDn))
        {
            return;
        }

        // The targeted walk loads only the nodes along the path. It returns null when there is no
        // base DN, the DN lies outside the base, or a link is missing, and then the full search
        // runs.
        var node = await FindNodeByPathAsync(normalizedDn, ct).ConfigureAwait(false);
        node ??= await FindNodeByDnAsync(normalizedDn, ct).ConfigureAwait(false);
        if (node == null)
        {
            return;
        }

        await InvokeOnUiAsync(() => SelectedNode = node).ConfigureAwait(true);
    }

    private async Task<OrganizationalUnitPickerNodeViewModel?> FindNodeByPathAsync(string distinguishedName, CancellationToken ct)
    {
        // Without a base DN the ancestry chain cannot be anchored, so this search gives up.
        var baseDn = AppServiceFactory.ActiveDomainProfile?.DirectoryConnectionOptions?.BaseDn?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(baseDn))
        {
            return null;
        }

        var chain = BuildAncestryChain(distinguishedName, baseDn);
        if (chain.Count == 0)
        {
            return null;
        }

        // chain[0] is the level directly below the base DN, so it must match one of the root
        // nodes.
        var current = TreeNodes.FirstOrDefault(node =>
            string.Equals(node.DistinguishedName, chain[0], StringComparison.OrdinalIgnoreCase));
        if (current == null)
        {
            return null;
        }

        for (var i = 1; i < chain.Count; i++)
        {
            // Each link's children are loaded before the next link is searched for among them.
            await EnsureChildrenLoadedAsync(current, ct).ConfigureAwait(false);
            current = current.Children.FirstOrDefault(node =>
                string.Equals(node.DistinguishedName, chain[i], StringComparison.OrdinalIgnoreCase));
            if (current == null)
            {
                return null;
            }
        }

        return current;
    }

    private async Task<OrganizationalUnitPickerNodeViewModel?> FindNodeByDnAsync(string distinguishedName, CancellationToken ct)
    {
        // Roots are searched in order, and the first match wins.
        foreach (var node in TreeNodes)
        {
            var match = await FindNodeByDnAsync(node, distinguishedName, ct).ConfigureAwait(false);
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }

    private async Task<OrganizationalUnitPickerNodeViewModel?> FindNodeByDnAsync(
        OrganizationalUnitPickerNodeViewModel node,
        string distinguishedName,
        CancellationToken ct)
    {
        if (string.Equals(node.DistinguishedName, distinguishedName, StringComparison.OrdinalIgnoreCase))
        {
            return node;
        }

        // Nodes that report no children end the recursion without a service call.
        if (!node.HasChildren)
        {
            return null;
        }

        // Unlike the path walk, this can load the children of every branch it visits before
        // finding a match.
        await EnsureChildrenLoadedAsync(node, ct).ConfigureAwait(false);
        foreach (var child in node.Children)
        {
            var match = await FindNodeByDnAsync(child, distinguishedName, ct).ConfigureAwait(false);
            if (match != null)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// Example: with DN "OU=Team,OU=Sales,DC=example,DC=com" and base "DC=example,DC=com", it
    /// pushes the full DN, then "OU=Sales,DC=example,DC=com", and stops on reaching the base. The
    /// result is the Sales DN followed by the Team DN, top-down.
    /// </summary>
    private static IReadOnlyList<string> BuildAncestryChain(string distinguishedName, string baseDn)
    {
        var reversed = new Stack<string>();
        var current = distinguishedName?.Trim() ?? string.Empty;
        var normalizedBase = baseDn?.Trim() ?? string.Empty;

        while (!string.IsNullOrWhiteSpace(current) &&
               !string.Equals(current, normalizedBase, StringComparison.OrdinalIgnoreCase))
        {
            reversed.Push(current);
            current = GetParentDn(current);
        }

        // The loop also ends on an empty string when the DN is not under the base; that yields an
        // empty list. A DN equal to the base also yields an empty list.
        if (!string.Equals(current, normalizedBase, StringComparison.OrdinalIgnoreCase))
        {
            return new List<string>();
        }

        // Stack enumeration is last-in first-out, so the outermost ancestor comes first.
        return reversed.ToList();
    }

    private static string GetParentDn(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        // Drops the first RDN by cutting at the first comma, so "OU=A,DC=x" becomes "DC=x". A
        // missing or trailing comma gives an empty string, which ends BuildAncestryChain's loop.
        var commaIndex = distinguishedName.IndexOf(',');
        if (commaIndex < 0 || commaIndex + 1 >= distinguishedName.Length)
        {
            return string.Empty;
        }

        return distinguishedName[(commaIndex + 1)..].Trim();
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private Task InvokeOnUiAsync(Action action)
    {
        // Runs inline when already on the dispatcher thread. Otherwise the action is queued, and
        // the returned task completes after it runs.
        if (_dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return _dispatcher.InvokeAsync(action).Task;
    }

    public sealed class OrganizationalUnitPickerNodeViewModel : INotifyPropertyChanged
    {
        public OrganizationalUnitPickerNodeViewModel(OrganizationalUnitNode node, bool isPlaceholder = false)
        {
            Name = node.Name;
            DistinguishedName = node.DistinguishedName;
            IsSelectable = node.IsSelectable;
            HasChildren = node.HasChildren;
            IsPlaceholder = isPlaceholder;

            Children = new ObservableCollection<OrganizationalUnitPickerNodeViewModel>();
            // A node reporting children gets one placeholder child so the tree shows an expander
            // before any fetch. Placeholders never get their own, which keeps them from nesting.
            if (HasChildren && !IsPlaceholder)
            {
                Children.Add(CreatePlaceholder());
            }
        }

        public string Name { get; }

        public string DistinguishedName { get; }

        public bool IsSelectable { get; }

        public bool HasChildren { get; }

        public bool IsPlaceholder { get; }

        public bool IsLoaded { get; private set; }

        public ObservableCollection<OrganizationalUnitPickerNodeViewModel> Children { get; }

        /// <summary>
        /// True only while the sole child is the placeholder. After SetChildren, even a single real
        /// child makes this false.
        /// </summary>
        public bool HasPlaceholderChild =>
            Children.Count == 1 && Children[0].IsPlaceholder;

        public event PropertyChangedEventHandler? PropertyChanged;

        private static OrganizationalUnitPickerNodeViewModel CreatePlaceholder()
        {
            // The placeholder has an empty DN and is neither selectable nor expandable, so
            // CanSelect stays false if it is selected.
            return new OrganizationalUnitPickerNodeViewModel(
                new OrganizationalUnitNode("Loading...", string.Empty, false, false),
                isPlaceholder: true);
        }

        /// <summary>
        /// Replaces every child with new nodes, each carrying its own placeholder if it has
        /// children. An empty list leaves no children but still marks the node loaded.
        /// EnsureChildrenLoadedAsync calls this through the dispatcher because Children is bound.
        /// </summary>
        public void SetChildren(IReadOnlyList<OrganizationalUnitNode> children)
        {
            Children.Clear();
            foreach (var child in children)
            {
                Children.Add(new OrganizationalUnitPickerNodeViewModel(child));
            }

            IsLoaded = true;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLoaded)));
        }
    }
}
