/*
 * Drives StandInFixture through Send, which takes a verb name and an optional JSON payload and
 * returns an ack holding either ok and result or an error code. Ok and Error unwrap those replies,
 * and Plan and Task build and read a small scheduled project. Each test checks both the reply and
 * the application state, read back through msp.App with the enums under M. Changes made with an
 * undoLabel are expected on the undo list, and refused payloads must leave that list empty.
 */
using System.Text.Json;
using Xunit;
using M = Microsoft.Office.Interop.MSProject;

namespace Belnotro.Tests;

/// <summary>The project-wide verbs: options, information, update, move, calculate, baselines, custom fields, calendars.</summary>
public class ProjectVerbTests
{
    /// <summary>
    /// Fails with the full ack text as the message when ok is false, so the error code is visible;
    /// otherwise returns the result object.
    /// </summary>
    private static JsonElement Ok(JsonElement ack)
    {
        Assert.True(ack.GetProperty("ok").GetBoolean(), ack.ToString());
        return ack.GetProperty("result");
    }

    /// <summary>
    /// Returns the short code that the tests compare, such as refused, bad-payload, not-found or
    /// read-only.
    /// </summary>
    private static string Error(JsonElement ack) => ack.GetProperty("error").GetProperty("code").GetString()!;

    /// <summary>Three linked one-day tasks starting Monday 2027-01-04 08:00.</summary>
    private static StandInFixture Plan()
    {
        var msp = new StandInFixture();
        // Tasks are created first so they take uids 1, 2 and 3, which the link payload relies on.
        Ok(msp.Send("tasks:create", """{"undoLabel":"Add","items":[{"name":"Dig"},{"name":"Pour"},{"name":"Cure"}]}"""));
        Ok(msp.Send("links:add", """{"undoLabel":"Link","links":[{"predUid":1,"succUid":2},{"predUid":2,"succUid":3}]}"""));
        // The start is set after linking, so the chain lands on consecutive days: Dig on Monday 4,
        // Pour on Tuesday 5, Cure on Wednesday 6.
        Ok(msp.Send("project:info", """{"set":{"projectStart":"2027-01-04T08:00:00"}}"""));
        return msp;
    }

    /// <summary>
    /// The $$ raw string marks interpolation with double braces, which leaves single braces free
    /// for the JSON.
    /// </summary>
    private static JsonElement Task(StandInFixture msp, int uid) => Ok(msp.Send("task:get", $$"""{"uid":{{uid}}}""")).GetProperty("task");

