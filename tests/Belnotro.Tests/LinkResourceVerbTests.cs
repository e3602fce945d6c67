using System.Text.Json;
using Xunit;
using M = Microsoft.Office.Interop.MSProject;

namespace Belnotro.Tests;

/// <summary>links:*, resources:* and assignments:* verbs, and resources:level, against the MS Project stand-in.</summary>
public class LinkResourceVerbTests
{
    /// <summary>
    /// The tests address these tasks as unique ids 1, 2, 3… in the order the names are given, so
    /// reordering the names changes which task each payload hits.
    /// </summary>
    private static StandInFixture WithTasks(params string[] names)
    {
        var msp = new StandInFixture();
        foreach (var name in names) msp.App.ActiveProject.Tasks.Add(name);
        return msp;
    }

    /// <summary>
    /// Passing the whole reply as the assertion message means a failed call shows its error body in
    /// the test output.
    /// </summary>
    private static JsonElement Ok(JsonElement ack)
    {
        Assert.True(ack.GetProperty("ok").GetBoolean(), ack.ToString());
        return ack.GetProperty("result");
    }

    /// <summary>
    /// A result with no "failed" array gives an empty array, so Assert.Equal against a list of
    /// codes also proves nothing else failed; e.g. {"uid":9,"code":"not-found"} becomes
    /// "9:not-found".
    /// </summary>
    private static string[] Codes(JsonElement result) =>
        result.TryGetProperty("failed", out var failed) ? failed.EnumerateArray().Select(f => $"{f.GetProperty("uid")}:{f.GetProperty("code").GetString()}").ToArray() : [];

    private static string ErrorCode(JsonElement ack) => ack.GetProperty("error").GetProperty("code").GetString()!;

    private static List<M.Resource> Resources(StandInFixture msp) => msp.App.ActiveProject.Resources.Cast<M.Resource>().ToList();

    /// <summary>
    /// Collected task by task, so the order is the tasks' row order and then each task's own
    /// assignment order; assertions on sequences rely on that.
    /// </summary>
    private static List<M.Assignment> Assignments(StandInFixture msp) =>
        msp.App.ActiveProject.Tasks.Cast<M.Task>().SelectMany(t => t.Assignments.Cast<M.Assignment>()).ToList();

    /// <summary>
    /// Example: pred 1, succ 3, type FF, lag 2880 with lagElapsed present renders as "1&gt;3 FF
    /// 2880e"; the "e" is added whenever the property exists, whatever its value.
    /// </summary>
    private static IEnumerable<string> Links(StandInFixture msp) => Ok(msp.Send("links:query")).GetProperty("links").EnumerateArray()
        .Select(l => $"{l.GetProperty("predUid")}>{l.GetProperty("succUid")} {l.GetProperty("type").GetString()} {l.GetProperty("lagMinutes")}{(l.TryGetProperty("lagElapsed", out _) ? "e" : "")}")
        .OrderBy(s => s);

    [Fact]
    public void Links_add_takes_types_and_lags_and_reports_bad_specs_and_refused_links()
    {
        using var msp = WithTasks("Dig", "Pour", "Frame");
        var result = Ok(msp.Send("links:add", """
            {"undoLabel":"Link","links":[{"predUid":1,"succUid":2},{"predUid":2,"succUid":3,"type":"SS","lagMinutes":-480},
            {"predUid":1,"succUid":3,"type":"FF","lagMinutes":2880,"lagElapsed":true},
            {"predUid":9,"succUid":2},{"predUid":2,"succUid":2},{"predUid":3,"succUid":1}]}
            """));

        // Only 1>2, 2>3 and 1>3 are made: pred 9 does not exist, 2>2 links a task to itself, and
        // 3>1 would close the loop 1>2>3>1.
        Assert.Equal(3, result.GetProperty("succeeded").GetInt32());
        // The refused loop is reported under uid 1, its successor, and the missing task under 9.
        Assert.Equal(new[] { "9:not-found", "2:refused", "1:com-error" }, Codes(result));
        Assert.StartsWith("3->1:", result.GetProperty("rejected")[0].GetString());
        Assert.Equal(new[] { "1>2 FS 0", "1>3 FF 2880e", "2>3 SS -480" }, Links(msp));
        // The undo list entry is the request's undoLabel with "belnotro: " in front.
        Assert.Equal("belnotro: Link", msp.App.GetUndoListItem(1));
    }

