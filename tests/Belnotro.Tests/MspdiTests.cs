/*
 * Reads project XML through MspdiReader and checks the document it builds: project fields, outline
 * parents, link strings and lags, resources and rates, declared custom fields and calendars. It
 * also checks the static parsers for durations, dates and link text. Later tests pass an
 * MspdiDocument through the import steps FixedCosts.Fold, SourceIds.Restore,
 * ImportedFields.WithData and Intake.Apply, each returning a changed document. Sample files come
 * from the Samples folder beside the test binaries, and ReadText wraps small fragments in a
 * namespaced Project root so edge cases need no file.
 */
using System.Text;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;
using Belnotro.Protocol.Mspdi;
using Xunit;

namespace Belnotro.Tests;

public class MspdiTests
{
    /// <summary>
    /// Internal so that other test classes can share the same sample files.
    /// </summary>
    internal static string Sample(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Samples", name);

    static MspdiDocument ReadText(string body) =>
        MspdiReader.Read(new MemoryStream(Encoding.UTF8.GetBytes($"<Project xmlns=\"http://schemas.microsoft.com/project\">{body}</Project>")));

    [Fact]
    public void Mspdi_read_gives_project_outline_links_resources_fields_and_calendar()
    {
        using var stream = File.OpenRead(Sample("sample.mspdi.xml"));
        // The sample is read whole under these explicit limits.
        var doc = MspdiReader.Read(stream, new ImportLimits(4, 2, 2, 2, 1, 1_000_000));

        Assert.Equal(("Footbridge", "Standard", 4), (doc.Project.Name, doc.Project.CalendarName, doc.Tasks.Count));
        // Tasks 2 and 3 sit under task 1, while the first and last tasks have no parent.
        Assert.Equal(new int?[] { null, 1, 1, null }, doc.Tasks.Select(t => t.ParentUid));
        var deck = doc.Tasks.Single(t => t.Uid == 3);
        // Predecessor text gives the uid, type and lag in minutes, and a bare uid stands for a
        // plain FS link. 200 percent units show as "[2]".
        Assert.Equal(("2FS+480m", "4", "Welder[2]"), (deck.Predecessors, deck.Successors, deck.ResourceNames));
        Assert.Equal(new[] { (2, 3, 480), (3, 4, 0) }, doc.Links.Select(l => (l.PredUid, l.SuccUid, l.LagMinutes)));

        var welder = doc.Resources.Single(r => r.Name == "Welder");
        // The rate keeps its raw text "45/h", and max units stay in percent.
        Assert.Equal(("45/h", 150.0, ResourceType.Material), (welder.StandardRate!.Raw, welder.MaxUnitsPercent, doc.Resources[1].Type));
        Assert.Equal(200, doc.Assignments.Single(a => a.TaskUid == 3).UnitsPercent);

        // The Text1 value reaches the task both as its numbered slot and under the declared field.
        var foundations = doc.Tasks.Single(t => t.Uid == 2);
        Assert.Equal("Crew A", foundations.Text!.Single(v => v.Index == 1).Value);
        // The field value points at its declaration by id, and the declaration carries the
        // declared name.
        Assert.Equal("Crew", doc.Fields.Single(f => f.Id == foundations.Fields!.Single().Field).Name);

        var cal = doc.Calendars.Single();
        Assert.Equal(new[] { "Mon", "Tue" }, cal.WorkingDays);
        // A working day with no times of its own takes the default shifts.
        Assert.Equal(MspdiCalendarParser.DefaultShifts, cal.Days!.Single(d => d.Day == "Tue").Shifts);
        // A one-day exception reads start..end on the same date, and a recurring one adds its
        // pattern and count.
        Assert.Equal(new[] { "Spring holiday 2024-03-29..2024-03-29", "Monthly audit 2024-04-15..2024-06-15 monthly 15 x3" },
            cal.Exceptions!.Select(CalendarRecurrence.Text));
    }

    /// <summary>
    /// Only the first Name is taken; the second is skipped without overwriting it.
    /// </summary>
    [Fact]
    public void A_second_project_name_is_read_past_and_the_first_kept() =>
        Assert.Equal("Bridge", ReadText("<Name>Bridge</Name><Name>Copy</Name>").Project.Name);

    /// <summary>
    /// Only ISO 8601 durations are read. 30 seconds rounds to one minute, a day counts 24 hours
    /// (1440 + 120 = 1560) and a leading minus is kept, while "8h" or blank text gives null.
    /// </summary>
    [Theory]
    [InlineData("PT8H0M0S", 480)]
    [InlineData("PT30S", 1)]
    [InlineData("P1DT2H", 1560)]
    [InlineData("-PT1H", -60)]
    [InlineData("8h", null)]
    [InlineData(" ", null)]
    public void Durations_are_iso_8601_read_to_whole_minutes(string text, int? minutes) =>
        Assert.Equal(minutes, MspdiReader.ParseDuration(text));

    /// <summary>
    /// A date before 1900 is treated as missing, as is text that does not parse.
    /// </summary>
    [Theory]
    [InlineData("2024-03-04T08:00:00", "2024-03-04 08:00")]
    [InlineData("1899-12-31T00:00:00", null)]
    [InlineData("not a date", null)]
    public void Dates_before_1900_or_unreadable_are_missing(string text, string? expected) =>
        Assert.Equal(expected, ReadText($"<StartDate>{text}</StartDate>").Project.ProjectStart?.ToString("yyyy-MM-dd HH:mm"));

    [Theory]
    [InlineData(19, 50, 480, null)]   // percent of the predecessor's 960 minutes
    [InlineData(7, 4800, 480, null)]  // tenths of a minute
    [InlineData(8, 28800, 2880, true)] // elapsed
    public void Link_lags_follow_their_format(int format, int lag, int minutes, bool? elapsed)
    {
        // The predecessor lasts 16 hours, 960 minutes, which the percent lag format scales: 50
        // percent gives 480.
        var doc = ReadText("<Tasks><Task><UID>1</UID><ID>1</ID><Duration>PT16H0M0S</Duration></Task>" +
            $"<Task><UID>2</UID><ID>2</ID><PredecessorLink><PredecessorUID>1</PredecessorUID><LinkLag>{lag}</LinkLag><LagFormat>{format}</LagFormat></PredecessorLink></Task></Tasks>");
        Assert.Equal((minutes, elapsed), (doc.Links.Single().LagMinutes, doc.Links.Single().LagElapsed));
    }

    /// <summary>
    /// A zero FS lag leaves the bare uid, and other types follow the uid. Lags carry their sign and
    /// "m", except that elapsed whole days of 1440 show as "ed" (2880 is "+2ed") and other elapsed
    /// lags as "em".
    /// </summary>
    [Theory]
    [InlineData(0, "FS", false, "5")]
    [InlineData(0, "SS", false, "5SS")]
    [InlineData(480, "FS", false, "5FS+480m")]
    [InlineData(2880, "FS", true, "5FS+2ed")]
    [InlineData(-30, "FF", true, "5FF-30em")]
    public void Link_strings_name_type_and_lag(int lag, string type, bool elapsed, string text) =>
        Assert.Equal(text, MspdiReader.LinkString(5, (LinkType)Enum.Parse(typeof(LinkType), type), lag, elapsed));

    [Fact]
    public void Fixed_costs_fold_into_a_cost_resource_and_leave_the_task()
    {
        // "Pour — fixed cost" is already taken, so the new resource's name adds the task uid and
        // it takes the next uid after 3. An assignment carries the 250.
        var doc = FixedCosts.Fold(new MspdiDocument
        {
            Tasks = [new TaskDto { Uid = 12, Name = "Pour", FixedCost = 250, FixedCostAccrual = "end" }],
            Resources = [new ResourceDto { Uid = 3, Id = 1, Name = "Pour — fixed cost" }],
        });
        var made = doc.Resources.Last();
        Assert.Equal(("Pour (#12) — fixed cost", 4, ResourceType.Cost, "end"), (made.Name, made.Uid, made.Type, made.AccrueAt));
        Assert.Equal((12, 4, 250.0), (doc.Assignments.Single().TaskUid, doc.Assignments.Single().ResourceUid, doc.Assignments.Single().Cost));
        // The fixed cost and its accrual leave the task, and the resource count includes the
        // folded resource.
        Assert.Equal((null, null, 2), (doc.Tasks[0].FixedCost, doc.Tasks[0].FixedCostAccrual, doc.Project.ResourceCount));
    }

    [Fact]
    public void Source_ids_restore_stamped_uids_unless_two_share_one()
    {
        // Builds a value for the Text2 slot declared under SourceIds.FieldName.
        FieldValue Stamp(string n) => new() { Field = "msp:task:Text2", Text = n };
        // Task 1's stamp 12 becomes its uid, and references to it follow. Tasks 2 and 3 share 40,
        // so both keep their file uids, and the stamp field declaration is dropped afterwards.
        var doc = SourceIds.Restore(new MspdiDocument
        {
            Fields = [FieldDefs.FromSlot(FieldEntity.Task, "Text2", SourceIds.FieldName)],
            Tasks = [new TaskDto { Uid = 1, Fields = [Stamp("12")] }, new TaskDto { Uid = 2, ParentUid = 1, Fields = [Stamp("40")] },
                     new TaskDto { Uid = 3, Fields = [Stamp("40")] }],
            Links = [new LinkDto { PredUid = 1, SuccUid = 2 }],
        });
        Assert.Equal(new[] { 12, 2, 3 }, doc.Tasks.Select(t => t.Uid));
        Assert.Equal((12, 12), (doc.Tasks[1].ParentUid!.Value, doc.Links[0].PredUid));
        Assert.Empty(doc.Fields);
        Assert.Contains("2 tasks kept the file's unique ID", doc.Warnings.Single());

        // Stamps 2 and 3 would reuse uids that other tasks still hold, so every task keeps its
        // own.
        var chain = SourceIds.Restore(new MspdiDocument
        {
            Fields = [FieldDefs.FromSlot(FieldEntity.Task, "Text2", SourceIds.FieldName)],
            Tasks = [new TaskDto { Uid = 1, Fields = [Stamp("2")] }, new TaskDto { Uid = 2, Fields = [Stamp("3")] }, new TaskDto { Uid = 3 }],
        });
        Assert.Equal(new[] { 1, 2, 3 }, chain.Tasks.Select(t => t.Uid));
    }

    [Fact]
    public void Imported_fields_keep_only_declared_fields_holding_a_value()
    {
        using var stream = File.OpenRead(Sample("sample.mspdi.xml"));
        var doc = MspdiReader.Read(stream);
        // Number3 is declared but no task holds a value in it, so WithData drops it and keeps
        // Crew.
        doc = doc with { Fields = [.. doc.Fields, FieldDefs.FromSlot(FieldEntity.Task, "Number3", "Unused")] };
        Assert.Equal(new[] { "Crew" }, ImportedFields.WithData(doc).Fields.Select(f => f.Name));
    }

    [Fact]
    public void Intake_holds_a_task_with_an_actual_finish_as_finished()
    {
        var doc = new MspdiDocument { Tasks = [new TaskDto { Uid = 7, Name = "Cure", PercentComplete = 60, RemainingDurationMinutes = 120, ActualStart = new DateTime(2024, 3, 4), ActualFinish = new DateTime(2024, 3, 5) }] };
        // The actual finish overrides the stored 60 percent and 120 remaining minutes, and one
        // note explains it. The money lookup returns nothing.
        var result = Intake.Apply(doc, _ => new Dictionary<int, Intake.Money>(), stored: true);
        Assert.Equal((100, 0), (result.Doc.Tasks[0].PercentComplete, result.Doc.Tasks[0].RemainingDurationMinutes));
        Assert.Contains("read as finished", Assert.Single(result.Notes));
    }

    [Theory]
    [InlineData(6, 2, 0b0100010, 0, 0, 0, "weekly every 2 mon,fri")]
    [InlineData(5, 1, 0, 8, 4, 0, "monthly last fri")]
    [InlineData(3, 1, 0, 1, 0, 11, "yearly first weekday dec")]
    [InlineData(2, 1, 0, 0, 0, 0, "yearly 25 jan")]
    [InlineData(1, 3, 0, 0, 0, 0, "daily every 3")]
    public void Msp_recurrence_reads_and_writes_back(int type, int period, int days, int item, int position, int month, string text)
    {
        // Every case gets the same 25, which is the day in the "yearly 25 jan" pattern. With
        // monthFromZero, a month of 0 reads as jan and 11 as dec.
        var fields = new MspRecurrence.Fields(type, period, days, item, position, month, 25, 0, false);
        var rule = MspRecurrence.Read(fields, monthFromZero: true);
        Assert.Equal(text, CalendarRecurrence.PatternText(rule));
        // Writing the rule back and reading it again must give the same text.
        Assert.Equal(text, CalendarRecurrence.PatternText(MspRecurrence.Read(MspRecurrence.Write(rule, monthFromZero: true), monthFromZero: true)));
    }
}
