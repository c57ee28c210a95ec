/*
 * Compares dotted-style version strings part by part as integers. IsOK builds on CompareVersions
 * and reports whether the first version is at least the second. Separator characters and the
 * padding part come from StringResources.StringTable.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelbeRia.Helpers
{
    public static class VersionHelper
    {
        /// <summary>
        /// True when vOriginal equals or is newer than vExpected. It is also true whenever
        /// CompareVersions falls back to 0.
        /// </summary>
        public static bool IsOK(string vOriginal, string vExpected) { return CompareVersions(vOriginal, vExpected) >= 0; }

        public static int CompareVersions(string va, string vb)
        {
            int result = 0;
            try
            {
                var aa = va.Split(StringResources.StringTable.GetString(-30308356 ^ -30296436).ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries).ToList();
                List<string> bb = vb.Split(StringResources.StringTable.GetString(-1924266054 ^ -1924254006).ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries).ToList();
                // The shorter list is padded with the table's padding part so both have equal
                // length. For example, 3 parts against 2 gets one padding entry.
                while (bb.Count < aa.Count)
                {
                    bb.Add(StringResources.StringTable.GetString(unchecked(-1870917879 + 114291059) ^ -1756607936));
                }
                while (aa.Count < bb.Count)
                {
                    aa.Add(StringResources.StringTable.GetString(unchecked(-1870917879 + 114291059) ^ -1756607936));
                }

                for (int i = 0; i < aa.Count; i++)
                {
                    if (!int.TryParse(aa[i], out int a)
                        || !int.TryParse(bb[i], out int b))
                    {
                        // An unparsable part, including padding that doesn't parse, stops the
                        // comparison. Since result changes only just before a break, this always
                        // yields 0 (equal).
                        break;
                    }

                    if (a > b)
                    {
                        result = 1;
                        break;
                    }

                    if (a < b)
                    {
                        result = -1;
                        break;
                    }
                }
            }
            catch
            {
            }

            return result;
        }
    }
}