    [Fact]
    public void Links_remove_deletes_pairs_then_every_link_on_the_given_tasks_once()
    {
        using var msp = WithTasks("A", "B", "C", "D");
        Ok(msp.Send("links:chain", """{"undoLabel":"Chain","orderedUids":[1,2,3,4]}"""));

        var result = Ok(msp.Send("links:remove", """
            {"undoLabel":"Unlink","pairs":[{"predUid":1,"succUid":2},{"predUid":4,"succUid":1}],"allOnUids":[3,2,77]}
            """));

        // The chain made 1>2, 2>3 and 3>4. The pair 1>2 removes one link, and 4>1 never existed,
        // so it reports "1:not-found". Tasks 3 and 2 then remove 2>3 and 3>4, with 2>3 counted
        // once although both ends were listed. That makes 3 in all, and 77 is not found.
        Assert.Equal(3, result.GetProperty("removedCount").GetInt32());
        Assert.Equal(3, result.GetProperty("succeeded").GetInt32());
        Assert.Equal(new[] { "1:not-found", "77:not-found" }, Codes(result));
        Assert.Empty(Links(msp));
    }

    [Fact]
    public void Links_chain_bridges_missing_uids_and_skips_summaries()
    {
        using var msp = WithTasks("Phase", "A", "B");
        // Indenting A and B under Phase makes Phase (uid 1) a summary task, which skipSummaries
        // must drop from the chain.
        msp.App.ActiveProject.Tasks[2].OutlineLevel = 2;
        msp.App.ActiveProject.Tasks[3].OutlineLevel = 2;

        var result = Ok(msp.Send("links:chain", """{"undoLabel":"Chain","orderedUids":[1,2,99,3],"skipSummaries":true,"type":"SS","lagMinutes":60}"""));

        // With 1 skipped as a summary and 99 missing, the chain closes over the gap: 2 links
        // straight to 3 with the requested SS type and 60-minute lag.
        Assert.Equal(1, result.GetProperty("linksCreated").GetInt32());
        Assert.Equal(1, result.GetProperty("skippedSummaries")[0].GetInt32());
        Assert.Equal(new[] { "99:not-found" }, Codes(result));
        Assert.Equal(new[] { "2>3 SS 60" }, Links(msp));
    }

    [Fact]
    public void Resources_create_makes_work_material_and_cost_resources_and_refuses_duplicates_and_blank_names()
    {
        using var msp = new StandInFixture();
        var result = Ok(msp.Send("resources:create", """
            {"undoLabel":"Res","items":[
            {"name":"Crane","group":"Plant","maxUnitsPercent":200,"standardRate":{"amount":50,"per":"h"},"overtimeRate":{"amount":12.5,"per":" D "},"text":[{"index":3,"value":"hired"}]},
            {"name":"Concrete","type":"Material","unit":"m3"},{"name":"Permit","type":"Cost","accrueAt":"Start"},
            {"name":"Crane"},{"name":"Crew","allowDuplicate":true},{"name":"Crew"},{"name":" "}]}
            """));

        // Only the first Crew, which has allowDuplicate, is created; the later plain "Crew" is
        // still refused, so the flag applies to its own item alone.
        Assert.Equal(new[] { 1, 2, 3, 4 }, result.GetProperty("created").EnumerateArray().Select(c => c.GetProperty("uid").GetInt32()));
        // Refused items never got a resource, so they are reported under uid 0: the second Crane,
        // the second Crew and the blank name " ".
        Assert.Equal(new[] { "0:refused", "0:refused", "0:refused" }, Codes(result));
        var rows = Resources(msp);
        Assert.Equal(new[] { "Crane", "Concrete", "Permit", "Crew" }, rows.Select(r => r.Name));
        // 200 percent becomes MaxUnits 2; the rate period " D " is trimmed and lower-cased to
        // "12.5/d"; text index 3 lands in Text3.
        Assert.Equal(("Plant", 2d, "50/h", "12.5/d", "hired"), (rows[0].Group, (double)rows[0].MaxUnits, (string)rows[0].StandardRate, (string)rows[0].OvertimeRate, rows[0].Text3));
        // Type "Material" is stored as 1 and "Cost" as 2, with accrueAt "Start" mapped to pjStart.
        Assert.Equal((1, "m3"), ((int)rows[1].Type, rows[1].MaterialLabel));
        Assert.Equal((2, M.PjAccrueAt.pjStart), ((int)rows[2].Type, rows[2].AccrueAt));
    }

