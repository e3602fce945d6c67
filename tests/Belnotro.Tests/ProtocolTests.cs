/*
 * Exercises the protocol layer on its own: P6 calendar text, shift times and repeat patterns, the
 * import ceilings shared by the MSPDI, XER and PMXML readers, and the verb catalog with its JSON
 * envelope and ack shapes. Each test builds its input inline or from a sample path and calls
 * static entry points, so no test shares state with another.
 */
using System.Globalization;
using System.Text.Json;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;
using Belnotro.Protocol.Mspdi;
using Belnotro.Protocol.P6;
using Xunit;

namespace Belnotro.Tests;

public class ProtocolTests
{
    // Calendars

    [Fact]
    public void P6_calendar_data_reads_back_what_it_writes()
    {
        // The day named X is not a weekday and the first exception starts at 10:00; reading back
        // drops X and cuts that start to midnight.
        var data = P6ClndrData.Write(
            [("Mon", ["08:00-12:00", "13:00-17:00"]), ("Sat", ["00:00-24:00"]), ("Sun", []), ("X", ["08:00-09:00"])],
            [(new DateTime(2024, 3, 29, 10, 0, 0), []), (new DateTime(2024, 3, 30), [" 09:00 - 13:00 "])]);
        Assert.Equal(data.Count(c => c == '('), data.Count(c => c == ')'));
        var (week, exceptions) = P6ClndrData.Parse(data);
        Assert.Equal(new[] { "Monday 08:00-12:00,13:00-17:00", "Saturday 00:00-24:00", "Sunday " },
            week.Select(d => $"{d.Day} {string.Join(",", d.Shifts)}"));
        // An exception with no shifts reads back as not working with null Shifts; the padded '
        // 09:00 - 13:00 ' comes back trimmed and marks its day working.
        Assert.Equal(new[] { (new DateTime(2024, 3, 29), false, (string?)null), (new DateTime(2024, 3, 30), true, "09:00-13:00") },
            exceptions.Select(e => (e.Start, e.Working, e.Shifts?.Single())));
        Assert.Empty(P6ClndrData.Parse(" ").Week);
    }

    /// <summary>
    /// A shift crosses midnight when its end is not after its start, so equal times span a whole
    /// night; an end of 00:00 counts as the close of the day, and text not in HH:mm form never
    /// crosses.
    /// </summary>
    [Theory]
    [InlineData("22:00-06:00", true)]
    [InlineData("08:00-08:00", true)]
    [InlineData("22:00-00:00", false)]
    [InlineData("08:00-17:00", false)]
    [InlineData("8-17", false)]
    public void Shifts_that_end_before_they_start_cross_midnight(string shift, bool crosses) =>
        Assert.Equal(crosses, WorkingTime.CrossesMidnight(shift));

    [Fact]
    public void Night_shifts_split_into_evening_and_next_morning()
    {
        var cal = new CalendarDto { Days = [new CalendarDayDto { Day = "Sun", Working = true, Shifts = ["22:00-06:00"] }, new CalendarDayDto { Day = "Mon", Working = true, Shifts = ["05:00-09:00"] }] };
        // Sunday 22:00-06:00 becomes Sunday 22:00-24:00 plus Monday 00:00-06:00, which merges with
        // Monday's 05:00-09:00 into 00:00-09:00; Monday is listed first.
        var week = WorkingTime.SplitAtMidnight(cal)!;
        Assert.Equal(new[] { "Mon 00:00-09:00", "Sun 22:00-24:00" },
            week.Where(d => d.Working).Select(d => $"{d.Day} {string.Join(",", d.Shifts)}"));
        Assert.Null(WorkingTime.SplitAtMidnight(cal with { Days = [new CalendarDayDto { Day = "Mon", Working = true, Shifts = ["08:00-17:00"] }] }));
        Assert.Equal(("08:00-12:00", "11:00-13:00"), WorkingTime.FirstOverlap(["13:00-17:00", "11:00-13:00", "08:00-12:00"]));
    }

