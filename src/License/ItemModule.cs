/*
 * License module entry read from JSON with a name, a date string and a numeric type; DateTime
 * turns the date string into a value LicenseManager can compare.
 */
using System;
using System.Text.Json.Serialization;

namespace Service.License
{
    public record ItemModule
    {
        [JsonPropertyName("Name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("Date")]
        public string Date { get; set; } = string.Empty;

        public DateTime DateTime {
            get {
                // An empty or unparseable Date maps to MinValue, "Infinity" maps to MaxValue, and
                // anything else must match yyyy-MM-dd exactly and is taken at midnight.
                return string.IsNullOrEmpty(this.Date) ? DateTime.MinValue :
                    this.Date == "Infinity" ? DateTime.MaxValue :
                    (DateTime.TryParseExact(
                        this.Date, "yyyy-MM-dd", null,
                        System.Globalization.DateTimeStyles.None, out DateTime result)
                    ) ? result : DateTime.MinValue;
            }
        }

        [JsonPropertyName("Type")]
        public int Type { get; set; } = 0;
    }
}
