/*
 * Holds the plug-in's fixed texts, such as the required-field error message.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Properties;

/// <summary>The plug-in's own texts.</summary>
internal static class Resources
{
    public const string MandatoryFieldErrorMessage = "This field is required.";
}