    [Fact]
    public void Options_are_read_written_and_read_back_with_the_earlier_values()
    {
        using var msp = new StandInFixture();
        var read = Ok(msp.Send("project:options")).GetProperty("options");
        Assert.Equal("percent", read.GetProperty("assignmentUnits").GetString());
        Assert.Equal("d", read.GetProperty("durationUnits").GetString());

        // The padded, mixed-case " Hours " is accepted. The unknown work unit fortnight and
        // hoursPerDay each produce a warning and are left out of changed.
        var set = Ok(msp.Send("project:options", """{"set":{"durationUnits":" Hours ","assignmentUnits":"decimal","defaultTaskType":"FixedWork","newTasksManual":true,"autoCalculate":false,"workUnits":"fortnight","hoursPerDay":7}}"""));
        Assert.Equal(new[] { "durationUnits", "assignmentUnits", "defaultTaskType", "newTasksManual", "autoCalculate" },
            set.GetProperty("changed").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("decimal", set.GetProperty("options").GetProperty("assignmentUnits").GetString());
        Assert.Equal("percent", set.GetProperty("before").GetProperty("assignmentUnits").GetString());
        // before has no entry for the rejected workUnits.
        Assert.False(set.GetProperty("before").TryGetProperty("workUnits", out _));
        Assert.Equal(2, set.GetProperty("warnings").GetArrayLength());   // the unknown unit and hoursPerDay
        // The options reach the application: Hours becomes pjHour, and autoCalculate false becomes
        // manual calculation.
        Assert.Equal(M.PjUnit.pjHour, msp.App.ActiveProject.DefaultDurationUnits);
        Assert.Equal(M.PjCalculation.pjManual, msp.App.Calculation);
        // project:summary reports the same options block.
        Assert.Equal("decimal", Ok(msp.Send("project:summary")).GetProperty("options").GetProperty("assignmentUnits").GetString());

        // Once ReadOnly is set, the same plain read that succeeded above fails with read-only.
        msp.ReadOnly = true;
        Assert.Equal("read-only", Error(msp.Send("project:options")));
    }

    [Fact]
    public void Info_writes_dates_and_summary_fields_and_NA_clears_the_status_date()
    {
        using var msp = new StandInFixture();
        var set = Ok(msp.Send("project:info", """{"set":{"statusDate":"2027-01-29T17:00:00","title":"Bridge","manager":"Ann"}}"""));
        Assert.Equal(new[] { "statusDate", "title", "manager" }, set.GetProperty("changed").EnumerateArray().Select(e => e.GetString()));
        // An unset status date reads as the minimum date, and an untitled project reads as an
        // empty string.
        Assert.Equal("0001-01-01T00:00:00", set.GetProperty("before").GetProperty("statusDate").GetString());
        Assert.Equal("", set.GetProperty("before").GetProperty("title").GetString());
        Assert.Equal("Ann", msp.App.ActiveProject.Manager);
        // With no undoLabel, the change is recorded under a fixed project info label.
        Assert.Equal("belnotro: project info", msp.App.GetUndoListItem(1));

        // Sending the minimum date clears the status date: info no longer lists it and the
        // application shows NA.
        var cleared = Ok(msp.Send("project:info", """{"set":{"statusDate":"0001-01-01T00:00:00"}}"""));
        Assert.False(cleared.GetProperty("info").TryGetProperty("statusDate", out _));
        Assert.Equal("NA", msp.App.ActiveProject.StatusDate);
        Assert.Equal("Bridge", Ok(msp.Send("project:info")).GetProperty("info").GetProperty("title").GetString());
    }

    [Fact]
    public void Update_sets_progress_through_the_status_date_and_reschedules_given_tasks()
    {
        using var msp = Plan();
        // With no date in the payload and no status date set yet, update is refused.
        Assert.Equal("refused", Error(msp.Send("project:update", """{"undoLabel":"Upd"}""")));

        Ok(msp.Send("project:info", """{"set":{"statusDate":"2027-01-05T12:00:00"}}"""));
        // The status date is used. Dig is done, Pour is half done at noon of its day (four of
        // eight hours), and Cure is untouched.
        var update = Ok(msp.Send("project:update", """{"undoLabel":"Upd"}"""));
        Assert.Equal("2027-01-05T12:00:00", update.GetProperty("date").GetString());
        Assert.Equal(new[] { 100, 50, 0 }, new[] { 1, 2, 3 }.Select(uid => Task(msp, uid).GetProperty("percentComplete").GetInt32()));

        // Uid 42 does not exist, so it is skipped with a warning and only task 3 is rescheduled.
        // Its work moves past the 6th at 17:00 to the next morning, Thursday 7 at 08:00.
        var moved = Ok(msp.Send("project:update", """{"undoLabel":"Resched","date":"2027-01-06T17:00:00","reschedule":true,"uids":[3,42]}"""));
        Assert.False(moved.GetProperty("wholeProject").GetBoolean());
        Assert.Contains("uid 42", moved.GetProperty("warnings")[0].GetString());
        Assert.Equal("2027-01-07T08:00:00", Task(msp, 3).GetProperty("start").GetString());
        // When no listed uid exists there is nothing to update, and the call is refused.
        Assert.Equal("refused", Error(msp.Send("project:update", """{"undoLabel":"Upd","date":"2027-01-06T17:00:00","uids":[42]}""")));
    }

    [Fact]
    public void Move_shifts_the_start_and_calculate_reports_the_mode()
    {
        using var msp = Plan();
        // A move needs a date.
        Assert.Equal("bad-payload", Error(msp.Send("project:move", """{"undoLabel":"Move"}""")));
        // from reports the old start. Moving four weeks, Monday to Monday, takes Cure from
        // Wednesday 6 January to Wednesday 3 February.
        var move = Ok(msp.Send("project:move", """{"undoLabel":"Move","date":"2027-02-01T08:00:00"}"""));
        Assert.Equal("2027-01-04T08:00:00", move.GetProperty("from").GetString());
        Assert.Equal("2027-02-03T08:00:00", Task(msp, 3).GetProperty("start").GetString());
        Assert.Equal("belnotro: Move", msp.App.GetUndoListItem(1));

        // Calculation is switched to manual directly on the application; calculate still runs and
        // reports the mode.
        msp.App.Calculation = M.PjCalculation.pjManual;
        var calc = Ok(msp.Send("project:calculate"));
        Assert.True(calc.GetProperty("calculated").GetBoolean());
        Assert.False(calc.GetProperty("autoCalculate").GetBoolean());
    }

    [Fact]
    public void A_repeated_query_after_a_move_reads_the_moved_dates()
    {
        using var msp = Plan();
        // A local helper, so each call sends a fresh query; the second call must see the moved
        // date, not the earlier one.
        string Start() => Ok(msp.Send("tasks:query", """{"fields":["start"]}""")).GetProperty("tasks")[0].GetProperty("start").GetString()!;
        Assert.Equal("2027-01-04T08:00:00", Start());
        Ok(msp.Send("project:move", """{"undoLabel":"Move","date":"2027-02-01T08:00:00"}"""));
        Assert.Equal("2027-02-01T08:00:00", Start());
    }

    [Fact]
    public void Baselines_are_saved_and_cleared_by_number_interim_and_uids()
    {
        using var msp = Plan();
        // Saving the default baseline twice reports overwrote false, then true.
        Assert.False(Ok(msp.Send("baseline:save", """{"undoLabel":"BL"}""")).GetProperty("overwrote").GetBoolean());
        Assert.True(Ok(msp.Send("baseline:save", """{"undoLabel":"BL"}""")).GetProperty("overwrote").GetBoolean());
        Ok(msp.Send("baseline:save", """{"undoLabel":"BL3","baselineNumber":3,"uids":[1,3]}"""));
        // Saving with an unknown uid fails with connector-error, unlike clear below, which skips
        // the unknown uid with a warning.
        Assert.Equal("connector-error", Error(msp.Send("baseline:save", """{"undoLabel":"BL3","baselineNumber":3,"uids":[2,42]}""")));
        // Interim plan 2 is saved for task 2 only.
        Assert.Equal(2, Ok(msp.Send("baseline:save", """{"undoLabel":"IP","interim":2,"uids":[2]}""")).GetProperty("interim").GetInt32());
        // Task 1 holds baseline 0 and the baseline 3 saved for uids 1 and 3.
        Assert.Equal(new[] { 0, 3 }, Task(msp, 1).GetProperty("baselines").EnumerateArray().Select(b => b.GetProperty("number").GetInt32()));
        var starts = Ok(msp.Send("tasks:query", """{"fields":["start2"]}""")).GetProperty("tasks");
        // Querying start2 gives start1To10 only for task 2, the task that got interim plan 2.
        Assert.Equal(new[] { false, true, false }, starts.EnumerateArray().Select(t => t.TryGetProperty("start1To10", out _)));

        // Clearing baseline 3 for uid 3 plus the unknown 42 succeeds with one warning.
        var clear = Ok(msp.Send("baseline:clear", """{"undoLabel":"Clear","baselineNumber":3,"uids":[3,42]}"""));
        Assert.Equal(3, clear.GetProperty("baselineNumber").GetInt32());
        Assert.Single(clear.GetProperty("warnings").EnumerateArray());
        // Task 3 keeps only baseline 0, while task 1 keeps both of its baselines.
        Assert.Equal(new[] { 0 }, Task(msp, 3).GetProperty("baselines").EnumerateArray().Select(b => b.GetProperty("number").GetInt32()));
        Assert.Equal(2, Task(msp, 1).GetProperty("baselines").GetArrayLength());
        // With only unknown uids, clear is refused; baseline:edit refuses a payload that names
        // only a baseline number.
        Assert.Equal("refused", Error(msp.Send("baseline:clear", """{"undoLabel":"Clear","uids":[42]}""")));
        Assert.Equal("refused", Error(msp.Send("baseline:edit", """{"undoLabel":"Edit","baselineNumber":1}""")));
    }

    /// <summary>
    /// Values just past those accepted above: baselineNumber -1 and 11 and interim 0 and 11,
    /// against the 0, 3 and interim 2 that succeed.
    /// </summary>
    [Theory]
    [InlineData("baseline:save", """{"undoLabel":"x","interim":11}""")]
    [InlineData("baseline:save", """{"undoLabel":"x","baselineNumber":-1}""")]
    [InlineData("baseline:clear", """{"undoLabel":"x","interim":0}""")]
    [InlineData("baseline:clear", """{"undoLabel":"x","baselineNumber":11}""")]
    public void A_baseline_slot_out_of_range_is_a_bad_payload(string verb, string payload)
    {
        using var msp = new StandInFixture();
        Assert.Equal("bad-payload", Error(msp.Send(verb, payload)));
    }

    [Fact]
    public void Rename_keeps_a_title_in_use_unless_told_to_overwrite()
    {
        using var msp = new StandInFixture();
        // Field names match in any case, so text1 here and Text1 below are the same field.
        Ok(msp.Send("fields:rename", """{"undoLabel":"T","entity":"task","field":"text1","title":"Owner"}"""));
        // The field already has a title, so a new title is refused unless overwriteExisting is
        // set.
        Assert.Equal("refused", Error(msp.Send("fields:rename", """{"undoLabel":"T","entity":"task","field":"Text1","title":"Lead"}""")));
        var renamed = Ok(msp.Send("fields:rename", """{"undoLabel":"T","entity":"task","field":"Text1","title":"Lead","overwriteExisting":true}"""));
        // The reply carries the title that was replaced.
        Assert.Equal("Owner", renamed.GetProperty("previousTitle").GetString());
        // Entity names match in any case too.
        Ok(msp.Send("fields:rename", """{"undoLabel":"T","entity":"Resource","field":"Number3","title":"Grade"}"""));
        Assert.Equal("Lead", msp.App.CustomFieldGetName(M.PjCustomField.pjCustomTaskText1));
        Assert.Equal("Grade", Ok(msp.Send("fields:list", """{"entity":"resource"}""")).GetProperty("fields")[0].GetProperty("title").GetString());
    }

    /// <summary>
    /// Refused payloads: a blank title, the project entity, a field number with no slot, a rollup
    /// with no title or formula, a value list together with a formula, and an unknown rollup.
    /// </summary>
    [Theory]
    [InlineData("fields:rename", """{"undoLabel":"T","entity":"task","field":"Text1","title":"  "}""")]
    [InlineData("fields:rename", """{"undoLabel":"T","entity":"project","field":"Text1","title":"X"}""")]
    [InlineData("fields:rename", """{"undoLabel":"T","entity":"task","field":"Text99","title":"X"}""")]
    [InlineData("fields:define", """{"undoLabel":"D","field":"Number9","rollup":"sum"}""")]
    [InlineData("fields:define", """{"undoLabel":"D","field":"Number9","values":["1"],"formula":"[Work]"}""")]
    [InlineData("fields:define", """{"undoLabel":"D","field":"Number9","title":"N","rollup":"median"}""")]
    public void Field_payloads_the_handlers_refuse(string verb, string payload)
    {
        using var msp = new StandInFixture();
        Assert.Equal("bad-payload", Error(msp.Send(verb, payload)));
        // An empty undo list shows the refusal came before anything was written.
        Assert.Equal(0, msp.App.GetUndoListCount());
    }

    [Fact]
    public void Define_sets_a_title_a_value_list_and_a_formula()
    {
        using var msp = new StandInFixture();
        // Values are trimmed, matched without case, and blanks are dropped, so Design, " design "
        // and "" leave Design and Build. Without allowOtherValues the list is restricted.
        var list = Ok(msp.Send("fields:define", """{"undoLabel":"D","field":"Text5","title":"Phase","values":["Design"," design ","","Build"]}"""));
        // With a title also given, the value list is the second applied entry.
        Assert.Equal("value list 2 value(s), restricted", list.GetProperty("applied")[1].GetString());
        // No title is given this time, so the earlier title is kept and reported, and the value
        // list is the first entry; it replaces the two stored values.
        var again = Ok(msp.Send("fields:define", """{"undoLabel":"D","field":"Text5","values":["A","B","C"],"allowOtherValues":true,"formula":""}"""));
        Assert.Equal("Phase", again.GetProperty("previousTitle").GetString());
        Assert.Equal("value list 3 value(s) (replaced 2), other values allowed", again.GetProperty("applied")[0].GetString());
        // The stored field is flagged as a value list, read straight from the fixture's project
        // data.
        Assert.Equal((int)M.PjCustomFieldAttribute.pjFieldAttributeValueList, ((Belnotro.Stubs.MsProject.StandInProject)msp.App.ActiveProject).Data.CustomFields[nameof(M.PjCustomField.pjCustomTaskText5)].Attribute);

        // A formula with a rollup is reported as one applied entry after the title.
        var formula = Ok(msp.Send("fields:define", """{"undoLabel":"D","field":"Number2","title":"Double","formula":"[Duration]*2","rollup":"max"}"""));
        Assert.Equal("formula [Duration]*2 (rollup max)", formula.GetProperty("applied")[1].GetString());
        Assert.Equal("Double", msp.App.CustomFieldGetName(M.PjCustomField.pjCustomTaskNumber2));
        // The last change sits on top of the undo list under the given label.
        Assert.Equal("belnotro: D", msp.App.GetUndoListItem(1));
    }

    [Fact]
    public void Calendars_get_week_days_exceptions_with_recurrence_and_resource_time()
    {
        using var msp = Plan();
        // Day names match in any case and a shift may end at 24:00. changed lists each day in
        // lower case with its shifts, and each exception by name.
        var std = Ok(msp.Send("calendars:update", """{"undoLabel":"Cal","name":"standard","days":[{"day":"FRI","working":true,"shifts":["08:00-12:00"]},{"day":"sat","working":true,"shifts":["09:00-13:00","14:00-24:00"]}],"exceptions":[{"name":"Tue off","start":"2027-01-05T00:00:00","working":false},{"name":"Long","start":"2027-01-06T00:00:00","working":true,"shifts":["06:00-18:00"]}]}"""));
        Assert.Equal(new[] { "fri:08:00-12:00", "sat:09:00-13:00,14:00-24:00", "exception:Tue off", "exception:Long" },
            std.GetProperty("changed").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("""["06:00-18:00"]""", std.GetProperty("calendar").GetProperty("exceptions")[1].GetProperty("shifts").GetRawText());
        Assert.Equal("2027-01-06T06:00:00", Task(msp, 2).GetProperty("start").GetString());   // Tuesday is off, Wednesday starts at 6

        // Night is created as a copy of Standard and made the project calendar. removeExceptions
        // matches names without case, so long removes Long.
        var night = Ok(msp.Send("calendars:update", """{"undoLabel":"Cal","name":"Night","createFrom":"Standard","setAsProjectCalendar":true,"removeExceptions":["Tue off","long"],"exceptions":[{"name":"Fortnightly","start":"2027-01-04T00:00:00","finish":"2027-02-28T00:00:00","working":false,"recurrence":{"kind":"weekly","every":2,"days":["Mon"]}},{"name":"Monthly","start":"2027-01-01T00:00:00","working":false,"recurrence":{"kind":"monthly","day":15,"occurrences":3}}]}"""));
        Assert.True(night.GetProperty("created").GetBoolean());
        // The monthly rule on day 15 with three occurrences from 1 January covers 15 January, 15
        // February and 15 March, so it finishes at 23:59 on 15 March.
        Assert.Equal("2027-03-15T23:59:00", night.GetProperty("calendar").GetProperty("exceptions")[1].GetProperty("finish").GetString());
        Assert.Equal("Night", msp.App.ActiveProject.Calendar.Name);
        Assert.Equal("2027-01-05T08:00:00", Task(msp, 1).GetProperty("start").GetString());   // Monday 4th falls on the rule

        // The resources take uids 1 and 2, so uid 2 below is Crane.
        Ok(msp.Send("resources:create", """{"undoLabel":"R","items":[{"name":"Welder"},{"name":"Crane"}]}"""));
        var crane = Ok(msp.Send("calendars:update", """{"undoLabel":"Cal","resourceUid":2,"days":[{"day":"Sun","working":true,"shifts":["10:00-14:00"]}]}""")).GetProperty("calendar");
        Assert.Equal(2, crane.GetProperty("resourceUid").GetInt32());
        Assert.Contains("Sun", crane.GetProperty("workingDays").EnumerateArray().Select(d => d.GetString()));
        // WeekDays index 1 is the Sunday just made working on the resource's own calendar.
        Assert.True(msp.App.ActiveProject.Resources[2].Calendar.WeekDays[1].Working);
    }

    /// <summary>
    /// A blank name, an unknown calendar or resource, deleting Standard, and a shift not written as
    /// HH:MM-HH:MM are each refused with their own code.
    /// </summary>
    [Theory]
    [InlineData("""{"undoLabel":"C","name":" "}""", "bad-payload")]
    [InlineData("""{"undoLabel":"C","name":"Nope"}""", "not-found")]
    [InlineData("""{"undoLabel":"C","resourceUid":9}""", "not-found")]
    [InlineData("""{"undoLabel":"C","name":"Standard","delete":true}""", "refused")]
    [InlineData("""{"undoLabel":"C","name":"Standard","days":[{"day":"Mon","working":true,"shifts":["8-noon"]}]}""", "bad-payload")]
    public void Calendar_updates_the_handler_refuses(string payload, string code)
    {
        using var msp = new StandInFixture();
        Assert.Equal(code, Error(msp.Send("calendars:update", payload)));
        // Nothing reaches the undo list when the handler refuses.
        Assert.Equal(0, msp.App.GetUndoListCount());
    }
}