    /// <summary>
    /// Each case gives a pattern, a start and its first three dates. 'every 2' from Wednesday 6
    /// March skips the week of the 11th; 'monthly 31' lands on 29 Feb 2024, that month's last day,
    /// and 'x2' ends the run after two dates; 'yearly 29 feb' falls on 28 Feb in other years.
    /// </summary>
    [Theory]
    [InlineData("weekly sat", "2024-03-01", "2024-03-02 2024-03-09 2024-03-16")]
    [InlineData("weekly every 2 mon,wed", "2024-03-06", "2024-03-06 2024-03-18 2024-03-20")]
    [InlineData("monthly last fri", "2024-01-01", "2024-01-26 2024-02-23 2024-03-29")]
    [InlineData("monthly 31 x2", "2024-01-31", "2024-01-31 2024-02-29")]
    [InlineData("yearly 29 feb", "2024-02-29", "2024-02-29 2025-02-28 2026-02-28")]
    [InlineData("daily every 3", "2024-03-01", "2024-03-01 2024-03-04 2024-03-07")]
    public void Repeat_patterns_parse_and_fall_on_their_days(string pattern, string start, string days)
    {
        var from = DateTime.Parse(start, CultureInfo.InvariantCulture);
        var (rule, error) = CalendarRecurrence.Parse(pattern.Split(' '), from);
        Assert.Null(error);
        Assert.Equal(pattern, CalendarRecurrence.PatternText(rule!));
        var e = new CalendarExceptionDto { Name = "x", Start = from, Finish = from.AddYears(3), Recurrence = rule };
        Assert.Equal(days, string.Join(" ", CalendarRecurrence.Days(e).Take(3).Select(d => d.ToString("yyyy-MM-dd"))));
    }

    /// <summary>
    /// Each message opens by quoting the word or words it could not place, 'last fri' as one, then
    /// names the repeat kinds that accept them.
    /// </summary>
    [Theory]
    [InlineData("hourly", "'hourly': daily, weekly, monthly or yearly")]
    [InlineData("weekly 15", "'15': a day of the month is for monthly or yearly")]
    [InlineData("daily mar", "'mar': a month is for yearly")]
    [InlineData("weekly last fri", "'last fri': a position is for monthly or yearly")]
    [InlineData("monthly soon", "'soon' isn't a repeat")]
    public void Repeat_patterns_that_cannot_be_read_say_why(string pattern, string error) =>
        Assert.StartsWith(error, CalendarRecurrence.Parse(pattern.Split(' '), new DateTime(2024, 1, 1)).Item2);

    [Fact]
    public void Two_exceptions_on_one_day_clash_unless_one_is_a_block()
    {
        CalendarExceptionDto E(string name, string from, string to, string? kind = null, string? block = null) => new()
        {
            Name = name, Start = DateTime.Parse(from), Finish = DateTime.Parse(to), Block = block,
            Recurrence = kind is null ? null : new RecurrenceDto { Kind = kind, Days = ["Fri"] },
        };
        // The weekly Fridays fall on 1, 8, 15, 22 and 29 March and Easter covers 28 March to 1
        // April, so the first shared day is Friday 29 March.
        var clash = CalendarRecurrence.FirstClash([E("Fridays", "2024-03-01", "2024-04-30", "weekly")], [E("Easter", "2024-03-28", "2024-04-01")]);
        Assert.Equal("\"Easter\" falls on 29 Mar 2024, the same day as \"Fridays\", and a calendar can only have one exception per day.",
            CalendarRecurrence.ClashText(clash!.Value));
        // Once the recurring exception has a Block name, both may share the day and no clash is
        // reported.
        Assert.Null(CalendarRecurrence.FirstClash([E("Fridays", "2024-03-01", "2024-04-30", "weekly", "shutdown")], [E("Easter", "2024-03-28", "2024-04-01")]));
    }

    // Import limits

    [Theory]
    [InlineData("sample.mspdi.xml")]
    [InlineData("sample.xer")]
    [InlineData("sample.pmxml.xml")]
    public void Every_reader_refuses_a_file_over_a_limit(string sample)
    {
        var path = MspdiTests.Sample(sample);
        // The first ceiling is 1, so each sample is refused for its tasks, and TasksReason
        // replaces the default refusal text.
        var limits = new ImportLimits(1, 100, 100, 100, 100, 1_000_000) { TasksReason = "too big for this plan" };
        Action read = sample.EndsWith(".xer") ? () => XerReader.Read(File.ReadAllText(path), limits)
            : sample.Contains("pmxml") ? () => PmxmlReader.Read(File.ReadAllText(path), limits)
            : () => MspdiReader.Read(File.OpenRead(path), limits);
        Assert.Equal("too big for this plan", Assert.Throws<ImportLimitException>(read).Message);
    }

    [Fact]
    public void Limits_refuse_only_past_the_ceiling_with_the_count_in_the_message()
    {
        var limits = new ImportLimits(10, 2, 10, 10, 10, 1000);
        // A count equal to the ceiling passes; only one above it is refused, and rows of other
        // tables do not count.
        limits.CheckLinks(2);
        var rows = new P6Rows { Limits = limits };
        rows.Add("TASKPRED", P6Rows.NewRow());
        rows.Add("TASKPRED", P6Rows.NewRow());
        rows.Add("OTHER", P6Rows.NewRow());
        var refused = Assert.Throws<ImportLimitException>(() => rows.Add("TASKPRED", P6Rows.NewRow()));
        Assert.Equal("This file has more than 2 links and a schedule holds at most 2, so it was not imported.", refused.Message);
        // The refused row is not stored, so the table keeps the two accepted ones.
        Assert.Equal(2, rows.Table("TASKPRED").Count);
    }

