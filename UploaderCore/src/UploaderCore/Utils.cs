/*
 * Compares dotted version strings numerically, part by part, and returns -1, 0 or 1.
 */
using System;
using System.Linq;


namespace UploaderCore
{
    public static class Utils
    {
        public static int CompareVersionStrings(string currentVersion, string otherVersion)
        {
            // Both strings must have exactly three integer parts, or an ArgumentException is
            // thrown; a null string throws on Split instead.
            if (!IsValidVersionString(currentVersion) || !IsValidVersionString(otherVersion))
            {
                throw new ArgumentException("Invalid version string format.");
            }

            var versionParts1 = currentVersion.Split('.');
            var versionParts2 = otherVersion.Split('.');

            // The comparison is numeric, so 2.10.0 is greater than 2.9.0. Since both strings have
            // three parts, the zero padding for a shorter list is never used.
            for (var i = 0; i < Math.Max(versionParts1.Length, versionParts2.Length); i++)
            {
                var part1 = i < versionParts1.Length ? int.Parse(versionParts1[i]) : 0;
                var part2 = i < versionParts2.Length ? int.Parse(versionParts2[i]) : 0;

                if (part1 < part2)
                {
                    return -1; // otherVersion is greater
                }
                else if (part1 > part2)
                {
                    return 1; // currentVersion is greater
                }
            }

            return 0; // versions are equal
        }

        private static bool IsValidVersionString(string version)
        {
            // A signed part such as -1 passes, because int.TryParse accepts a sign.
            var parts = version.Split('.');
            if (parts.Length != 3)
            {
                return false;
            }

            foreach (var part in parts)
            {
                if (!int.TryParse(part, out _))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
