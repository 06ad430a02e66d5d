/*
 * Converts between RFC 822 style date strings and DateTime. FromString first tries the general
 * parser. If that fails, it parses everything before the last space and applies the trailing zone
 * token as an hour and minute shift. ToString writes a date with the local time zone's offset for
 * that date as a signed four-digit suffix.
 */
namespace SyndicationLibrary
{
    using System;
    using System.Globalization;

    public class Rfc822DateTime
    {
        public static DateTime FromString(string date)
        {
            DateTime localTime;
            // The zone token is everything after the last space. With no space, index is -1 and
            // the token is the whole string; the fallback Substring(0, -1) then throws to the
            // caller.
            int index = date.LastIndexOf(" ");
            try
            {
                localTime = Convert.ToDateTime(date);
                // When the whole string parses, only a Z or GMT token triggers ToUniversalTime;
                // any other token returns the parsed value unchanged.
                if (date.Substring(index + 1) == "Z")
                {
                    localTime = localTime.ToUniversalTime();
                }
                else if (date.Substring(index + 1) == "GMT")
                {
                    localTime = localTime.ToUniversalTime();
                }
                return localTime;
            }
            catch
            {
            }
            // Fallback: the part before the zone token is parsed on its own, and the token then
            // picks the shift. Errors here are not caught.
            localTime = Convert.ToDateTime(date.Substring(0, index));
            // Numeric offsets are read as +hhmm, with hours at index+2 and minutes at index+4. For
            // example, 04:00:00 +0530 subtracts 5 hours and 30 minutes, giving 22:30 on the
            // previous day; a minus sign adds them instead.
            if (date[index + 1] == '+')
            {
                int hours = Convert.ToInt32(date.Substring(index + 2, 2));
                localTime = localTime.AddHours(-hours);
                int minutes = Convert.ToInt32(date.Substring(index + 4, 2));
                localTime = localTime.AddMinutes(-minutes);
            }
            else if (date[index + 1] == '-')
            {
                int hours = Convert.ToInt32(date.Substring(index + 2, 2));
                localTime = localTime.AddHours(hours);
                int minutes = Convert.ToInt32(date.Substring(index + 4, 2));
                localTime = localTime.AddMinutes(minutes);
            }
            else if (date.Substring(index + 1) == "A")
            {
                localTime = localTime.AddHours(1.0);
            }
            else if (date.Substring(index + 1) == "B")
            {
                localTime = localTime.AddHours(2.0);
            }
            else if (date.Substring(index + 1) == "C")
            {
                localTime = localTime.AddHours(3.0);
            }
            else if (date.Substring(index + 1) == "D")
            {
                localTime = localTime.AddHours(4.0);
            }
            else if (date.Substring(index + 1) == "E")
            {
                localTime = localTime.AddHours(5.0);
            }
            else if (date.Substring(index + 1) == "F")
            {
                localTime = localTime.AddHours(6.0);
            }
            else if (date.Substring(index + 1) == "G")
            {
                localTime = localTime.AddHours(7.0);
            }
            else if (date.Substring(index + 1) == "H")
            {
                localTime = localTime.AddHours(8.0);
            }
            else if (date.Substring(index + 1) == "I")
            {
                localTime = localTime.AddHours(9.0);
            }
            else if (date.Substring(index + 1) == "K")
            {
                localTime = localTime.AddHours(10.0);
            }
            else if (date.Substring(index + 1) == "L")
            {
                localTime = localTime.AddHours(11.0);
            }
            else if (date.Substring(index + 1) == "M")
            {
                localTime = localTime.AddHours(12.0);
            }
            else if (date.Substring(index + 1) == "N")
            {
                localTime = localTime.AddHours(-1.0);
            }
            else if (date.Substring(index + 1) == "O")
            {
                localTime = localTime.AddHours(-2.0);
            }
            else if (date.Substring(index + 1) == "P")
            {
                localTime = localTime.AddHours(-3.0);
            }
            else if (date.Substring(index + 1) == "Q")
            {
                localTime = localTime.AddHours(-4.0);
            }
            else if (date.Substring(index + 1) == "R")
            {
                localTime = localTime.AddHours(-5.0);
            }
            else if (date.Substring(index + 1) == "S")
            {
                localTime = localTime.AddHours(-6.0);
            }
            else if (date.Substring(index + 1) == "T")
            {
                localTime = localTime.AddHours(-7.0);
            }
            else if (date.Substring(index + 1) == "U")
            {
                localTime = localTime.AddHours(-8.0);
            }
            else if (date.Substring(index + 1) == "V")
            {
                localTime = localTime.AddHours(-9.0);
            }
            else if (date.Substring(index + 1) == "W")
            {
                localTime = localTime.AddHours(-10.0);
            }
            else if (date.Substring(index + 1) == "X")
            {
                localTime = localTime.AddHours(-11.0);
            }
            else if (date.Substring(index + 1) == "Y")
            {
                localTime = localTime.AddHours(-12.0);
            }
            else if (date.Substring(index + 1) == "EST")
            {
                localTime = localTime.AddHours(5.0);
            }
            else if (date.Substring(index + 1) == "EDT")
            {
                localTime = localTime.AddHours(4.0);
            }
            else if (date.Substring(index + 1) == "CST")
            {
                localTime = localTime.AddHours(6.0);
            }
            else if (date.Substring(index + 1) == "CDT")
            {
                localTime = localTime.AddHours(5.0);
            }
            else if (date.Substring(index + 1) == "MST")
            {
                localTime = localTime.AddHours(7.0);
            }
            else if (date.Substring(index + 1) == "MDT")
            {
                localTime = localTime.AddHours(6.0);
            }
            else if (date.Substring(index + 1) == "PST")
            {
                localTime = localTime.AddHours(8.0);
            }
            else if (date.Substring(index + 1) == "PDT")
            {
                localTime = localTime.AddHours(7.0);
            }
            return localTime;
        }
        
        /// <summary>
        /// The offset comes from the current time zone for that date, so daylight saving is
        /// reflected. Example: an offset of -5:30 gives Hours -5 and tz "-05", and Minutes -30
        /// appends its absolute value 30, giving -0530. tz is spliced into the custom format, where
        /// signs and digits are copied literally, and the invariant culture keeps day and month
        /// names in English.
        /// </summary>
        public static string ToString(DateTime date)
        {
            TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(date);
            int offset = utcOffset.Hours;
            string tz = "+" + offset.ToString().PadLeft(2, '0');
            if (utcOffset < TimeSpan.Zero)
            {
                tz = "-" + (-offset).ToString().PadLeft(2, '0');
            }
            return date.ToString("ddd, dd MMM yyyy HH:mm:ss " + tz + Math.Abs(utcOffset.Minutes).ToString().PadLeft(2, '0'), CultureInfo.InvariantCulture);
        }
    }
}
