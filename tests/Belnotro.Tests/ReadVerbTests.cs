/*
 * Runs each read verb through the fixture's Send against a four-task plan and checks the JSON ack.
 * Plan builds the project in the fixture's App, Ok asserts success and unwraps the result, and
 * Ints turns a result list into uids. Every test starts from its own fresh fixture and disposes
 * it, so edits never leak between tests.
 */
using System.Text.Json;
using Microsoft.Office.Interop.MSProject;
using Xunit;

namespace Belnotro.Tests;

/// <summary>The read verbs, each against a small plan in the MS Project stand-in.</summary>
public class ReadVerbTests
{
    /// <summary>
    /// Build (1) over Pour foundation (2) and Erect deck (3), then Paint (4); links 2→3 and 3→4 (FS + 1 day);
    /// Welder (1) on Pour at 100% and on Deck at 50%; Concrete (2) a material; Text1 titled "Side".
    /// </summary>
    private static StandInFixture Plan()
    {
        var msp = new StandInFixture();
        var p = msp.App.ActiveProject;
        p.ProjectStart = new DateTime(2025, 3, 3, 8, 0, 0);
        var tasks = new[] { "Build", "Pour foundation", "Erect deck", "Paint" }.Select(n => p.Tasks.Add(n)).ToArray();
        // Level 2 puts Pour and Erect deck under Build, which becomes their summary task; Paint
        // stays at level 1.
        tasks[1].OutlineLevel = 2;
        tasks[2].OutlineLevel = 2;
        tasks[2].TaskDependencies.Add(tasks[1]);
        // The 480-minute lag is one eight-hour working day, reported later as '3FS+1 days'.
        tasks[3].TaskDependencies.Add(tasks[2], PjTaskLinkType.pjFinishToStart, 480);
        tasks[1].Text1 = "North";
        tasks[2].Text1 = "South";
        tasks[0].Notes = "Main phase";
        var welder = p.Resources.Add("Welder");
        // Type 1 makes Concrete a material resource, so it has no resource calendar and matches
        // the Material filter.
        p.Resources.Add("Concrete").Type = 1;
        tasks[1].Assignments.Add(2, welder.UniqueID, 1);
        // Units of 0.5 read back as 50 percent.
        tasks[2].Assignments.Add(3, welder.UniqueID, 0.5);
        msp.App.CustomFieldRename(PjCustomField.pjCustomTaskText1, "Side");
        return msp;
    }

    private static JsonElement Ok(StandInFixture msp, string verb, string payload = "{}")
    {
        var ack = msp.Send(verb, payload);
        // The ack text is the failure message, so a refused read shows its error code.
        Assert.True(ack.GetProperty("ok").GetBoolean(), ack.ToString());
        return ack.GetProperty("result");
    }

    private static int[] Ints(JsonElement list, string? member = null) =>
        list.EnumerateArray().Select(e => (member is null ? e : e.GetProperty(member)).GetInt32()).ToArray();

