/*
 * Keeps a fixed list of directory attributes, each paired with a label, that termination can
 * manage, and a set of names kept out of selection. IsSelectableManagedAttribute checks only that
 * set and never consults the list, so any non-blank name outside the set passes.
 */
using ADTermPro.Models;

namespace ADTermPro.Services;

public static class TerminationManagedAttributeCatalog
{
/// <summary>
/// Null becomes empty and is rejected. Input is trimmed before the lookup and the set ignores case,
/// so " Title " returns false while "pager" returns true.
/// </summary>
public static bool IsSelectableManagedAttribute(string attributeName)
{
    var normalized = attributeName?.Trim() ?? string.Empty;
    return !string.IsNullOrWhiteSpace(normalized) && !DedicatedAttributeNames.Contains(normalized);
}

    public static IReadOnlySet<string> DedicatedAttributeNames { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "description",
        "title"
    };

    /// <summary>
    /// Entries keep list order; AttributeName is the directory attribute and DisplayName its label.
    /// </summary>
    public static IReadOnlyList<DirectoryAttributeDefinition> Definitions { get; } =
    [
        new DirectoryAttributeDefinition { DisplayName = "Manager", AttributeName = "manager" },
        new DirectoryAttributeDefinition { DisplayName = "Department", AttributeName = "department" },
        new DirectoryAttributeDefinition { DisplayName = "Office", AttributeName = "physicalDeliveryOfficeName" },
        new DirectoryAttributeDefinition { DisplayName = "Office Phone", AttributeName = "telephoneNumber" },
        new DirectoryAttributeDefinition { DisplayName = "Company", AttributeName = "company" },
        new DirectoryAttributeDefinition { DisplayName = "Employee ID", AttributeName = "employeeID" },
        new DirectoryAttributeDefinition { DisplayName = "Employee Type", AttributeName = "employeeType" },
        new DirectoryAttributeDefinition { DisplayName = "Office Location", AttributeName = "physicalDeliveryOfficeName" },
        new DirectoryAttributeDefinition { DisplayName = "Mobile Phone", AttributeName = "mobile" },
        new DirectoryAttributeDefinition { DisplayName = "Pager", AttributeName = "pager" },
        new DirectoryAttributeDefinition { DisplayName = "IP Phone", AttributeName = "ipPhone" },
        new DirectoryAttributeDefinition { DisplayName = "Street Address", AttributeName = "streetAddress" },
        new DirectoryAttributeDefinition { DisplayName = "Post Office Box", AttributeName = "postOfficeBox" }
    ];
}
