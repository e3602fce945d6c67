/*
 * Drives the window verbs through the fixture's Send and checks both the ack and the project state
 * behind it. Plan builds a four-task outline, Data reaches the project's ProjectData to inspect
 * views, tables, filters and formats directly, Result unwraps a successful ack or fails with its
 * text, and Error reads a refusal code. Each test starts from a fresh fixture, so the current
 * view, filter or selection never carries over.
 */
using System.Text.Json;
using Belnotro.Stubs.MsProject;
using Xunit;
using M = Microsoft.Office.Interop.MSProject;

namespace Belnotro.Tests;

/// <summary>The window verbs: views, tables, filters, outline, go-to, bars, text and selection.</summary>
public class WindowVerbTests
{
    /// <summary>Phase (uid 1) over Dig (2) and Pour (3), then Cure (4) at level 1.</summary>
    private static StandInFixture Plan()
    {
        var msp = new StandInFixture();
        var tasks = msp.App.ActiveProject.Tasks;
        foreach (var name in new[] { "Phase", "Dig", "Pour", "Cure" }) tasks.Add(name);
        // The task collection is 1-based, so indexes 2 and 3 are Dig and Pour, indented under
        // Phase.
        tasks[2].OutlineIndent();
        tasks[3].OutlineIndent();
        return msp;
    }

    private static ProjectData Data(StandInFixture msp) => ((StandInProject)msp.App.ActiveProject).Data;

    private static JsonElement Result(JsonElement ack) => ack.GetProperty("ok").GetBoolean() ? ack.GetProperty("result")
        : throw new Xunit.Sdk.XunitException(ack.ToString());

    private static string Error(JsonElement ack) => ack.GetProperty("error").GetProperty("code").GetString()!;

    private static int[] Selected(StandInFixture msp) =>
        msp.App.ActiveSelection.Tasks.Cast<M.Task>().Select(t => t.UniqueID).ToArray();

