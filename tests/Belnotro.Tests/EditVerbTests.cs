/*
 * Sends each editing verb through StandInFixture.Send and checks the ack against the row outline
 * it leaves behind. Every test starts from the same six-row plan built by Plan. A failure of a
 * single item is reported under result.failed, with its code in item order, and the other items
 * still run. A refusal of the whole payload comes back as a top-level error code with no result.
 * Outline reads the tasks in row order as name/level, so each assertion pins both the order and
 * the nesting.
 */
using System.Text.Json;
using Xunit;
using M = Microsoft.Office.Interop.MSProject;

namespace Belnotro.Tests;

public class EditVerbTests
{
    /// <summary>
    /// Enumerates the active project's tasks in row order.
    /// </summary>
    static IEnumerable<M.Task> Tasks(StandInFixture msp) => msp.App.ActiveProject.Tasks.Cast<M.Task>();

    /// <summary>The rows as "name/level", in row order.</summary>
    static string Outline(StandInFixture msp) => string.Join(" ", Tasks(msp).Select(t => $"{t.Name}/{t.OutlineLevel}"));

    /// <summary>
    /// Single throws if the name is missing or repeated, so task names in these tests must be
    /// unique.
    /// </summary>
    static M.Task Named(StandInFixture msp, string name) => Tasks(msp).Single(t => t.Name == name);

    /// <summary>
    /// GetProperty throws when the ack holds an error instead of a result, which fails the test at
    /// that point.
    /// </summary>
    static JsonElement Result(JsonElement ack) => Assert.IsType<JsonElement>(ack.GetProperty("result"));

    static string Error(JsonElement ack) => ack.GetProperty("error").GetProperty("code").GetString()!;

    /// <summary>
    /// Joins the failure codes in item order, for example "refused,not-found".
    /// </summary>
    static string Codes(JsonElement result) =>
        string.Join(",", result.GetProperty("failed").EnumerateArray().Select(f => f.GetProperty("code").GetString()));

    /// <summary>Rows P [P1 P2], Q [Q1], R (uids in that order of creation: P 1, Q 2, R 3, then P1 4, P2 5, Q1 6).</summary>
    static StandInFixture Plan()
    {
        // Each Send is its own undo transaction, so Plan leaves four "belnotro: Add" entries on
        // the undo list.
        var msp = new StandInFixture();
        msp.Send("tasks:create", """{"undoLabel":"Add","items":[{"name":"P"},{"name":"Q"},{"name":"R"}]}""");
        msp.Send("tasks:create", """{"undoLabel":"Add","items":[{"name":"P1","childOfUid":1}]}""");
        msp.Send("tasks:create", """{"undoLabel":"Add","items":[{"name":"P2","childOfUid":1}]}""");
        msp.Send("tasks:create", """{"undoLabel":"Add","items":[{"name":"Q1","childOfUid":2}]}""");
        return msp;
    }

    [Fact]
    public void Create_places_items_by_each_placement_and_refuses_a_blank_name_or_unknown_anchor()
    {
        using var msp = Plan();
        // P3 goes last under P, P0 first under P, Q+ after Q, End at the end. The blank name is
        // refused and the unknown anchor 99 is not found.
        var result = Result(msp.Send("tasks:create", """
            {"undoLabel":"More","items":[{"name":"P3","childOfUid":1},{"name":"P0","firstChildOfUid":1},
            {"name":"Q+","afterUid":2},{"name":"End"},{"name":" "},{"name":"X","afterUid":99}]}
            """));

        // Four of the six items succeed; the refused and not-found items do not stop the rest.
        Assert.Equal(4, result.GetProperty("succeeded").GetInt32());
        // created keeps one slot per item, in order; the fifth item, the blank name, has a null
        // slot.
        Assert.Equal(JsonValueKind.Null, result.GetProperty("created")[4].ValueKind);
        Assert.Equal("refused,not-found", Codes(result));
        // Q+ lands after Q1, at Q's level: afterUid places a row after the anchor's whole subtree.
        Assert.Equal("P/1 P0/2 P1/2 P2/2 P3/2 Q/1 Q1/2 Q+/1 R/1 End/1", Outline(msp));
        // Entry 1 is the newest undo step, labelled with the payload's undoLabel after a
        // "belnotro: " prefix.
        Assert.Equal("belnotro: More", msp.App.GetUndoListItem(1));
    }

