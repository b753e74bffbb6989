/*
 * Joins a base path and an image file name with a slash into an absolute Uri.
 */
using System;

namespace AssemblySuite.Elevator.Utilities
{
    public static class StringExtensions
    {
        public static Uri ImageUri(this string basePath, string imageFileName)
        {
            return new Uri($"{basePath}/{imageFileName}", UriKind.Absolute);
        }
    }
}
