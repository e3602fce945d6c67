using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

// MS Project constraint: value + ISO date (UTC).
public enum ConstraintType { AsSoonAsPossible, AsLateAsPossible, MustStartOn, MustFinishOn, StartNoEarlierThan, StartNoLaterThan, FinishNoEarlierThan, FinishNoLaterThan }
/// <summary>
/// Enum values follow declaration order, so reordering or inserting members changes any value
/// stored as a number.
/// </summary>
public enum LinkType { FF, FS, SF, SS }
// Task type — mirrors MS Project's three task types: Fixed Units, Fixed Duration, Fixed Work.
public enum TaskType { FixedUnits, FixedDuration, FixedWork }
/// <summary>How earned value is taken while a task is still in progress, and at completion.</summary>
public enum EarningMethod { Percent, Physical, LevelOfEffort, ZeroHundred, FiftyFifty, Work }
public enum ResourceType { Work, Material, Cost }
/// <summary>How an assignment's actuals are entered: per task or over a reporting period.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ActualsBy { Task, Reports }

// MS Project custom fields: which entity a slot belongs to, and how it stores its value.
public enum FieldEntity { Task, Resource, Assignment, Project }
/// <summary>
/// Appending a member keeps the existing numeric values, but inserting one shifts those after it.
/// </summary>
public enum FieldType { Text, Number, Cost, Date, Duration, Flag }
