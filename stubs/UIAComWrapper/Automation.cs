// Stand-in for the UI Automation wrapper library. The OS's UI Automation can't be had here, so the element
// tree of a window is one that a caller registered for its handle; the members are those the plug-ins call.
using System.Collections;

namespace UIAComWrapper;

public class ControlType
{
    public static readonly ControlType Pane = new("Pane");
    public static readonly ControlType Button = new("Button");
    public static readonly ControlType ToolBar = new("ToolBar");
    public static readonly ControlType Group = new("Group");
    public static readonly ControlType Edit = new("Edit");

    public string ProgrammaticName { get; }

    private ControlType(string name)
    {
        ProgrammaticName = name;
    }
}

public enum TreeScope
{
    Children = 2
}

public class Condition
{
    public static readonly Condition TrueCondition = new();
}

public class AutomationPattern
{
}

public class ValuePattern
{
    public static readonly AutomationPattern Pattern = new();

    public ValuePatternInformation Current { get; }

    internal ValuePattern(string value)
    {
        Current = new ValuePatternInformation(value);
    }

    public readonly struct ValuePatternInformation(string value)
    {
        public string Value => value;
    }
}

public class AutomationElementCollection(IReadOnlyList<AutomationElement> elements) : IEnumerable
{
    public int Count => elements.Count;

    public AutomationElement this[int index] => elements[index];

    public IEnumerator GetEnumerator() => elements.GetEnumerator();
}

public class AutomationElement
{
    private static readonly Dictionary<nint, AutomationElement> Windows = new();

    private readonly string _value;
    private readonly AutomationElement[] _children;

    public AutomationElementInformation Current { get; }

    /// <summary>An element with its control type, name, value (null where it has no value pattern) and children.</summary>
    public AutomationElement(ControlType controlType, string name, string value, params AutomationElement[] children)
    {
        Current = new AutomationElementInformation(controlType, name);
        _value = value;
        _children = children;
    }

    /// <summary>Makes root the element tree of the window with this handle.</summary>
    public static void Register(nint windowHandle, AutomationElement root)
    {
        lock (Windows)
            Windows[windowHandle] = root;
    }

    public static AutomationElement FromHandle(nint windowHandle)
    {
        lock (Windows)
            return Windows.GetValueOrDefault(windowHandle);
    }

    public AutomationElementCollection FindAll(TreeScope scope, Condition condition) => new(_children);

    public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
    {
        patternObject = pattern == ValuePattern.Pattern && _value != null ? new ValuePattern(_value) : null;
        return patternObject != null;
    }

    public readonly struct AutomationElementInformation(ControlType controlType, string name)
    {
        public ControlType ControlType => controlType;
        public string Name => name;
    }
}
