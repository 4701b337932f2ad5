using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>
/// A path down a window's UI Automation tree, one rule per level below the window's element.
/// With searchAllBranches every child that matches a level is tried in turn; else only the first.
/// </summary>
public class AutomationPath
{
    private readonly AutomationNodeRule[] _rules;
    private readonly ILogger _logger;
    private readonly bool _searchAllBranches;

    public AutomationPath(AutomationNodeRule[] rules, ILogger logger, bool searchAllBranches)
    {
        _rules = rules;
        _logger = logger;
        _searchAllBranches = searchAllBranches;
    }

    /// <summary>Whether the window's tree holds an element at the end of the path.</summary>
    public bool TestPath(nint windowHandle) => FindElement(windowHandle) != null;

    /// <summary>The value of the element at the end of the path, or null.</summary>
    public string GetTextValue(nint windowHandle)
    {
        var element = FindElement(windowHandle);
        if (element == null || !element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern))
            return null;
        return ((ValuePattern)pattern).Current.Value;
    }

    private AutomationElement FindElement(nint windowHandle)
    {
        var window = AutomationElement.FromHandle(windowHandle);
        if (window == null)
        {
            _logger.LogDebug("No automation element for window {WindowHandle}", windowHandle);
            return null;
        }
        return Find(window, 0);
    }

    private AutomationElement Find(AutomationElement parent, int level)
    {
        if (level == _rules.Length)
            return parent;
        var matches = parent.FindAll(TreeScope.Children, Condition.TrueCondition).Cast<AutomationElement>().Where(_rules[level].Matches);
        foreach (var child in _searchAllBranches ? matches : matches.Take(1))
        {
            var found = Find(child, level + 1);
            if (found != null)
                return found;
        }
        return null;
    }
}
