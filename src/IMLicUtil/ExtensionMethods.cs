/*
 * Extension that lowercases a version string with the invariant culture, deletes every "vs"
 * anywhere in it, and trims it. Null or empty input comes back unchanged.
 */
using System;
using System.Globalization;

namespace torneTec.SessionManagerGUI.IMLicUtil
{
    internal static class ExtensionMethods
    {
        internal static string NormalizeVersion(this string version)
        {
            if (!string.IsNullOrEmpty(version))
            {
                version = version.ToLower(CultureInfo.InvariantCulture);
                // VS2013 <-> 12.5
                version = version.Replace("vs", string.Empty);
                version = version.Trim();
            }
            return version;
        }
    }
}
