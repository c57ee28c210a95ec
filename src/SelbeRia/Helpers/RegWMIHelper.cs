/*
 * Reads and writes registry data through WMI. Each method builds its own impersonating
 * ManagementScope, connects, binds a management class, fills an input-parameter object, invokes
 * one method and reads the result from the output object. Scope path, class path, method names and
 * property names all come from StringResources.StringTable by integer key, so the registry-side
 * names are not visible here. Methods share no state, so calls need no particular order. Nothing
 * catches exceptions, so a failure from Connect, GetMethodParameters or InvokeMethod reaches the
 * caller.
 */
using System.Collections.Generic;
using System.Management;

namespace SelbeRia.Helpers
{
    public static class RegWMIHelper
    {
        /// <summary>
        /// Lists the names of the subkeys under path in the hive given by root; root is passed as a
        /// read-only reference. Returns an empty list when the scope does not connect or the output
        /// holds no string array. Names are copied in the order the provider returns them, and
        /// duplicates are kept.
        /// </summary>
        public static List<string> GetRegKeys(in uint root, string path)
        {
            var result = new List<string>();
            var options = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate
            };

            // A new scope and connection is made on every call. Nothing is cached between calls.
            var scope = new ManagementScope(StringResources.StringTable.GetString(-674651309 ^ -674631307), options);
            scope.Connect();
            // An unconnected scope returns an empty list rather than null, so callers can always
            // enumerate the result.
            if (!scope.IsConnected) return result;
            var path2 =
                new ManagementPath(StringResources.StringTable.GetString(unchecked(1285445614 + 409212576) ^ 1694645448));
            using (var reg = new ManagementClass(scope, path2, null))
            {
                using (var inObj = reg.GetMethodParameters(StringResources.StringTable.GetString(-1792162801 ^ -1792174511)))
                {
                    inObj[StringResources.StringTable.GetString(-95778265 ^ -95758249)] = root;
                    inObj[StringResources.StringTable.GetString(unchecked(-1007081305 + -826329139) ^ -1833422090)] = path;
                    using (var outObj = reg.InvokeMethod(
                        StringResources.StringTable.GetString(unchecked(2106390492 - 1306812715) ^ 799589615),
                        inObj, null))
                    {
                        // outObj is not null-checked here. The "as string[]" cast gives null for a
                        // missing or non-array value, which leaves the list empty.
                        var sNames = outObj.Properties[StringResources.StringTable.GetString(459088781 ^ 459108625)].Value as string[];
                        if (null != sNames)
                        {
                            foreach (var sName in sNames)
                                result.Add(sName);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the named string value, or null when the scope is not connected, there is no
        /// output, the value is null, or its CIM type is not String. A caller therefore cannot tell
        /// a missing value from a value of another type.
        /// </summary>
        public static string GetRegStringValue(uint root, string path, string valueName)
        {
            string result = null;
            var options = new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate };

            var scope = new ManagementScope(StringResources.StringTable.GetString(-53864686 ^ -53852876), options);
            scope.Connect();
            if (!scope.IsConnected) return result;
            var path2 = new ManagementPath(StringResources.StringTable.GetString(-1809531735 ^ -1809518865));
            using (var reg = new ManagementClass(scope, path2, null))
            {
                using (var inObj = reg.GetMethodParameters(StringResources.StringTable.GetString(-1988845287 ^ -1988824139)))
                {
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(-1573087550 ^ -1573075790), root);
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(7004971 ^ 6992297), path);
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(-1924266054 ^ -1924246154), valueName);
                    // The method name key is built from a three-way XOR. It is still just one
                    // table lookup.
                    using (var outObj = reg.InvokeMethod(StringResources.StringTable.GetString(-25944247 ^ -1078822196 ^ 1103509289), inObj, null))
                    {
                        // All three checks read the same output property. The type check keeps the
                        // "as string" cast from silently returning null for numeric or array
                        // values.
                        if (outObj != null
                            && outObj.Properties[StringResources.StringTable.GetString(1826628801 >> 4 ^ 114184360)].Value != null
                            && outObj.Properties[StringResources.StringTable.GetString(-593073158 ^ -593086178)].Type == CimType.String)
                        {
                            result = outObj.Properties[StringResources.StringTable.GetString(-1202203973 << 6 ^ 368376868)].Value as string;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the key at keyPath under root. It gives no result: an unconnected scope returns
        /// silently, and the invoke's output is disposed without its return value being read.
        /// </summary>
        public static void CreateRegKey(uint root, string keyPath)
        {
            var options = new ConnectionOptions
            {
                Impersonation = ImpersonationLevel.Impersonate
            };

            var scope = new ManagementScope(StringResources.StringTable.GetString(unchecked(1950187251 - -693901497) ^ -1650866806), options);
            scope.Connect();
            if (!scope.IsConnected) return;
            var path2 = new ManagementPath(StringResources.StringTable.GetString(unchecked(-(778969210)) ^ -778990144));
            using (var reg = new ManagementClass(scope, path2, null))
            {
                using (var inObj = reg.GetMethodParameters(StringResources.StringTable.GetString(-31108246 << 6 ^ -1990948748)))
                {
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(unchecked(-1007081305 + -826329139) ^ -1833422332), root);
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(-252646648 ^ -252659318), keyPath);
                    // The empty using block only disposes the returned output object, so success
                    // is not checked.
                    using (reg.InvokeMethod(StringResources.StringTable.GetString(2057221523 ^ 2057234279), inObj, null))
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Writes value as a string under valueName at path. Like CreateRegKey, it returns nothing
        /// and ignores the invoke's output, so a failed write is not reported to the caller.
        /// </summary>
        public static void SetRegStringValue(uint root, string path, string valueName, string value)
        {
            var options = new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate };

            var scope = new ManagementScope(StringResources.StringTable.GetString(-95778265 ^ -95758335), options);
            scope.Connect();
            if (!scope.IsConnected) return;
            var path2 = new ManagementPath(StringResources.StringTable.GetString(675249879 ^ 675228817));
            using (var reg = new ManagementClass(scope, path2, null))
            {
                using (var inObj = reg.GetMethodParameters(StringResources.StringTable.GetString(unchecked(-(1696067299)) ^ -1696054761)))
                {
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(~-926508492 ^ 926496699), root);
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(-683664653 >> 1 ^ -341811205), path);
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(760862044 >> 1 ^ 380418146), valueName);
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(~-1355305923 ^ 1355284774), value);
                    using (reg.InvokeMethod(StringResources.StringTable.GetString(~-1066851600 ^ 1066831365), inObj, null))
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns the named value only when its CIM type is UInt32, widened to long. The result
        /// therefore ranges from 0 to 4294967295. For example, a stored 0xFFFFFFFF comes back as
        /// 4294967295, not -1. Zero is also the result for no connection, a missing value or a
        /// wrong type, so it cannot be told apart from a stored 0.
        /// </summary>
        public static long GetRegLongValue(uint root, string path, string valueName)
        {
            long result = 0;
            var options = new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate };

            var scope = new ManagementScope(StringResources.StringTable.GetString(558410347 >> 4 ^ 34920576), options);
            scope.Connect();
            if (!scope.IsConnected) return result;
            var path2 = new ManagementPath(StringResources.StringTable.GetString(1475142019 ^ 1475130309));
            using (var reg = new ManagementClass(scope, path2, null))
            {
                using (var inObj = reg.GetMethodParameters(StringResources.StringTable.GetString(-802835172 ^ -802822602)))
                {
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(1406803387 ^ 1406816203), root);
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(unchecked(2106390492 - 1306812715) ^ 799589427), path);
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(unchecked(-(-1211292655)) ^ 1211271459), valueName);
                    using (var outObj = reg.InvokeMethod(StringResources.StringTable.GetString(1723431832 ^ 1723410610), inObj, null))
                    {
                        if (null != outObj
                            && outObj.Properties[StringResources.StringTable.GetString(-30308356 ^ -30288716)].Value != null
                            && outObj.Properties[StringResources.StringTable.GetString(1960599964 ^ 1960587988)].Type == CimType.UInt32)
                        {
                            // The boxed value is unboxed as uint first, because unboxing straight
                            // to long would throw. The assignment then widens it.
                            result = (uint)outObj.Properties[StringResources.StringTable.GetString(1485471230 ^ 1485450934)].Value;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the named value as a byte array, or null on no connection or a mismatch. Unlike
        /// the other readers, it nests the work inside an IsConnected block instead of returning
        /// early; the outcome is the same.
        /// </summary>
        public static byte[] GetRegBytesValue(uint root, string path, string valueName)
        {
            byte[] result = null;
            var options = new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate };

            var scope = new ManagementScope(StringResources.StringTable.GetString(218273950 ^ 218286776), options);
            scope.Connect();
            if (scope.IsConnected)
            {
                var path2 = new ManagementPath(StringResources.StringTable.GetString(-802835172 ^ -802822310));
                using (var reg = new ManagementClass(scope, path2, null))
                {
                    using (var inObj = reg.GetMethodParameters(StringResources.StringTable.GetString(-1573087550 ^ -1573075558)))
                    {
                        inObj.SetPropertyValue(StringResources.StringTable.GetString(-802835172 ^ -802822292), root);
                        inObj.SetPropertyValue(StringResources.StringTable.GetString(1786970659 ^ 1786990753), path);
                        inObj.SetPropertyValue(StringResources.StringTable.GetString(-1202203973 << 6 ^ 368376844), valueName);
                        using (var outObj = reg.InvokeMethod(StringResources.StringTable.GetString(-482807847 ^ -482820991), inObj, null))
                        {
                            // A byte array must pass all three checks: the value is non-null, the
                            // property is an array, and the element type is UInt8. Only then is
                            // the direct (byte[]) cast made.
                            if (outObj != null
                                && outObj.Properties[StringResources.StringTable.GetString(unchecked(-(1807312389)) ^ -1807299917)].Value != null
                                && outObj.Properties[StringResources.StringTable.GetString(1256308801 ^ -511429294 ^ -1419401637)].IsArray
                                && outObj.Properties[StringResources.StringTable.GetString(-305229027 ^ -305217451)].Type == CimType.UInt8)
                            {
                                result = (byte[])outObj.Properties[StringResources.StringTable.GetString(-1267032904 >> 4 ^ -79168893)].Value;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the value names under keyPath. It returns an empty list on no connection, a
        /// missing or non-array result, or an empty name array.
        /// </summary>
        public static List<string> GetRegKeyValueNames(uint root, string keyPath)
        {
            var result = new List<string>();
            var options = new ConnectionOptions { Impersonation = ImpersonationLevel.Impersonate };
            var scope = new ManagementScope(StringResources.StringTable.GetString(-252646648 ^ -252659410), options);
            scope.Connect();
            if (!scope.IsConnected) return result;
            var path2 = new ManagementPath(StringResources.StringTable.GetString(unchecked(1285445614 + 409212576) ^ 1694645448));
            using (var reg = new ManagementClass(scope, path2, null))
            {
                using (var inObj = reg.GetMethodParameters(StringResources.StringTable.GetString(-1909994576 << 3 ^ 1899892472)))
                {
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(unchecked(-(617818284)) ^ -617839324), root);
                    inObj.SetPropertyValue(StringResources.StringTable.GetString(unchecked(-2043019250 - -209458043) ^ -1833549557), keyPath);
                    using (var outObj = reg.InvokeMethod(StringResources.StringTable.GetString(unchecked(-(778969210)) ^ -778990338), inObj, null))
                    {
                        // sNames is read from outObj before the null check on outObj in the next
                        // condition, so that check never guards this access.
                        var sNames = outObj.Properties[StringResources.StringTable.GetString(unchecked(-(-1711035797)) ^ 1711015689)].Value as string[];
                        // The Length check only skips an empty loop. The result list is the same
                        // either way.
                        if (outObj != null && outObj.Properties[StringResources.StringTable.GetString(-792237236 ^ -792249904)].IsArray && outObj.Properties[StringResources.StringTable.GetString(-482807847 ^ -482820795)].Value != null && sNames != null && sNames.Length != 0)
                        {
                            foreach (var sName in sNames)
                                result.Add(sName);
                        }
                    }
                }
            }

            return result;
        }
    }
}
