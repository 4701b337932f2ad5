using UIAComWrapper;

namespace Plugins.Common;

/// <summary>One level of an automation path: the element's control type and, optionally, a test of the element.</summary>
public class AutomationNodeRule
{
    private readonly ControlType _controlType;
    private readonly Predicate<AutomationElement> _predicate;

    public AutomationNodeRule(ControlType controlType, Predicate<AutomationElement> predicate = null)
    {
        _controlType = controlType;
        _predicate = predicate;
    }

    public bool Matches(AutomationElement element) =>
        element.Current.ControlType == _controlType && (_predicate == null || _predicate(element));
}