    [Fact]
    public void Resources_create_reports_a_rate_period_it_does_not_know()
    {
        using var msp = new StandInFixture();
        var result = Ok(msp.Send("resources:create", """{"undoLabel":"Res","items":[{"name":"Crane","standardRate":{"amount":5,"per":"min"}}]}"""));

        Assert.Equal(0, result.GetProperty("succeeded").GetInt32());
        Assert.Contains("rate per must be", result.GetProperty("failed")[0].GetProperty("message").GetString());
        // A rejected rate fails the whole item, so no resource is left half-made.
        Assert.Equal(0, msp.App.ActiveProject.Resources.Count);
    }

    [Fact]
    public void Resources_update_sets_fields_counts_renamed_assignments_and_refuses_stale_names()
    {
        using var msp = WithTasks("Dig", "Pour");
        Ok(msp.Send("resources:create", """{"undoLabel":"Res","items":[{"name":"Crane"},{"name":"Crew"}]}"""));
        Ok(msp.Send("assignments:add", """{"undoLabel":"As","items":[{"taskUid":1,"resourceUid":1},{"taskUid":2,"resourceUid":1}]}"""));

        var result = Ok(msp.Send("resources:update", """
            {"undoLabel":"Upd","items":[{"uid":1,"expectName":" Crane ","set":{"name":"Tower crane","maxUnitsPercent":50,"standardRate":{"amount":60,"per":"w"},"accrueAt":"end"}},
            {"uid":2,"expectName":"crew","set":{"group":"X"}},{"uid":9,"expectName":null,"set":{"group":"Y"}}]}
            """));

        // The renamed Crane carries both assignments from setup, giving assignmentsAffected 2.
        Assert.Equal((1, 2), (result.GetProperty("succeeded").GetInt32(), result.GetProperty("assignmentsAffected").GetInt32()));
        // expectName is trimmed (" Crane " matches) but compared with case, so "crew" is stale
        // against "Crew" and its group change is skipped; a null expectName on uid 9 still fails
        // as not-found.
        Assert.Equal(new[] { "2:stale-target", "9:not-found" }, Codes(result));
        var rows = Resources(msp);
        // 50 percent becomes 0.5; per "w" gives "60/w"; lower-case "end" still maps to pjEnd.
        Assert.Equal(("Tower crane", 0.5, "60/w", M.PjAccrueAt.pjEnd), (rows[0].Name, (double)rows[0].MaxUnits, (string)rows[0].StandardRate, rows[0].AccrueAt));
        Assert.Equal("", rows[1].Group);
    }

    [Fact]
    public void Resources_delete_removes_resources_with_their_assignments_unless_the_name_is_stale()
    {
        using var msp = WithTasks("Dig");
        Ok(msp.Send("resources:create", """{"undoLabel":"Res","items":[{"name":"Crane"},{"name":"Crew"},{"name":"Truck"}]}"""));
        Ok(msp.Send("assignments:add", """{"undoLabel":"As","items":[{"taskUid":1,"resourceUid":1},{"taskUid":1,"resourceUid":3}]}"""));

        var result = Ok(msp.Send("resources:delete", """{"undoLabel":"Del","uids":[1,2,3,8],"expectNames":["Crane","Digger"]}"""));

        // expectNames pair with uids by position. Uid 1 matches Crane and is deleted, and uid 2
        // expects "Digger" but is Crew, so it stays. Uid 3 has no expected name and is deleted
        // unchecked, and uid 8 does not exist. The 2 removed assignments belong to Crane and
        // Truck.
        Assert.Equal((2, 2), (result.GetProperty("succeeded").GetInt32(), result.GetProperty("assignmentsRemoved").GetInt32()));
        Assert.Equal(new[] { "2:stale-target", "8:not-found" }, Codes(result));
        Assert.Equal(new[] { "Crew" }, Resources(msp).Select(r => r.Name));
        Assert.Empty(Assignments(msp));
    }

