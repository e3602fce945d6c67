using System;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos
{
    /// <summary>One output row (DTO): one line in *Tracking* (work or cost) — can be split across several.</summary>
    public record LinePartDto
    {
        /// <summary>
        /// Start and Finish are always serialized; unlike the nullable fields below, they are never
        /// omitted.
        /// </summary>
        public DateTime Start { get; init; }   // wall-clock UTC (BuildBusinessDayDiscrete)
        public DateTime Finish { get; init; }
        /// <summary>
        /// Null optional fields are left out of the JSON, so a work row carries no Cost and a cost
        /// row no WorkMinutes.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Cost { get; init; }            // only in the *.cost tables
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? WorkMinutes { get; init; }          // only in the *.work tables (exact minutes that day, incl. WD)
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public bool? Fixed { get; init; }                  // true = spent earlier → locked with no WD/cost
        /// <summary>
        /// A null Fixed is omitted from the JSON, while false is still written.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? At { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Source { get; init; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? By { get; init; }                  // which source owns the SpentDay (TR28, "Attributed to")
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public double? Pct { get; init; }            // AdvancePct if a WD terminal
    }

    /// <summary>Internal only (service core; not in any serialized format): a business day's work interval [Start, Finish) with its exact work minutes.</summary>
    public sealed record WorkPeriod(DateTime Start, DateTime Finish, int WorkMinutes);
}
