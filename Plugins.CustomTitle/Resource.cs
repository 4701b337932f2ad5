namespace Plugins.CustomTitle;

/// <summary>The plug-in's own texts.</summary>
internal static class Resource
{
    /// <summary>What a new rules file holds: how its tab-separated columns are read.</summary>
    public const string EmptyJsonFileData =
        "# Custom title rules: one rule a line, its columns separated by tabs; lines starting with # are skipped.\n" +
        "# Column 1: the process name. Column 2: a regular expression on the window title whose first non-empty group is the document group.\n" +
        "# Column 3 (optional): a regular expression whose first non-empty group is the document name; without it, the name is the group.\n" +
        "# Column 5 (optional): a replacement that renames the group from column 2's match. Column 7 (optional): the same for the name from column 3.\n" +
        "# Example: notepad\t^(.*) - Notepad$\n";
}
