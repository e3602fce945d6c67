namespace Belnotro.Protocol.Mspdi;

/// <summary>The recurrence types of an MSPDI / MS Project calendar exception.</summary>
public enum MspTaskRecurrenceType
{
    Daily = 1,
    Yearly = 2,
    RelativeYearly = 3,
    Monthly = 4,
    RelativeMonthly = 5,
    Weekly = 6,
}

/// <summary>The day item of a relative recurrence; the days of the week sit 3 above their index (Sunday = 0).</summary>
public enum MspTaskRecurrenceItem
{
    Day = 0,
    Weekday = 1,
    Weekend = 2,
    Sunday = 3,
    Monday = 4,
    Tuesday = 5,
    Wednesday = 6,
    Thursday = 7,
    Friday = 8,
    Saturday = 9,
}