    [Fact]
    public void Ping_and_files_list_answer_with_no_project_open_where_other_reads_refuse()
    {
        using var msp = Plan();
        // NewProject adds Project2 and makes it active, so Project1 is listed first and inactive.
        msp.App.NewProject();
        var files = Ok(msp, "files:list").GetProperty("files");
        Assert.Equal(new[] { "Project1", "Project2" }, files.EnumerateArray().Select(f => f.GetProperty("projectName").GetString()));
        Assert.Equal(new[] { false, true }, files.EnumerateArray().Select(f => f.GetProperty("active").GetBoolean()));
        Assert.Equal(4, files[0].GetProperty("taskCount").GetInt32());

        msp.App.FileCloseEx(PjSaveType.pjDoNotSave);
        // Closing twice leaves no project open: ping and files:list still answer, while
        // project:summary is refused with no-project.
        msp.App.FileCloseEx(PjSaveType.pjDoNotSave);
        Assert.False(Ok(msp, "connector:ping").GetProperty("projectOpen").GetBoolean());
        Assert.Equal(0, Ok(msp, "files:list").GetProperty("files").GetArrayLength());
        Assert.Equal("no-project", msp.Send("project:summary").GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void Project_summary_reads_counts_dates_named_fields_and_options()
    {
        using var msp = Plan();
        var r = Ok(msp, "project:summary");
        Assert.Equal(4, r.GetProperty("taskCount").GetInt32());
        Assert.Equal(2, r.GetProperty("resourceCount").GetInt32());
        Assert.Equal(new DateTime(2025, 3, 3, 8, 0, 0), r.GetProperty("projectStart").GetDateTime());
        // Chained one-day tasks give the finish: Pour on 3 March, Erect deck on the 4th, a one-day
        // lag over the 5th, and Paint from 08:00 to 17:00 on the 6th.
        Assert.Equal(new DateTime(2025, 3, 6, 17, 0, 0), r.GetProperty("projectFinish").GetDateTime());
        Assert.Equal("Side", r.GetProperty("namedCustomFields")[0].GetProperty("title").GetString());
        // Dirty is true because the plan was built and never saved.
        Assert.True(r.GetProperty("dirty").GetBoolean());
        Assert.Equal("percent", r.GetProperty("options").GetProperty("assignmentUnits").GetString());
    }

    /// <summary>
    /// Filters are applied before paging. Name, resource and text matches ignore case; underUid
    /// keeps the summary with its children; belowUid 2 keeps the rows after uid 2 and summary false
    /// drops summaries; only Build both lacks predecessors and sits at level 1; a limit of 0 from
    /// offset 1 still returns uid 2, and an offset past the end gives an empty list.
    /// </summary>
    [Theory]
    [InlineData("""{"filters":{"nameRegex":"^(pour|paint)"}}""", new[] { 2, 4 })]
    [InlineData("""{"filters":{"underUid":1}}""", new[] { 1, 2, 3 })]
    [InlineData("""{"filters":{"belowUid":2,"summary":false}}""", new[] { 3, 4 })]
    [InlineData("""{"filters":{"resourceName":"WELDER"}}""", new[] { 2, 3 })]
    [InlineData("""{"filters":{"textEquals":[{"index":1,"value":"north"}]}}""", new[] { 2 })]
    [InlineData("""{"filters":{"noPredecessors":true,"outlineLevelMax":1}}""", new[] { 1 })]
    [InlineData("""{"limit":0,"offset":1}""", new[] { 2 })]
    [InlineData("""{"offset":9}""", new int[0])]
    public void Tasks_query_filters_then_pages(string payload, int[] uids)
    {
        using var msp = Plan();
        var r = Ok(msp, "tasks:query", payload);
        Assert.Equal(uids, Ints(r.GetProperty("tasks"), "uid"));
        Assert.Equal(uids.Length, r.GetProperty("returned").GetInt32());
    }

    [Fact]
    public void Tasks_query_returns_only_the_fields_asked_for()
    {
        using var msp = Plan();
        // Only the four named fields come back: text1 arrives inside a text array and start is
        // absent; totalMatched counts the filtered tasks.
        var r = Ok(msp, "tasks:query", """{"fields":["parentUid","predecessors","durationMinutes","text1"],"filters":{"uids":[3,4]}}""");
        Assert.Equal(2, r.GetProperty("totalMatched").GetInt32());
        var deck = r.GetProperty("tasks")[0];
        Assert.Equal(1, deck.GetProperty("parentUid").GetInt32());
        Assert.Equal("South", deck.GetProperty("text")[0].GetProperty("value").GetString());
        Assert.Equal(480, deck.GetProperty("durationMinutes").GetInt32());
        Assert.False(deck.TryGetProperty("start", out _));
        // Paint's predecessor text names uid 3, the link type and the lag in days.
        Assert.Equal("3FS+1 days", r.GetProperty("tasks")[1].GetProperty("predecessors").GetString());
    }

    /// <summary>
    /// Unknown field names are listed together, text31 among them; a bad regex names nameRegex; an
    /// unknown uid is refused rather than a bad payload; assignments:query needs exactly one of
    /// taskUids and resourceUids, and an empty list counts as none.
    /// </summary>
    [Theory]
    [InlineData("tasks:query", """{"fields":["start","bogus","text31"]}""", "bad-payload", "bogus, text31")]
    [InlineData("tasks:query", """{"filters":{"nameRegex":"(unclosed"}}""", "bad-payload", "nameRegex")]
    [InlineData("task:get", """{"uid":99}""", "refused", "uid 99")]
    [InlineData("assignments:query", """{"taskUids":[2],"resourceUids":[1]}""", "bad-payload", "exactly one")]
    [InlineData("assignments:query", """{"taskUids":[]}""", "bad-payload", "exactly one")]
    [InlineData("fields:list", """{"entity":"assignment"}""", "bad-payload", "entity")]
    public void Read_verbs_refuse_what_their_handlers_check(string verb, string payload, string code, string message)
    {
        using var msp = Plan();
        var error = msp.Send(verb, payload).GetProperty("error");
        Assert.Equal(code, error.GetProperty("code").GetString());
        Assert.Contains(message, error.GetProperty("message").GetString());
    }

    [Fact]
    public void Task_get_reads_one_task_with_its_links_and_assignments()
    {
        using var msp = Plan();
        var r = Ok(msp, "task:get", """{"uid":3}""");
        Assert.Equal("Erect deck", r.GetProperty("task").GetProperty("name").GetString());
        Assert.Equal(new[] { 2 }, Ints(r.GetProperty("predecessors"), "predUid"));
        // Erect deck's successor is Paint, reached by the link with the 480-minute lag.
        Assert.Equal(480, r.GetProperty("successors")[0].GetProperty("lagMinutes").GetInt32());
        Assert.Equal(50, r.GetProperty("assignments")[0].GetProperty("unitsPercent").GetDouble());
        Assert.Equal("Main phase", Ok(msp, "task:get", """{"uid":1}""").GetProperty("notes").GetString());
    }

    [Fact]
    public void Resources_query_filters_by_type_and_name()
    {
        using var msp = Plan();
        Assert.Equal(new[] { 1, 2 }, Ints(Ok(msp, "resources:query").GetProperty("resources"), "uid"));
        var material = Ok(msp, "resources:query", """{"filters":{"type":"Material"}}""").GetProperty("resources");
        Assert.Equal("Concrete", material.EnumerateArray().Single().GetProperty("name").GetString());
        var welder = Ok(msp, "resources:query", """{"filters":{"nameRegex":"^w"}}""").GetProperty("resources")[0];
        // assignmentCount counts Welder's two assignments, and maxUnitsPercent reports 100 though
        // it was never set.
        Assert.Equal(2, welder.GetProperty("assignmentCount").GetInt32());
        Assert.Equal(100, welder.GetProperty("maxUnitsPercent").GetDouble());
    }

    [Fact]
    public void Assignments_query_reads_by_tasks_or_by_resources_in_percent()
    {
        using var msp = Plan();
        var byTask = Ok(msp, "assignments:query", """{"taskUids":[3,2,99]}""").GetProperty("assignments");
        // Results follow the order of the uids asked for, and the unknown 99 is skipped without
        // error.
        Assert.Equal(new[] { 3, 2 }, Ints(byTask, "taskUid"));
        var byResource = Ok(msp, "assignments:query", """{"resourceUids":[1,2]}""").GetProperty("assignments");
        // Concrete has no assignments, so only Welder's two appear, at 100 and 50 percent.
        Assert.Equal(new[] { 100.0, 50.0 }, byResource.EnumerateArray().Select(a => a.GetProperty("unitsPercent").GetDouble()));
    }

    [Fact]
    public void Calendars_list_reads_base_and_work_resource_calendars()
    {
        using var msp = Plan();
        var r = Ok(msp, "calendars:list");
        Assert.Equal("Standard", r.GetProperty("projectCalendar").GetString());
        Assert.Equal(new[] { "08:00-12:00", "13:00-17:00" }, r.GetProperty("baseCalendars")[0].GetProperty("days")[0].GetProperty("shifts").EnumerateArray().Select(s => s.GetString()));
        // Only Welder, a work resource, has a resource calendar; Concrete, a material, has none.
        var welder = r.GetProperty("resourceCalendars").EnumerateArray().Single();
        Assert.Equal(1, welder.GetProperty("resourceUid").GetInt32());
        Assert.Equal("Standard", welder.GetProperty("baseCalendar").GetString());
    }

    [Fact]
    public void Fields_list_reads_titles_and_sampled_usage()
    {
        using var msp = Plan();
        var field = Ok(msp, "fields:list", """{"includeUsage":true}""").GetProperty("fields")[0];
        Assert.Equal("Text1", field.GetProperty("field").GetString());
        Assert.Equal("Side", field.GetProperty("title").GetString());
        // Two tasks, Pour and Erect deck, hold a Text1 value.
        Assert.Equal(2, field.GetProperty("usedBySampled").GetInt32());
    }

    [Fact]
    public void Links_query_reads_the_links_of_the_given_tasks_once_each()
    {
        using var msp = Plan();
        // With no uids both links are read.
        Assert.Equal(new[] { 2, 3 }, Ints(Ok(msp, "links:query").GetProperty("links"), "predUid"));
        // The link from 2 to 3 touches both given tasks yet is listed once.
        var links = Ok(msp, "links:query", """{"uids":[2,3]}""").GetProperty("links");
        Assert.Equal(new[] { 3, 4 }, Ints(links, "succUid"));
        Assert.Equal("FS", links[1].GetProperty("type").GetString());
    }

    [Fact]
    public void Selection_get_reads_the_selected_rows()
    {
        using var msp = Plan();
        // The selection covers rows 2 and 3, Pour and Erect deck.
        msp.App.SelectRow(2, false, 1);
        var r = Ok(msp, "selection:get");
        Assert.Equal(new[] { 2, 3 }, Ints(r.GetProperty("uids")));
        Assert.Equal("Erect deck", r.GetProperty("names")[1].GetString());
    }

    [Fact]
    public void Timeline_get_walks_the_timeline_rows_and_puts_the_view_back()
    {
        using var msp = Plan();
        foreach (var uid in new[] { 4, 2, 1 }) msp.App.TaskOnTimeline(uid, false);
        var r = Ok(msp, "timeline:get");
        // Build and Paint share the first row; Pour overlaps Build, so it takes a second.
        Assert.Equal(new[] { 1, 4, 2 }, Ints(r.GetProperty("uids")));
        Assert.Equal(2, r.GetProperty("rows").GetInt32());
        Assert.Equal(1, r.GetProperty("bars").GetInt32());
        // The verb leaves Gantt Chart as the current view once it has walked the timeline.
        Assert.Equal("Gantt Chart", msp.App.ActiveProject.CurrentView);
    }

    [Fact]
    public void Views_list_reads_views_tables_filters_and_the_current_ones()
    {
        using var msp = Plan();
        msp.App.ViewApply("Task Sheet");
        var r = Ok(msp, "views:list");
        Assert.Equal("Task Sheet", r.GetProperty("currentView").GetString());
        Assert.Contains("Timeline", r.GetProperty("views").EnumerateArray().Select(v => v.GetProperty("name").GetString()));
        Assert.Contains("Tracking", r.GetProperty("taskTables").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal("All Resources", r.GetProperty("resourceFilters")[0].GetString());
    }
}