    [Fact]
    public void Update_writes_each_field_group_and_refuses_stale_unknown_and_summary_items()
    {
        using var msp = Plan();
        // " P1 " still matches P1, and a null expectName skips the check. uid 6 fails its name
        // check, uid 77 does not exist, and uid 1 is a summary, so those three fail. A
        // durationMinutes of 960 is two 8-hour days.
        var result = Result(msp.Send("tasks:update", """
            {"undoLabel":"Edit","items":[
             {"uid":4,"expectName":" P1 ","set":{"name":"Dig","durationMinutes":960,"priority":700,"notes":"a","appendNotes":"b",
              "text":[{"index":3,"value":"t"}],"flag":[{"index":2,"value":true}],"number":[{"index":4,"value":4.5}],
              "hyperlink":"h","marked":true,"forecastFinish":"2030-01-01T08:00:00"}},
             {"uid":5,"expectName":null,"set":{"start":"2030-03-04T08:00:00","manual":true}},
             {"uid":6,"expectName":"Wrong","set":{"name":"x"}},
             {"uid":77,"expectName":null,"set":{"name":"x"}},
             {"uid":1,"expectName":"P","set":{"durationMinutes":60}}]}
            """));

        Assert.Equal(2, result.GetProperty("succeeded").GetInt32());
        // The codes follow the order of the failing items: uid 6, then uid 77, then uid 1.
        Assert.Equal("stale-target,not-found,refused", Codes(result));
        // Warnings are prefixed with the item's uid; forecastFinish is accepted in the payload but
        // not written.
        Assert.Equal("#4 forecastFinish: not applied by tasks:update", result.GetProperty("warnings")[0].GetString());
        var dig = Named(msp, "Dig");
        Assert.Equal((960.0, 700, "t", true, 4.5, "h", true), (Convert.ToDouble(dig.Duration), dig.Priority, dig.Text3, dig.Flag2, Convert.ToDouble(dig.Number4), (string)((dynamic)dig).Hyperlink, (bool)((dynamic)dig).Marked));
        // appendNotes is joined to notes with a line break.
        Assert.Equal("a" + Environment.NewLine + "b", dig.Notes);
        var p2 = Named(msp, "P2");
        // Made manual before its start is written, so the start sets no start-no-earlier-than constraint.
        Assert.Equal((true, new DateTime(2030, 3, 4, 8, 0, 0), 0), (p2.Manual, (DateTime)p2.Start, p2.ConstraintType));
    }

    [Fact]
    public void Delete_takes_a_summary_with_its_subtree_and_checks_names_by_position()
    {
        using var msp = Plan();
        // expectNames pairs with uids by position: P matches uid 1, "Wrong" fails uid 3, and uid
        // 42 has no name to check and is not found.
        var result = Result(msp.Send("tasks:delete", """{"undoLabel":"Del","uids":[1,3,42],"expectNames":["P","Wrong"]}"""));

        // One item succeeded, but three rows went, because P takes P1 and P2 with it.
        Assert.Equal((1, 3), (result.GetProperty("succeeded").GetInt32(), result.GetProperty("deletedCount").GetInt32()));
        Assert.Equal("stale-target,not-found", Codes(result));
        Assert.Equal("Q/1 Q1/2 R/1", Outline(msp));
    }