    [Fact]
    public void Assignments_add_assigns_by_uid_where_rows_have_moved_and_keeps_the_duration()
    {
        using var msp = WithTasks("Dig", "Pour");
        Ok(msp.Send("resources:create", """{"undoLabel":"Res","items":[{"name":"Old"},{"name":"Crane"},{"name":"Crew"}]}"""));
        // Deleting Old shifts the rows, so Crane (uid 2) and Crew (uid 3) now sit on rows 1 and 2;
        // an add that used uids as row numbers would hit the wrong resource or none.
        Ok(msp.Send("resources:delete", """{"undoLabel":"Del","uids":[1],"expectNames":["Old"]}"""));
        msp.App.ActiveProject.Tasks[2].EffortDriven = true;

        var result = Ok(msp.Send("assignments:add", """
            {"undoLabel":"Assign","items":[{"taskUid":2,"resourceUid":3,"unitsPercent":50,"cost":300},{"taskUid":2,"resourceUid":2},
            {"taskUid":7,"resourceUid":2},{"taskUid":1,"resourceUid":7},{"taskUid":2,"resourceUid":3}]}
            """));

        Assert.Equal(2, result.GetProperty("succeeded").GetInt32());
        // Task 7 and resource 7 are both missing and each is reported as 7. Repeating task 2 with
        // resource 3 is refused by Project as an existing assignment and is reported under the
        // task uid.
        Assert.Equal(new[] { "7:not-found", "7:not-found", "2:com-error" }, Codes(result));
        var rows = Assignments(msp).Select(a => (a.TaskUniqueID, a.ResourceUniqueID, (double)a.Units, a.Cost));
        Assert.Equal(new[] { (2, 3, 0.5, 300d), (2, 2, 1d, 0d) }, rows);
        // Adding resources to an effort-driven task must leave EffortDriven set as it was.
        Assert.True(msp.App.ActiveProject.Tasks[2].EffortDriven);
    }

    [Fact]
    public void Assignments_update_sets_units_work_and_cost_and_warns_on_fixed_work_tasks()
    {
        using var msp = WithTasks("Dig", "Pour");
        // Fixed work on Pour is what makes its units change draw the single warning below.
        msp.App.ActiveProject.Tasks[2].Type = M.PjTaskFixedType.pjFixedWork;
        Ok(msp.Send("resources:create", """{"undoLabel":"Res","items":[{"name":"Crane"}]}"""));
        Ok(msp.Send("assignments:add", """{"undoLabel":"As","items":[{"taskUid":1,"resourceUid":1},{"taskUid":2,"resourceUid":1}]}"""));

        var result = Ok(msp.Send("assignments:update", """
            {"undoLabel":"Upd","items":[{"assignmentUid":1,"unitsPercent":50,"workMinutes":600,"cost":99.5},{"assignmentUid":2,"unitsPercent":200},{"assignmentUid":5,"cost":1}]}
            """));

        Assert.Equal(2, result.GetProperty("succeeded").GetInt32());
        Assert.Equal(new[] { "5:not-found" }, Codes(result));
        Assert.Contains("fixed-work", Assert.Single(result.GetProperty("warnings").EnumerateArray()).GetString());
        var units = Ok(msp.Send("assignments:query", """{"resourceUids":[1]}""")).GetProperty("assignments").EnumerateArray()
            .Select(a => (a.GetProperty("unitsPercent").GetDouble(), a.GetProperty("workMinutes").GetInt32()));
        // Assignment 1 takes the given 600 work minutes, while Pour's assignment keeps 480
        // although its units go to 200 percent: on a fixed-work task the work does not follow the
        // units.
        Assert.Equal(new[] { (50d, 600), (200d, 480) }, units);
        Assert.Equal(99.5, Assignments(msp)[0].Cost);
    }

    [Fact]
    public void Assignments_remove_takes_uids_then_pairs()
    {
        using var msp = WithTasks("Dig", "Pour");
        Ok(msp.Send("resources:create", """{"undoLabel":"Res","items":[{"name":"Crane"},{"name":"Crew"}]}"""));
        Ok(msp.Send("assignments:add", """{"undoLabel":"As","items":[{"taskUid":1,"resourceUid":1},{"taskUid":1,"resourceUid":2},{"taskUid":2,"resourceUid":2}]}"""));

        var result = Ok(msp.Send("assignments:remove", """
            {"undoLabel":"Rm","assignmentUids":[1,42],"pairs":[{"taskUid":2,"resourceUid":2},{"taskUid":1,"resourceUid":1},{"taskUid":9,"resourceUid":1}]}
            """));

        Assert.Equal(2, result.GetProperty("succeeded").GetInt32());
        // Uids are handled before pairs. Assignment 1 (task 1, Crane) is therefore already gone
        // when the pair (1, 1) is reached and reports 1:not-found. The pair (2, 2) removes
        // assignment 3, and task 9 does not exist.
        Assert.Equal(new[] { "42:not-found", "1:not-found", "9:not-found" }, Codes(result));
        Assert.Equal(new[] { 2 }, Assignments(msp).Select(a => a.UniqueID));
    }

