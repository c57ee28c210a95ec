/*
 * Converts between DateTime values and millisecond counts since the Unix epoch, formats UTC
 * timestamps for JSON, and tests whether a time of day falls in one of several daily hour:minute
 * ranges. The conversions are independent one-liners. MatchInterval uses only the hour and minute
 * of the given DateTime and ignores its date and Kind.
 */
using System;
using System.Linq;

namespace SelbeRia
{
    public static class DateTimeExt
    {
        public static long ToUnixUTCTime(this DateTime d)
        {
            // The result is in milliseconds, not seconds; a value of Kind Unspecified is treated
            // as local by ToUniversalTime.
            var date = d.ToUniversalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            return (long)date.TotalMilliseconds;
        }

        public static long ToUnixTime(this DateTime d)
        {
            // Subtraction ignores Kind, so local wall-clock ticks are measured against the UTC
            // epoch. At UTC+2 the result is 7,200,000 ms larger than ToUnixUTCTime for the same
            // instant.
            var date = d.ToLocalTime().Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            return (long)date.TotalMilliseconds;
        }

        public static DateTime FromUnixUTCToLocal(this long value)
        {
            DateTime systemDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // value is milliseconds since the UTC epoch; the result has Kind Local.
            return systemDateTime.AddMilliseconds(value).ToLocalTime();
        }

        public static DateTime FromUnixUTCToUTC(this long value)
        {
            DateTime systemDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return systemDateTime.AddMilliseconds(value);
        }

        public static string ToJSONTime(this DateTime d) {
            // Resolution is whole seconds, so fractions are dropped; T and Z come out as literal
            // characters.
            return d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        /// <summary>
        /// Expects one or more HH:mm-HH:mm ranges separated by commas, e.g. 08:00-12:00,
        /// 13:00-17:00. The start is inclusive and the stop exclusive, and the first matching range
        /// ends the search.
        /// </summary>
        public static bool MatchInterval(this DateTime now, string intervalstring) {
            bool _binterval = false;
            // Input without both a colon and a dash anywhere returns false before any parsing.
            if (intervalstring == null) { return false; }
            if (intervalstring.Trim() == string.Empty) { return false; }
            if (intervalstring.Contains(":") == false) { return false; }
            if (intervalstring.Contains("-") == false) { return false; }
            // if intervalstring contains , (comma) -> multiple intervals
            string[] direct_intervals = null;
            if (intervalstring.Contains(",")) {
                direct_intervals = intervalstring.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
            } else {
                direct_intervals = new string[] { intervalstring.Trim() };
            }

            foreach (var ds in direct_intervals) {
                string[] arr = null;
                int start_hour = 0;
                int start_minute = 0;
                string start = null;
                string stop = null;
                int stop_hour = 0;
                int stop_minute = 0;
                bool parsed_start_ok = false;
                bool parsed_stop_ok = false;
                if (ds.Contains("-")) {
                    arr = ds.Split("-".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                    // Only the first two dash-separated parts are used; an entry with fewer parts
                    // leaves start and stop null and cannot match.
                    if (arr.Length > 1) {
                        start = arr[0];
                        stop = arr[1];
                    }
                    // parse start
                    if (start != null && start.Contains(":")) {
                        var start_values = start.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();

                        bool tryparse1 = false;
                        bool tryparse2 = false;
                        if (start_values.Length > 1) {
                            tryparse1 = int.TryParse(start_values[0], out start_hour);
                            tryparse2 = int.TryParse(start_values[1], out start_minute);
                        }
                        if (tryparse1 && tryparse2) {
                            parsed_start_ok = true;
                        }
                    }

                    // parse end
                    if (stop != null && stop.Contains(":")) {
                        var stop_values = stop.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();

                        bool tryparse1 = false;
                        bool tryparse2 = false;
                        if (stop_values.Length > 1) {
                            tryparse1 = int.TryParse(stop_values[0], out stop_hour);
                            tryparse2 = int.TryParse(stop_values[1], out stop_minute);
                        }
                        if (tryparse1 && tryparse2) {
                            parsed_stop_ok = true;
                        }
                    }

                    // An entry whose start or stop fails to parse is skipped, and the remaining
                    // entries are still tried.
                    if (parsed_start_ok && parsed_stop_ok) {
                        // Equal start and stop text, such as 08:00-08:00, is an empty range and
                        // never matches.
                        if (start != stop) {
                            int hourshift = 0;
                            // shift all values so that the start hour becomes midnight
                            if (start_hour != 0) {
                                // Shifting lets ranges that cross midnight be compared. For
                                // 22:00-06:00 the shift is 2, so start becomes 0, stop 480 and
                                // 23:30 becomes 90; 0 <= 90 < 480 matches. At 07:00 the value
                                // becomes 540, which does not match.
                                hourshift = 24 - start_hour;
                            }
                            var start_timepart = (start_hour + hourshift) % 24 * 60 + start_minute;
                            var stop_timepart = (stop_hour + hourshift) % 24 * 60 + stop_minute;
                            var now_timepart = ((now.Hour + hourshift) % 24) * 60 + now.Minute;
                            _binterval = (start_timepart <= now_timepart && now_timepart < stop_timepart);
                        }
                    }
                }
                if (_binterval) {
                    break;
                }
            }

            return _binterval;
        }
    }
}
