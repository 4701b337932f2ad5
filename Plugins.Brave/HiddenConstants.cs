using System;
using System.IO;

// The hidden resource streams and numbers that ResourceStrings and the Brave classes ask for are not part of
// this source: each member fails plainly when called.
internal static class ResourceStreams
{
    public static Stream Unwrap(Stream stream) =>
        throw new NotSupportedException("The plug-in's hidden resource strings are not part of this build.");
}

internal static class NumericConstants
{
    public static int Get(int id) =>
        throw new NotSupportedException($"The plug-in's hidden numeric constant {id} is not part of this build.");
}