    [Fact]
    public void Resources_level_delays_overloaded_tasks_restores_the_options_and_clear_takes_it_back()
    {
        using var msp = WithTasks("Dig", "Pour", "Paint");
        Ok(msp.Send("resources:create", """{"undoLabel":"Res","items":[{"name":"Crew"}]}"""));
        Ok(msp.Send("assignments:add", """{"undoLabel":"As","items":[{"taskUid":1,"resourceUid":1},{"taskUid":2,"resourceUid":1}]}"""));
        var app = msp.App;
        // A Monday start: the delay is the start's move in elapsed minutes, and a Friday's runs over the weekend.
        app.ActiveProject.ProjectStart = new DateTime(2026, 12, 14, 8, 0, 0);

        // Within slack (the default) nothing may move: both tasks end the project.
        Assert.False(Ok(msp.Send("resources:level", """{"undoLabel":"Level"}""")).TryGetProperty("moved", out _));
        // Dig and Pour share Crew. Order "id" makes Dig keep its place and Pour wait for it.
        var result = Ok(msp.Send("resources:level", """{"undoLabel":"Level","withinSlack":false,"order":"id"}"""));

        var moved = Assert.Single(result.GetProperty("moved").EnumerateArray());
        // Each task takes one working day, so Pour's start moves from Monday 08:00 to Tuesday
        // 08:00: 1440 elapsed minutes.
        Assert.Equal((2, 1440), (moved.GetProperty("uid").GetInt32(), moved.GetProperty("delayMinutes").GetInt32()));
        Assert.True(result.GetProperty("wholeProject").GetBoolean());
        // After levelling, the application's order is back to pjLevelStandard rather than the
        // requested id, and LevelWithinSlack reads false.
        Assert.Equal((false, M.PjLevelOrder.pjLevelStandard), (app.LevelWithinSlack, app.LevelOrder));

        // Clearing with an unknown uid only warns, whereas levelling with an unknown uid is
        // refused outright, as the theory below checks.
        var cleared = Ok(msp.Send("resources:level", """{"undoLabel":"Unlevel","clear":true,"uids":[2,50]}"""));
        Assert.Equal(-1440, cleared.GetProperty("moved")[0].GetProperty("delayMinutes").GetInt32());
        Assert.Contains("uid 50", cleared.GetProperty("warnings")[0].GetString());
        // Undoing the delay puts Pour back on Dig's start.
        Assert.Equal(app.ActiveProject.Tasks[1].Start, app.ActiveProject.Tasks[2].Start);
    }

    [Fact]
    public void Resources_level_ends_when_a_placed_task_follows_the_one_it_delays()
    {
        using var msp = new StandInFixture();
        Ok(msp.Send("tasks:create", """{"undoLabel":"Add","items":[{"name":"Hoist A","durationMinutes":480},{"name":"Hoist B","durationMinutes":4800}]}"""));
        Ok(msp.Send("resources:create", """{"undoLabel":"Res","items":[{"name":"Rig"}]}"""));
        Ok(msp.Send("assignments:add", """{"undoLabel":"As","items":[{"taskUid":1,"resourceUid":1},{"taskUid":2,"resourceUid":1}]}"""));
        // Hoist A is linked to start with Hoist B while both need Rig, so delaying one for the
        // other can push back the task it waits on.
        Ok(msp.Send("links:add", """{"undoLabel":"Link","links":[{"predUid":2,"succUid":1,"type":"SS"}]}"""));

        Ok(msp.Send("resources:level", """{"undoLabel":"Level","withinSlack":false}"""));
        // The test passes only if levelling returns and the connector still answers a ping
        // afterwards.
        Ok(msp.Send("connector:ping"));
    }

    [Theory]
    [InlineData("""{"undoLabel":"Level","goal":"finish"}""", "refused")]
    [InlineData("""{"undoLabel":"Level","uids":[40]}""", "refused")]
    [InlineData("""{"undoLabel":" ","clear":true}""", "bad-payload")]
    public void Resources_level_refuses_a_goal_unknown_tasks_and_a_blank_undo_label(string payload, string code)
    {
        using var msp = WithTasks("Dig");
        // These are whole-request errors read from error.code, not per-item failures; a blank undo
        // label is rejected even for clear.
        Assert.Equal(code, ErrorCode(msp.Send("resources:level", payload)));
    }
}