    [Fact]
    public void Indent_warns_when_it_makes_a_summary_and_outdent_takes_levels()
    {
        using var msp = Plan();
        // R is indented under Q, next to Q1; uid 9 is not found and does not stop the item before
        // it.
        var indent = Result(msp.Send("tasks:indent", """{"undoLabel":"In","uids":[3,9]}"""));
        Assert.Equal("not-found", Codes(indent));
        Assert.Equal("P/1 P1/2 P2/2 Q/1 Q1/2 R/2", Outline(msp));

        // R (row 6) under Q1 (row 5): Q1 becomes a summary.
        var again = Result(msp.Send("tasks:indent", """{"undoLabel":"In","uids":[3]}"""));
        Assert.Equal("indenting uid 3 made the row above (row 5) a summary", again.GetProperty("warnings")[0].GetString());

        // Five levels is more than R has, so the outdent stops at level 1 rather than failing.
        msp.Send("tasks:outdent", """{"undoLabel":"Out","uids":[3],"levels":5}""");
        Assert.Equal("P/1 P1/2 P2/2 Q/1 Q1/2 R/1", Outline(msp));
    }

    [Fact]
    public void Move_reaches_each_target_kind_and_refuses_a_target_inside_the_subtree()
    {
        using var msp = Plan();
        // Same parent and level: a sort on a borrowed key, the uid stays.
        var sibling = Result(msp.Send("tasks:move", """{"undoLabel":"Mv","items":[{"uid":3,"expectName":"R","afterUid":1}]}"""));
        Assert.False(sibling.GetProperty("moved")[0].TryGetProperty("newUid", out _));
        Assert.Equal("P/1 P1/2 P2/2 R/1 Q/1 Q1/2", Outline(msp));

        // In order: R goes last under Q, Q1 goes first under P, and P1 goes to the end. Moving P
        // under P2, which lies inside P's own subtree, is refused. Giving both afterUid and toEnd
        // is a bad payload. An empty expectName is not checked.
        var result = Result(msp.Send("tasks:move", """
            {"undoLabel":"Mv","items":[{"uid":3,"expectName":"","childOfUid":2},{"uid":6,"expectName":"Q1","firstChildOfUid":1},
            {"uid":4,"expectName":"","toEnd":true},{"uid":1,"expectName":"","childOfUid":5},{"uid":2,"expectName":"","afterUid":1,"toEnd":true}]}
            """));

        Assert.Equal(3, result.GetProperty("succeeded").GetInt32());
        Assert.Equal("refused,bad-payload", Codes(result));
        // Each move sees the rows left by the moves before it in the same payload.
        Assert.Equal("P/1 Q1/2 P2/2 Q/1 R/2 P1/1", Outline(msp));
        // Cut and paste re-creates the rows: the result maps each old uid to its new one.
        var moved = result.GetProperty("moved").EnumerateArray().ToList();
        Assert.Equal(Named(msp, "R").UniqueID, moved[0].GetProperty("newUid").GetInt32());
        // P's Number20 is expected back at 0 after the moves.
        Assert.Equal(0.0, Convert.ToDouble(Named(msp, "P").Number20));
    }

    [Fact]
    public void Shift_moves_starts_by_working_days_and_refuses_started_tasks_or_zero_days()
    {
        using var msp = Plan();
        // Start is cast to DateTime here because the task property is read without a static type.
        var before = (DateTime)Named(msp, "R").Start;
        var result = Result(msp.Send("tasks:shift", """{"undoLabel":"Shift","uids":[3,77],"days":2}"""));

        var after = (DateTime)Named(msp, "R").Start;
        // Counts the weekdays in the span between the old and new starts. For example, a Friday
        // start shifted 2 days lands on Tuesday: of Sat, Sun, Mon and Tue, two are weekdays.
        Assert.Equal(2, Enumerable.Range(1, (after - before).Days).Count(d => before.AddDays(d).DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)));
        // The warnings come in this order: the missing uid first, then the constraint the shift
        // left on R.
        Assert.Equal(new[] { "uid 77: not found — skipped", "uid 3: now has a start-no-earlier-than constraint" },
            result.GetProperty("warnings").EnumerateArray().Select(w => w.GetString()));