    [Fact]
    public void A_malformed_xer_row_is_warned_about_and_dropped()
    {
        // The stray %R rows, the second and fourth in the text counting the header as first, each
        // give a warning; the row under %F keeps task_id 5 and gets null for the missing
        // task_name, and RSRC, named after %E with no rows, is not listed.
        var file = XerReader.Read("ERMHDR\t19.12\n%R\t1\n%T\tTASK\n%R\t5\n%F\ttask_id\ttask_name\n%R\t5\n%E\n%T\tRSRC\n");
        Assert.Equal(new[] { "line 2: %R before %T/%F — ignored", "line 4: %R before %T/%F — ignored" }, file.Warnings);
        Assert.Equal(("5", null), (file.Rows.Table("TASK").Single()["task_id"], file.Rows.Table("TASK")[0]["task_name"]));
        Assert.Equal(new[] { "TASK" }, file.Rows.Tables);
        Assert.Contains("is this an XER file?", XerReader.Read("garbage").Warnings.Single());
    }

    // Verbs on the wire

    [Theory]
    [InlineData("tasks:update", "tasks_update", Risk.Write, true, 20)]
    [InlineData("tasks:delete", "tasks_delete", Risk.Destructive, true, null)]
    [InlineData("project:summary", "project_summary", Risk.Read, false, null)]
    public void Verb_catalog_finds_verbs_by_wire_and_tool_name(string name, string tool, Risk risk, bool changes, int? confirmOver)
    {
        // The tool name swaps the wire name's colon for an underscore and the ack type appends
        // ':ack'; only tasks:update asks for confirmation, above 20 items.
        var verb = VerbCatalog.ByName(name)!;
        Assert.Same(verb, VerbCatalog.ByToolName(tool));
        Assert.Equal((risk, changes, confirmOver, name + ":ack"), (verb.Risk, verb.ChangesData, verb.ConfirmOverItems, verb.AckType));
        Assert.Null(VerbCatalog.ByToolName(name));
        Assert.Null(VerbCatalog.ByName("tasks:explode"));
    }

    [Fact]
    public void Envelope_payload_and_ack_read_and_write_as_the_connector_does()
    {
        using var envelope = JsonDocument.Parse("""{"type":"tasks:query","requestId":"r1","payload":{"fields":["name","start"],"limit":5}}""");
        var call = VerbCall.FromWire(envelope.RootElement.GetProperty("type").GetString()!, envelope.RootElement.GetProperty("payload"));
        var payload = call.PayloadAs<TasksQueryPayload>();
        Assert.Equal(new[] { "name", "start" }, payload.Fields);
        Assert.Equal((5, null), (payload.Limit, payload.Offset));
        Assert.Equal("""{"fields":["name","start"],"limit":5}""", call.Wire!.Value.GetRawText());

        var ok = VerbAck.Success(VerbJson.ToElement(new LinkDto { PredUid = 1, SuccUid = 2, Type = LinkType.SS }));
        // Acks use camelCase names and the link type's name, write the zero lag, and leave out
        // error and stateVersion on success.
        Assert.Equal("""{"ok":true,"result":{"predUid":1,"succUid":2,"type":"SS","lagMinutes":0}}""", JsonSerializer.Serialize(ok, VerbJson.Options));
        var fail = JsonSerializer.Serialize(VerbAck.Fail("busy", "retry shortly") with { StateVersion = 7 }, VerbJson.Options);
        Assert.Equal("""{"ok":false,"error":{"code":"busy","message":"retry shortly"},"stateVersion":7}""", fail);
        var back = JsonSerializer.Deserialize<VerbAck>(fail, VerbJson.Options)!;
        Assert.Equal((false, "busy", 7L), (back.Ok, back.Error!.Code, back.StateVersion!.Value));
    }

    [Fact]
    public void A_payload_that_does_not_read_as_the_verbs_is_kept_with_its_error()
    {
        using var wire = JsonDocument.Parse("""{"limit":"many"}""");
        // Binding fails lazily: FromWire accepts the string limit, PayloadAs throws, and Wire
        // still holds the raw text.
        var call = VerbCall.FromWire("tasks:query", wire.RootElement);
        Assert.Throws<JsonException>(() => call.PayloadAs<TasksQueryPayload>());
        Assert.Equal("""{"limit":"many"}""", call.Wire!.Value.GetRawText());
        Assert.Null(VerbCall.FromWire("tasks:explode", wire.RootElement).Payload);
        Assert.Throws<ArgumentException>(() => new VerbCall("tasks:query", new PingPayload()).PayloadAs<TasksQueryPayload>());
    }
}
