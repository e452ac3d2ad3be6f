/*
 * Turns a distinguished name built only from DC and OU components into a short path: the domain
 * labels joined with dots, then the OU names from outermost to innermost, joined with slashes.
 * Anything it cannot read that way comes back unchanged, so callers can display the result without
 * checking it first.
 */
namespace ADTermPro.Services;

public static class OrganizationalUnitDisplayService
{
    public static string ToFriendlyPath(string distinguishedName)
    {
        if (string.IsNullOrWhiteSpace(distinguishedName))
        {
            return string.Empty;
        }

        try
        {
            var components = distinguishedName.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (components.Length == 0)
            {
                return distinguishedName;
            }

            var domainParts = new List<string>();
            var unitParts = new List<string>();

            foreach (var component in components)
            {
                var separator = component.IndexOf('=');
                // A separator at index 0 means the type is empty, -1 means there is no '=', and
                // the last index means the value is empty; each case gives up and returns the
                // input.
                if (separator <= 0 || separator == component.Length - 1)
                {
                    return distinguishedName;
                }

                var type = component[..separator].Trim();
                var value = component[(separator + 1)..].Trim();
                if (string.IsNullOrWhiteSpace(value))
                {
                    return distinguishedName;
                }

                if (type.Equals("DC", StringComparison.OrdinalIgnoreCase))
                {
                    domainParts.Add(value);
                }
                else if (type.Equals("OU", StringComparison.OrdinalIgnoreCase))
                {
                    unitParts.Add(value);
                }
                else
                {
                    // Any other component type, such as CN, is not a pure container path, so the
                    // whole input is returned as it was.
                    return distinguishedName;
                }
            }

            // An OU-only name such as "OU=Sales" has no domain to lead the path, so it is returned
            // unchanged.
            if (domainParts.Count == 0)
            {
                return distinguishedName;
            }

            // Example: "OU=Users,OU=Sales,DC=corp,DC=local" collects domain [corp, local] and
            // units [Users, Sales], which reverse to [Sales, Users], giving
            // "corp.local/Sales/Users".
            unitParts.Reverse();
            var friendlyParts = new List<string> { string.Join('.', domainParts) };
            friendlyParts.AddRange(unitParts);
            return string.Join('/', friendlyParts);
        }
        catch
        {
            return distinguishedName;
        }
    }
}