        // At 50% complete, P1 counts as started, so the whole shift is refused rather than that
        // item failing.
        Named(msp, "P1").PercentComplete = 50;
        Assert.Equal("refused", Error(msp.Send("tasks:shift", """{"undoLabel":"Shift","uids":[4],"days":1}""")));
        // A zero-day shift is rejected as a bad payload before any task is touched.
        Assert.Equal("bad-payload", Error(msp.Send("tasks:shift", """{"undoLabel":"Shift","uids":[3],"days":0}""")));
    }

    [Fact]
    public void Sort_renumbers_within_the_outline_only_when_asked()
    {
        using var msp = Plan();
        int undo = msp.App.GetUndoListCount();
        // Without renumber, nothing moves, the undo list does not grow, and renumbered reports
        // false.
        Assert.False(Result(msp.Send("tasks:sort", """{"undoLabel":"Sort","key1":"Name","descending1":true}""")).GetProperty("renumbered").GetBoolean());
        Assert.Equal(("P/1 P1/2 P2/2 Q/1 Q1/2 R/1", undo), (Outline(msp), msp.App.GetUndoListCount()));

        // keepOutline is left at its default, so the sort is descending by name within each level
        // and every child stays under its parent: R, Q with Q1, P with P2 then P1.
        msp.Send("tasks:sort", """{"undoLabel":"Sort","key1":"Name","descending1":true,"renumber":true}""");
        Assert.Equal("R/1 Q/1 Q1/2 P/1 P2/2 P1/2", Outline(msp));
        // Renumbering with keepOutline turned off is refused outright.
        Assert.Equal("refused", Error(msp.Send("tasks:sort", """{"undoLabel":"Sort","key1":"Name","renumber":true,"keepOutline":false}""")));
        // An unknown sort key is not caught as a bad payload; it ends as connector-error.
        Assert.Equal("connector-error", Error(msp.Send("tasks:sort", """{"undoLabel":"Sort","key1":"Bogus","renumber":true}""")));
    }

    [Fact]
    public void Wbs_renumber_sets_codes_with_the_prefix_for_the_project_or_the_given_rows()
    {
        using var msp = Plan();
        ((dynamic)Named(msp, "P1")).WBS = "old";
        ((dynamic)Named(msp, "Q1")).WBS = "old";
        // Only the listed rows are renumbered. P1 gets "1.1", Q1 keeps "old", and the missing uid
        // 404 becomes a warning.
        var some = Result(msp.Send("wbs:renumber", """{"undoLabel":"WBS","uids":[4,404]}"""));
        Assert.Equal("uid 404: not found — skipped", some.GetProperty("warnings")[0].GetString());
        Assert.Equal(("1.1", "old"), (Named(msp, "P1").WBS, Named(msp, "Q1").WBS));

        // Without uids, every row is renumbered and the prefix goes before each code.
        msp.Send("wbs:renumber", """{"undoLabel":"WBS","prefix":"BR-"}""");
        Assert.Equal("BR-1 BR-1.1 BR-1.2 BR-2 BR-2.1 BR-3", string.Join(" ", Tasks(msp).Select(t => t.WBS)));
    }

    [Fact]
    public void Undo_takes_back_the_labelled_transaction_and_refuses_a_mismatch()
    {
        using var msp = Plan();
        msp.Send("tasks:delete", """{"undoLabel":"Del","uids":[3]}""");

        // The newest entry is "belnotro: Del", so expecting "belnotro: Add" undoes nothing and
        // returns undo-mismatch.
        var mismatch = msp.Send("edit:undo", """{"expectLabel":"belnotro: Add"}""");
        Assert.Equal("undo-mismatch", Error(mismatch));
        Assert.Equal(5, Tasks(msp).Count());

        // Although count asks for three steps, only one is undone, and R returns to the outline.
        var one = Result(msp.Send("edit:undo", """{"expectLabel":"belnotro: Del","count":3}"""));
        Assert.Equal((1, "belnotro: Del"), (one.GetProperty("undone").GetInt32(), one.GetProperty("topLabel").GetString()));
        Assert.Equal("P/1 P1/2 P2/2 Q/1 Q1/2 R/1", Outline(msp));

        // Only Plan's four create steps are left, so undone is 4, every task is gone, and a single
        // warning is expected.
        var all = Result(msp.Send("edit:undo", """{"count":9}"""));
        Assert.Equal((4, 0), (all.GetProperty("undone").GetInt32(), Tasks(msp).Count()));
        Assert.Single(all.GetProperty("warnings").EnumerateArray());
    }

    [Fact]
    public void Batch_runs_calls_in_one_undo_step_and_follows_refs_to_created_and_moved_rows()
    {
        using var msp = Plan();
        // $ref:1 and $ref:2 refer to the rows created by the calls whose placeholder is 1 or 2.
        // $ref:7 names no placeholder, a nested batch:run and an unknown verb fail, and a failing
        // call does not stop the calls after it.
        var result = Result(msp.Send("batch:run", """
            {"undoLabel":"Plan","calls":[
             {"verb":"tasks:create","payload":{"undoLabel":"x","items":[{"name":"Roof","afterUid":3}]},"placeholder":1},
             {"verb":"tasks:sort","payload":{"undoLabel":"x","key1":"Name","descending1":true,"renumber":true}},
             {"verb":"tasks:create","payload":{"undoLabel":"x","items":[{"name":"Tiles","childOfUid":"$ref:1"}]},"placeholder":2},
             {"verb":"tasks:move","payload":{"undoLabel":"x","items":[{"uid":"$ref:2","expectName":"","firstChildOfUid":2}]}},
             {"verb":"tasks:update","payload":{"undoLabel":"x","items":[{"uid":"$ref:2","expectName":"Tiles","set":{"priority":900}}]}},
             {"verb":"tasks:update","payload":{"undoLabel":"x","items":[{"uid":"$ref:7","expectName":null,"set":{"name":"x"}}]}},
             {"verb":"batch:run","payload":{"undoLabel":"x","calls":[]}},
             {"verb":"no:such","payload":{}}]}
            """));

        // The first five calls succeed and the last three fail, with their results kept in call
        // order.
        Assert.Equal((5, 3), (result.GetProperty("succeeded").GetInt32(), result.GetProperty("failed").GetInt32()));
        Assert.Equal(new[] { "refused", "refused", "unknown-verb" },
            result.GetProperty("results").EnumerateArray().Skip(5).Select(r => r.GetProperty("error").GetProperty("code").GetString()));
        // The sort moved Roof to the top: Tiles goes in under it there (row 2), then moves under Q.
        Assert.Equal(2, result.GetProperty("results")[2].GetProperty("result").GetProperty("created")[0].GetProperty("id").GetInt32());
        // The move re-creates Tiles, and the following update still reaches it through $ref:2,
        // setting priority 900.
        Assert.Equal("Roof/1 R/1 Q/1 Tiles/2 Q1/2 P/1 P2/2 P1/2", Outline(msp));
        Assert.Equal(900, Named(msp, "Tiles").Priority);
        // The whole batch is one undo step under the batch's label; the inner calls' "x" labels
        // are not used.
        Assert.Equal("belnotro: Plan", msp.App.GetUndoListItem(1));

        // One undo takes back every call in the batch, the sort included, leaving Plan's outline.
        msp.Send("edit:undo", """{"expectLabel":"belnotro: Plan"}""");
        Assert.Equal("P/1 P1/2 P2/2 Q/1 Q1/2 R/1", Outline(msp));
    }
}
