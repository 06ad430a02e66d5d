using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using SyndicationLibrary;
using Xunit;

namespace Tests
{
    public class Rfc822DateTimeTests
    {
        private static readonly DateTime Utc = new DateTime(2026, 8, 1, 10, 0, 0);

        // FromString answers in local time where the framework parsed the zone, else in UTC.
        private static DateTime ToUtc(DateTime d)
        {
            return d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d;
        }

        [Fact]
        public void ParsesEachKindOfZoneAndFormatsTheLocalOffset()
        {
            Assert.Equal(Utc, ToUtc(Rfc822DateTime.FromString("Sat, 01 Aug 2026 10:00:00 GMT")));
            Assert.Equal(Utc, ToUtc(Rfc822DateTime.FromString("Sat, 01 Aug 2026 10:00:00 Z")));
            Assert.Equal(Utc, ToUtc(Rfc822DateTime.FromString("Sat, 01 Aug 2026 12:30:00 +0230")));
            Assert.Equal(Utc, ToUtc(Rfc822DateTime.FromString("Sat, 01 Aug 2026 05:00:00 -0500")));
            // RFC 822's military letters: A is an hour behind UT, N an hour ahead.
            Assert.Equal(Utc, ToUtc(Rfc822DateTime.FromString("Sat, 01 Aug 2026 09:00:00 A")));
            Assert.Equal(Utc, ToUtc(Rfc822DateTime.FromString("Sat, 01 Aug 2026 11:00:00 N")));
            Assert.Equal(Utc, ToUtc(Rfc822DateTime.FromString("Sat, 01 Aug 2026 06:00:00 EDT")));
            Assert.Equal(Utc, ToUtc(Rfc822DateTime.FromString("Sat, 01 Aug 2026 02:00:00 PST")));

            DateTime local = new DateTime(2026, 8, 1, 10, 0, 0, DateTimeKind.Local);
            string s = Rfc822DateTime.ToString(local);
            Assert.Matches(new Regex(@"^Sat, 01 Aug 2026 10:00:00 [+-]\d{4}$"), s);
            Assert.Equal(local.ToUniversalTime(), ToUtc(Rfc822DateTime.FromString(s)));

            // each date carries its own offset, and English names whatever the culture.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            string zone = Environment.GetEnvironmentVariable("TZ");
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                SetZone("Europe/Berlin");
                Assert.Equal("Sat, 01 Aug 2026 10:00:00 +0000", Rfc822DateTime.ToString(DateTime.SpecifyKind(Utc, DateTimeKind.Utc)));
                Assert.Equal("Thu, 15 Jan 2026 10:00:00 +0100", Rfc822DateTime.ToString(new DateTime(2026, 1, 15, 10, 0, 0, DateTimeKind.Local)));
                Assert.Equal("Sat, 01 Aug 2026 10:00:00 +0200", Rfc822DateTime.ToString(local));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                SetZone(zone);
            }
        }

        // Mono reads the local zone from TZ; clearing the culture's cache drops the cached zone.
        private static void SetZone(string zone)
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            CultureInfo.CurrentCulture.ClearCachedData();
        }
    }
}
