using System;

// The hidden numbers that OutlookGroups asks for (the colours of Outlook's categories) are not part of this
// source: asking for one fails plainly.
internal static class EmbeddedData
{
    public static int GetInt(int id) =>
        throw new NotSupportedException($"The plug-in's hidden number {id} is not part of this build.");
}