    [Fact]
    public void View_apply_applies_view_table_filter_group_and_zoom_and_edits_columns()
    {
        using var msp = Plan();
        var r = Result(msp.Send("view:apply", """
            {"view":"Task Sheet","table":"Schedule","filter":"Critical","highlight":true,"group":"Milestones","zoom":"weeks",
             "addColumns":["Work","Cost"],"after":"Name","removeColumns":["Free Slack"]}
            """));
        Assert.Equal(new[] { "Task Sheet", "Schedule", "Critical", "Milestones" },
            new[] { "view", "table", "filter", "group" }.Select(k => r.GetProperty(k).GetString()));
        // Work and Cost go after Name in the order given, and Free Slack is dropped from the
        // Schedule table's columns.
        Assert.Equal(new[] { "ID", "Name", "Work", "Cost", "Start", "Finish", "Total Slack" },
            r.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        // When every step succeeds the result has no warnings member at all.
        Assert.False(r.TryGetProperty("warnings", out _));
        var list = Result(msp.Send("views:list"));
        Assert.Equal("Task Sheet", list.GetProperty("currentView").GetString());
        Assert.Equal("Schedule", list.GetProperty("currentTable").GetString());
    }

    [Fact]
    public void View_apply_turns_failed_steps_into_warnings_and_runs_the_rest()
    {
        using var msp = Plan();
        // Only the table step can succeed: the filter and zoom are unknown, no column may go
        // before ID, and Nope is not a column, which makes four warnings.
        var r = Result(msp.Send("view:apply",
            """{"filter":"No such","zoom":"decades","table":"Cost","addColumns":["Work"],"before":"ID","removeColumns":["Nope"]}"""));
        Assert.Equal(new[] { "table \"Cost\"" }, r.GetProperty("applied").EnumerateArray().Select(a => a.GetString()));
        var warnings = r.GetProperty("warnings").EnumerateArray().Select(w => w.GetString()!).ToList();
        Assert.Equal(4, warnings.Count);
        Assert.Contains(warnings, w => w.Contains("first column"));
        // The failed filter leaves All Tasks in place, and the Cost table keeps its own columns
        // without Work.
        Assert.Equal("All Tasks", r.GetProperty("filter").GetString());
        Assert.Equal(new[] { "ID", "Name", "Cost" }, r.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
    }

    [Fact]
    public void View_define_creates_changes_renames_and_deletes_views()
    {
        using var msp = Plan();
        Assert.Equal("created view \"Mine\": task sheet, table \"Schedule\"",
            Result(msp.Send("view:define", """{"name":"Mine","screen":"task sheet","table":"Schedule"}""")).GetProperty("applied").GetString());
        // View names compare without case, so 'mine' clashes with Mine and, lacking overwrite, is
        // refused.
        Assert.Equal("refused", Error(msp.Send("view:define", """{"name":"mine","table":"Entry"}""")));
        // Overwrite changes only the filter; the table and screen set at creation stay, as the
        // later check on Ours shows.
        Result(msp.Send("view:define", """{"name":"Mine","filter":"Critical","overwrite":true}"""));
        Result(msp.Send("view:define", """{"name":"Pair","topView":"Mine","bottomView":"Task Form"}"""));
        Result(msp.Send("view:define", """{"name":"Mine","newName":"Ours"}"""));
        var ours = Data(msp).Views.Single(v => v.Name == "Ours");
        Assert.Equal(("Schedule", "Critical", (int)M.PjViewScreen.pjTaskSheet), (ours.Table, ours.Filter, ours.Screen));
        Assert.Equal(("Mine", "Task Form"), (Data(msp).Views.Single(v => v.Name == "Pair").Top, Data(msp).Views.Single(v => v.Name == "Pair").Bottom));

        msp.Send("view:apply", """{"view":"Ours"}""");
        var deleted = Result(msp.Send("view:define", """{"name":"Ours","delete":true}"""));
        // Deleting the current view warns once and falls back to Gantt Chart.
        Assert.Single(deleted.GetProperty("warnings").EnumerateArray());
        Assert.Equal("Gantt Chart", msp.App.ActiveProject.CurrentView);
        Assert.DoesNotContain(Data(msp).Views, v => v.Name == "Ours");
    }

    /// <summary>
    /// A blank name, deleting a missing view, a combination view with a top but no bottom, and an
    /// unknown screen are refused with the codes given.
    /// </summary>
    [Theory]
    [InlineData("""{"name":" "}""", "bad-payload")]
    [InlineData("""{"name":"Gone","delete":true}""", "not-found")]
    [InlineData("""{"name":"Pair","topView":"Gantt Chart"}""", "bad-payload")]
    [InlineData("""{"name":"Odd","screen":"hologram"}""", "bad-payload")]
    public void View_define_refuses_bad_requests(string payload, string code)
    {
        using var msp = Plan();
        Assert.Equal(code, Error(msp.Send("view:define", payload)));
    }

    [Fact]
    public void Table_define_builds_renames_and_deletes_tables()
    {
        using var msp = Plan();
        var r = Result(msp.Send("table:define",
            """{"name":"Lean","columns":[{"field":"Name","title":"Task","width":30},{"field":"Duration","align":"right"}]}"""));
        Assert.Equal(2, r.GetProperty("columns").GetInt32());
        var lean = Data(msp).Tables.Single(t => t.Name == "Lean");
        // A column without title or width gets a null title and width 10.
        Assert.Equal(new[] { ("Name", "Task", 30), ("Duration", (string?)null, 10) }, lean.Columns.Select(c => (c.Field, c.Title, c.Width)));
        Assert.Equal((int)M.PjAlignment.pjRight, lean.Columns[1].Align);

        // Redefining an existing table without overwrite is refused; with it, newName renames and
        // the columns are replaced.
        Assert.Equal("refused", Error(msp.Send("table:define", """{"name":"Lean","columns":[{"field":"Work"}]}""")));
        Result(msp.Send("table:define", """{"name":"Lean","newName":"Slim","columns":[{"field":"Work"},{"field":"Cost"}],"overwrite":true}"""));
        Assert.Equal(new[] { "Work", "Cost" }, Data(msp).Tables.Single(t => t.Name == "Slim").Columns.Select(c => c.Field));
        // A single option can change on an existing table without resending its columns.
        Result(msp.Send("table:define", """{"name":"Slim","lockFirstColumn":false}"""));
        Assert.False(Data(msp).Tables.Single(t => t.Name == "Slim").LockFirstColumn);

        msp.Send("view:apply", """{"table":"Slim"}""");
        // Lower-case 'slim' finds Slim; deleting the current table warns and switches to Entry.
        var deleted = Result(msp.Send("table:define", """{"name":"slim","delete":true}"""));
        Assert.Single(deleted.GetProperty("warnings").EnumerateArray());
        Assert.Equal("Entry", msp.App.ActiveProject.CurrentTable);
        Assert.DoesNotContain(Data(msp).Tables, t => t.Name == "Slim");
    }

    /// <summary>
    /// A blank field is a bad payload, while a field name the project does not know is refused; an
    /// option alone, with no columns for a table that does not exist, is a bad payload, and
    /// renaming a missing table is not-found.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"T","columns":[{"field":"Name"},{"field":" "}]}""", "bad-payload")]
    [InlineData("""{"name":"T","columns":[{"field":"Nonsense"}]}""", "refused")]
    [InlineData("""{"name":"T","columns":[{"field":"Name","align":"diagonal"}]}""", "bad-payload")]
    [InlineData("""{"name":"T","showInMenu":true}""", "bad-payload")]
    [InlineData("""{"name":"T","newName":"U"}""", "not-found")]
    public void Table_define_refuses_bad_requests(string payload, string code)
    {
        using var msp = Plan();
        Assert.Equal(code, Error(msp.Send("table:define", payload)));
    }

    [Fact]
    public void Filter_define_builds_renames_and_deletes_filters()
    {
        using var msp = Plan();
        var r = Result(msp.Send("filter:define", """
            {"name":"Late work","criteria":[{"field":"% Complete","test":"<","value":"100"},
             {"field":"Finish","test":"before","value":"2025-01-01","operation":"or"},{"field":"Name","value":"Dig"}]}
            """));
        Assert.Equal(3, r.GetProperty("lines").GetInt32());
        var lines = Data(msp).Filters.Single(f => f.Name == "Late work").Lines;
        // Tests are stored in their long form, '<' and 'before' both as 'is less than' and a
        // missing test as 'equals'; the first line has no operation and later ones default to And.
        Assert.Equal(new[] { ("% Complete", "is less than", (string?)null), ("Finish", "is less than", "Or"), ("Name", "equals", "And") },
            lines.Select(l => (l.Field, l.Test, l.Operation)));

        Result(msp.Send("filter:define", """{"name":"Late work","newName":"Behind"}"""));
        Result(msp.Send("filter:define", """{"name":"Behind","showSummaryTasks":false}"""));
        Assert.False(Data(msp).Filters.Single(f => f.Name == "Behind").ShowSummaryTasks);
        msp.Send("view:apply", """{"filter":"Behind"}""");
        // Deleting the applied filter warns once and puts back All Tasks.
        Assert.Single(Result(msp.Send("filter:define", """{"name":"Behind","delete":true}""")).GetProperty("warnings").EnumerateArray());
        Assert.Equal("All Tasks", msp.App.ActiveProject.CurrentFilter);
    }

    /// <summary>
    /// An unknown test or operation is a bad payload; reusing an existing filter's name such as
    /// Critical is refused; deleting a filter that does not exist is not-found.
    /// </summary>
    [Theory]
    [InlineData("""{"name":"F","criteria":[{"field":"Name","test":"resembles","value":"x"}]}""", "bad-payload")]
    [InlineData("""{"name":"F","criteria":[{"field":"Name","value":"x"},{"field":"Work","test":"=","value":"1","operation":"xor"}]}""", "bad-payload")]
    [InlineData("""{"name":"Critical","criteria":[{"field":"Name","value":"x"}]}""", "refused")]
    [InlineData("""{"name":"F","delete":true}""", "not-found")]
    public void Filter_define_refuses_bad_requests(string payload, string code)
    {
        using var msp = Plan();
        Assert.Equal(code, Error(msp.Send("filter:define", payload)));
    }

    [Fact]
    public void Filter_set_flags_the_tasks_applies_the_filter_and_clear_restores_the_previous_one()
    {
        using var msp = Plan();
        msp.Send("view:apply", """{"filter":"Milestones"}""");
        // Uids 2 and 4 get Flag20 set and 99 is reported in failed; a filter named belnotro is
        // applied and becomes current.
        var r = Result(msp.Send("filter:set", """{"undoLabel":"Show","uids":[2,4,99]}"""));
        Assert.Equal(2, r.GetProperty("flagged").GetInt32());
        Assert.Equal(99, r.GetProperty("failed")[0].GetProperty("uid").GetInt32());
        Assert.Equal("belnotro", msp.App.ActiveProject.CurrentFilter);
        Assert.Equal(new[] { 2, 4 }, msp.App.ActiveProject.Tasks.Cast<M.Task>().Where(t => t.Flag20).Select(t => t.UniqueID));
        Assert.Equal("belnotro: Show", msp.App.GetUndoListItem(1));

        // A second set clears the earlier flags, so only uid 3 stays flagged.
        Result(msp.Send("filter:set", """{"undoLabel":"Show","uids":[3]}"""));
        Assert.Equal(new[] { 3 }, msp.App.ActiveProject.Tasks.Cast<M.Task>().Where(t => t.Flag20).Select(t => t.UniqueID));

        // Clear restores Milestones, the filter current before the first set rather than the
        // belnotro one, and clears every flag.
        Result(msp.Send("filter:clear", """{"undoLabel":"Clear"}"""));
        Assert.Equal("Milestones", msp.App.ActiveProject.CurrentFilter);
        Assert.DoesNotContain(msp.App.ActiveProject.Tasks.Cast<M.Task>(), t => t.Flag20);
    }

    [Fact]
    public void Filter_set_uses_a_free_flag_when_flag20_has_a_title_and_needs_an_undo_label()
    {
        using var msp = Plan();
        // With Flag20 titled, the verb falls back to Flag19 and says so in a warning; tasks[1]
        // below is Phase, uid 1.
        msp.App.CustomFieldRename(M.PjCustomField.pjCustomTaskFlag20, "Approved");
        var r = Result(msp.Send("filter:set", """{"undoLabel":"Show","uids":[1,2]}"""));
        Assert.Contains("Flag19", r.GetProperty("warnings")[0].GetString());
        Assert.True(msp.App.ActiveProject.Tasks[1].Flag19);
        // An undoLabel of only spaces is refused as a bad payload.
        Assert.Equal("bad-payload", Error(msp.Send("filter:set", """{"undoLabel":" ","uids":[1]}""")));
    }

    [Fact]
    public void View_outline_shows_all_a_level_or_the_given_summaries()
    {
        using var msp = Plan();
        bool Collapsed() => Data(msp).Tasks[0].Collapsed;
        // Showing level 1 collapses Phase, the only summary.
        Assert.Equal("showing outline level 1", Result(msp.Send("view:outline", """{"level":1}""")).GetProperty("applied").GetString());
        Assert.True(Collapsed());
        Result(msp.Send("view:outline", """{"all":true}"""));
        Assert.False(Collapsed());

        // Of uids 1, 2 and 99 only Phase is a summary; Dig, which has no children, and the unknown
        // 99 each give a warning.
        var r = Result(msp.Send("view:outline", """{"uids":[1,2,99],"expand":false}"""));
        Assert.Equal("collapsed 1 summary", r.GetProperty("applied").GetString());
        Assert.Equal(2, r.GetProperty("warnings").GetArrayLength());
        Assert.True(Collapsed());
        // Without expand the uids are expanded.
        Result(msp.Send("view:outline", """{"uids":[1]}"""));
        Assert.False(Collapsed());
    }

    /// <summary>
    /// An empty payload and a level below 1 are both bad payloads.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("""{"level":0}""")]
    public void View_outline_needs_all_a_level_from_1_or_uids(string payload)
    {
        using var msp = Plan();
        Assert.Equal("bad-payload", Error(msp.Send("view:outline", payload)));
    }

    [Fact]
    public void View_goto_selects_the_row_expanding_its_ancestors_and_scrolls_to_a_date()
    {
        using var msp = Plan();
        msp.Send("view:outline", """{"level":1}""");
        // Going to Pour while Phase is collapsed expands Phase, selects only Pour and scrolls the
        // timescale to the given date.
        Result(msp.Send("view:goto", """{"uid":3,"date":"2025-02-01T00:00:00"}"""));
        Assert.Equal(new[] { 3 }, Selected(msp));
        Assert.False(Data(msp).Tasks[0].Collapsed);
        Assert.Equal(new DateTime(2025, 2, 1), ((StandInProject)msp.App.ActiveProject).App.WindowOf((StandInProject)msp.App.ActiveProject).TimescaleDate);
        Assert.Equal("refused", Error(msp.Send("view:goto", """{"uid":99}""")));
        // A missing task is refused, and a call with no uid is a bad payload.
        Assert.Equal("bad-payload", Error(msp.Send("view:goto")));
    }

    [Fact]
    public void Tasks_select_replaces_or_extends_the_selection()
    {
        using var msp = Plan();
        // The unknown 99 is skipped, so two tasks are selected.
        Assert.Equal(2, Result(msp.Send("tasks:select", """{"uids":[2,3,99]}""")).GetProperty("selected").GetInt32());
        Assert.Equal(new[] { 2, 3 }, Selected(msp));
        Result(msp.Send("tasks:select", """{"uids":[4],"add":true}"""));
        Assert.Equal(new[] { 2, 3, 4 }, Selected(msp));
        Result(msp.Send("tasks:select", """{"uids":[1]}"""));
        Assert.Equal(new[] { 1 }, Selected(msp));
        // When no uid matches, nothing is selected and the earlier selection is left as it was.
        Assert.Equal(0, Result(msp.Send("tasks:select", """{"uids":[99]}""")).GetProperty("selected").GetInt32());
        Assert.Equal(new[] { 1 }, Selected(msp));
    }

    [Fact]
    public void View_bars_creates_edits_and_deletes_styles_toggles_bars_and_formats_tasks()
    {
        using var msp = Plan();
        Assert.StartsWith("created bar style \"Late\"", Result(msp.Send("view:bars",
            """{"style":{"name":"Late","from":"Start","to":"Finish","showFor":"Critical","row":2,"color":"#FF8000"}}""")).GetProperty("applied").GetString());
        // An update changes only the fields sent: the named color red is stored as pjRed and thin
        // as a middle rectangle shape, while from, to and row keep their created values.
        Assert.StartsWith("updated", Result(msp.Send("view:bars", """{"style":{"name":"Late","color":"red","shape":"thin","pattern":"solid"}}""")).GetProperty("applied").GetString());
        var late = Data(msp).BarStyles.Single(b => b.Name == "Late");
        Assert.Equal(("Start", "Finish", 2, "pjRed", (int?)(int)M.PjBarShape.pjRectangleMiddle, (int?)(int)M.PjFillPattern.pjSolidFillPattern), (late.From, late.To, late.Row, late.Color, late.MiddleShape, late.MiddlePattern));

        Result(msp.Send("view:bars", """{"toggles":{"critical":true,"baseline":1,"slack":false}}"""));
        // Toggles are stored under fixed names in a fixed order, baseline 1 becoming Baseline1,
        // whatever the request's order; slack false is still recorded.
        Assert.Equal(new[] { "Baseline1", "Slack", "Critical" }, Data(msp).BarToggles.Keys);

        var f = Result(msp.Send("view:bars", """{"taskFormat":{"uids":[2,3,99],"color":"#00FF00","insideText":"Name"}}"""));
        // Uid 99 is skipped and the color is echoed as sent.
        Assert.Equal("formatted bars of 2 task(s) #00FF00", f.GetProperty("applied").GetString());
        Assert.Equal("#00FF00", Data(msp).BarFormats[3].Color);
        // reset removes a task's bar format entirely, leaving only uid 2.
        Result(msp.Send("view:bars", """{"taskFormat":{"uids":[3],"reset":true}}"""));
        Assert.Equal(new[] { 2 }, Data(msp).BarFormats.Keys);

        Result(msp.Send("view:bars", """{"deleteStyle":"Late"}"""));
        Assert.DoesNotContain(Data(msp).BarStyles, b => b.Name == "Late");
        // Deleting a style that is gone is refused.
        Assert.Equal("refused", Error(msp.Send("view:bars", """{"deleteStyle":"Late"}""")));
    }

    /// <summary>
    /// Bad payloads: nothing to do, an unknown toggle sent with a delete, a row outside the allowed
    /// range, an unknown color and empty toggles; refused: a new style with no from and to, and a
    /// task format whose uids all miss.
    /// </summary>
    [Theory]
    [InlineData("""{}""", "bad-payload")]
    [InlineData("""{"toggles":{"late":true},"deleteStyle":"Task"}""", "bad-payload")]
    [InlineData("""{"style":{"name":"New"}}""", "refused")]
    [InlineData("""{"style":{"name":"Task","row":5}}""", "bad-payload")]
    [InlineData("""{"style":{"name":"Task","color":"mauve"}}""", "bad-payload")]
    [InlineData("""{"toggles":{}}""", "bad-payload")]
    [InlineData("""{"taskFormat":{"uids":[99]}}""", "refused")]
    public void View_bars_refuses_bad_requests(string payload, string code)
    {
        using var msp = Plan();
        Assert.Equal(code, Error(msp.Send("view:bars", payload)));
    }

    [Fact]
    public void View_bars_and_text_need_a_view_that_shows_them()
    {
        using var msp = Plan();
        msp.Send("view:apply", """{"view":"Task Sheet"}""");
        // Task Sheet draws no bars and Timeline has no text rows, so each verb is refused and no
        // toggle is stored.
        Assert.Equal("refused", Error(msp.Send("view:bars", """{"toggles":{"critical":true}}""")));
        msp.Send("view:apply", """{"view":"Timeline"}""");
        Assert.Equal("refused", Error(msp.Send("view:text", """{"items":[{"uids":[2],"bold":true}]}""")));
        Assert.Empty(Data(msp).BarToggles);
    }

    [Fact]
    public void View_text_formats_the_rows_of_the_given_uids_and_resets_them()
    {
        using var msp = Plan();
        var r = Result(msp.Send("view:text", """{"items":[{"uids":[2,4,99],"bold":true,"color":"#FF0000","cellColor":"navy","size":12}]}"""));
        Assert.Equal("formatted the text of 2 row(s) #FF0000 on navy bold 12pt", r.GetProperty("applied").GetString());
        Assert.Single(r.GetProperty("warnings").EnumerateArray());
        var dig = Data(msp).TextFormats[2];
        // Colors are stored with red in the low byte: #FF0000 becomes 0x0000FF, and navy, #000080,
        // becomes 0x800000.
        Assert.Equal((true, 12, 0x0000FF, 0x800000), (dig.Bold, dig.Size, dig.Color, dig.BackColor));
        // Only uids 2 and 4 are formatted; 99 yields the single warning.
        Assert.Equal(new[] { 2, 4 }, Data(msp).TextFormats.Keys);
        Result(msp.Send("view:text", """{"items":[{"uids":[4],"reset":true}]}"""));
        Assert.Equal(new[] { 2 }, Data(msp).TextFormats.Keys);
    }

    /// <summary>
    /// Even with valid items, a request that includes category styles is refused, and in every case
    /// no text format is written.
    /// </summary>
    [Theory]
    [InlineData("""{}""", "bad-payload")]
    [InlineData("""{"items":[{"uids":[2],"color":"plaid"}]}""", "bad-payload")]
    [InlineData("""{"items":[{"uids":[99],"bold":true}]}""", "refused")]
    [InlineData("""{"styles":[{"category":"critical","bold":true}],"items":[{"uids":[2],"bold":true}]}""", "refused")]
    public void View_text_refuses_bad_requests_and_category_styles(string payload, string code)
    {
        using var msp = Plan();
        Assert.Equal(code, Error(msp.Send("view:text", payload)));
        Assert.Empty(Data(msp).TextFormats);
    }

    [Fact]
    public void Window_verbs_need_the_addressed_file_to_be_the_active_one()
    {
        using var msp = Plan();
        // file:link returns an id for the current file; after NewProject that file is no longer
        // active, so window verbs addressed to it are refused with not-active until it is
        // activated again.
        var fileId = Result(msp.Send("file:link")).GetProperty("fileId").GetString();
        msp.App.NewProject();
        var ack = msp.Send("tasks:select", """{"uids":[2]}""", fileId);
        Assert.Equal("not-active", Error(ack));
        msp.App.Projects[1].Activate();
        Assert.Equal(1, Result(msp.Send("tasks:select", """{"uids":[2]}""", fileId)).GetProperty("selected").GetInt32());
    }
}
