/*
 * Checks both export formats end to end. XerReader and PmxmlReader turn sample text into P6Rows
 * tables, and P6ModelBuilder.Build turns those into tasks, links, resources, fields and calendars.
 * P6XerPatch and PmxmlPatch write an edited task and link list back into the tables or the XML,
 * and the result is read and built again to check it. Every test reads its sample afresh, so a
 * test that changes rows leaves the others untouched. Edited gives each patch test the same edit,
 * so the XER and PMXML outcomes can be compared.
 */
using System.Xml.Linq;
using Belnotro.Protocol.Dtos;
using Belnotro.Protocol.P6;
using Xunit;

namespace Belnotro.Tests;

public class P6Tests
{
    /// <summary>
    /// Fixed date passed to every Build and Write call, so the expected values do not change with
    /// the day the tests run.
    /// </summary>
    static readonly DateTime Today = new(2024, 3, 4);
    /// <summary>
    /// Sample files are found through MspdiTests.Sample and read whole as text.
    /// </summary>
    static string Text(string name) => File.ReadAllText(MspdiTests.Sample(name));
    /// <summary>
    /// Parses the sample again on each call, so a test that edits the returned rows cannot affect
    /// the others.
    /// </summary>
    static P6Rows Xer() => XerReader.Read(Text("sample.xer")).Rows;
    /// <summary>
    /// Pairs two columns from every row of a table. A column missing from a row gives null rather
    /// than throwing.
    /// </summary>
    static IEnumerable<(string?, string?)> Cells(P6Rows rows, string table, string a, string b) =>
        rows.Table(table).Select(r => (r.GetValueOrDefault(a), r.GetValueOrDefault(b)));

    // The new milestone and the two links every patch test hands over: Deck renamed and longer, Handover dropped.
    static (List<TaskDto> Tasks, List<LinkDto> Links) Edited(Belnotro.Protocol.Mspdi.MspdiDocument doc) => (
        [.. doc.Tasks.Where(t => t.Uid != 2003).Select(t => t.Uid == 2002 ? t with { Name = "Deck span", DurationMinutes = 32 * 60 } : t),
         new TaskDto { Uid = 1, Id = 9, Name = "Snag list", Milestone = true, StartMilestone = false, ParentUid = 1_000_000_501 }],
        [new LinkDto { PredUid = 2001, SuccUid = 2002, Type = LinkType.SS }, new LinkDto { PredUid = 2002, SuccUid = 1, Type = LinkType.FS }]);

    [Fact]
    public void Xer_read_and_build_gives_wbs_tasks_links_rates_udf_and_calendar()
    {
        var file = XerReader.Read(Text("sample.xer"));
        Assert.Equal(("19.12", "Admin"), (file.Version, file.ExportUser));
        Assert.Empty(file.Warnings);
        // Projects gives one entry per PROJECT row with its key, name and task count; the sample
        // holds one project with three activities.
        Assert.Equal(("100", "Footbridge", 3), P6ModelBuilder.Projects(file.Rows).Select(p => (p.ProjIdKey, p.Name, p.TaskCount)).Single());

        var doc = P6ModelBuilder.Build(file.Rows, Today);
        // Build keeps this exact order: task 2003 first, then the summary row and the two tasks
        // under it.
        Assert.Equal(new[] { 2003, 1_000_000_501, 2001, 2002 }, doc.Tasks.Select(t => t.Uid));
        // Tasks[2] is 2001, whose parent is the summary row; Tasks[0] is 2003, whose
        // StartMilestone is set and false; 480 minutes per day is an eight-hour day.
        Assert.Equal((1_000_000_501, false, 480), (doc.Tasks[2].ParentUid!.Value, doc.Tasks[0].StartMilestone!.Value, doc.Project.MinutesPerDay!.Value));
        // The first link carries 480 minutes of lag, one whole day at 480 minutes per day; the
        // second has no lag.
        Assert.Equal(new[] { (2001, 2002, 480), (2002, 2003, 0) }, doc.Links.Select(l => (l.PredUid, l.SuccUid, l.LagMinutes)));
        var welder = doc.Resources.Single(r => r.Name == "Welder");
        // Rates keep their raw text, unit included.
        Assert.Equal(("40/h", "60/h"), (welder.StandardRate!.Raw, welder.OvertimeRate!.Raw));
        // Each UDF type becomes a model field named after its title, and each UDF value becomes a
        // field value on the task it belongs to.
        Assert.Equal("Risk", doc.Fields.Single(f => f.Id == P6ModelBuilder.UdfFieldId("900")).Name);
        Assert.Contains(doc.Tasks[2].Fields!, v => v.Field == "p6-udf:900" && v.Text == "High");
        var cal = doc.Calendars.Single();
        // The single exception, on 2024-03-29, is non-working.
        Assert.Equal(("Five day", new DateTime(2024, 3, 29), false), (cal.Name, cal.Exceptions!.Single().Start, cal.Exceptions![0].Working));
        // Monday keeps its two shifts, with the hour between them left out.
        Assert.Equal(new[] { "08:00-12:00", "13:00-17:00" }, cal.Days!.Single(d => d.Day == "Monday").Shifts);
    }

    [Fact]
    public void Xer_emit_reads_back_the_same_tables_and_cleans_structural_characters()
    {
        var rows = Xer();
        // Emit writes the tables back as text under a header line that carries the given version.
        var text = P6Rows.Emit(rows, "19.12");
        Assert.StartsWith("ERMHDR\t19.12\t", text);
        // Every line ends in CR LF, and the last table row is followed by the end marker.
        Assert.EndsWith("%R\t900\t2001\t100\tHigh\r\n%E\r\n", text);

        var back = XerReader.Read(text).Rows;
        // Table names, column order and every cell must survive a write and a reread. Cells are
        // joined per row, so a mismatch shows the whole row.
        Assert.Equal(rows.Tables, back.Tables);
        foreach (var t in rows.Tables)
        {
            Assert.Equal(rows.Columns(t), back.Columns(t));
            Assert.Equal(rows.Table(t).Select(r => string.Join("|", rows.Columns(t).Select(c => r.GetValueOrDefault(c)))),
                back.Table(t).Select(r => string.Join("|", rows.Columns(t).Select(c => r.GetValueOrDefault(c)))));
        }
        // A tab or a line break would split a field or a row, so Emit turns each tab, CR and LF
        // into a space. The tab becomes one space and the CR LF pair becomes two, giving
        // "Foundations and  piles".
        rows.Table("TASK")[0]["task_name"] = "Foundations\tand\r\npiles";
        Assert.Equal("Foundations and  piles", XerReader.Read(P6Rows.Emit(rows, "19.12")).Rows.Table("TASK")[0]["task_name"]);
        // A header at hand is carried through as it was read.
        Assert.StartsWith(XerReader.Read(Text("sample.xer")).HeaderLine + "\r\n", XerWriter.Write(back, Today, XerReader.Read(Text("sample.xer")).HeaderLine));
    }

    [Fact]
    public void Xer_patch_read_back_gives_the_changed_tasks_links_and_udfs()
    {
        var rows = Xer();
        // Building first produces the task and link lists a user would edit, which Edited then
        // changes.
        var (tasks, links) = Edited(P6ModelBuilder.Build(rows, Today));
        // Three values for one text field: two on activities and a third keyed by the summary
        // row's uid.
        var risk = new P6UdfColumn
        {
            Entity = FieldEntity.Task, Name = "risk", Type = FieldType.Text,
            Values = [new(2001, new FieldValue { Text = "High" }), new(2002, new FieldValue { Text = "Low" }), new(1_000_000_501, new FieldValue { Text = "x" })],
        };
        // Apply returns a new table set plus notes for the user, and the date given becomes the
        // project's plan end date.
        var (model, warnings) = P6XerPatch.Apply(rows, tasks, links, new DateTime(2024, 3, 15), [risk]);
        var back = XerReader.Read(P6Rows.Emit(model, "19.12")).Rows;

        var task = back.Table("TASK").ToDictionary(r => r["task_id"]!);
        // Task 2003 is gone, and the new milestone with uid 1 comes back as task 2004 rather than
        // reusing 2003.
        Assert.Equal(new[] { "2001", "2002", "2004" }, task.Keys);
        // 32 × 60 minutes is written as 32 hours, and the edited activity stays not started.
        Assert.Equal(("Deck span", "32", "TK_NotStart"), (task["2002"]["task_name"], task["2002"]["target_drtn_hr_cnt"], task["2002"]["status_code"]));
        // The milestone gets a generated V code and a finish-milestone type because StartMilestone
        // is false. Its parent uid 1_000_000_501 becomes wbs_id 501, and it is given calendar id
        // 7.
        Assert.Equal(("V1030", "TT_FinMile", "501", "7"), (task["2004"]["task_code"], task["2004"]["task_type"], task["2004"]["wbs_id"], task["2004"]["clndr_id"]));
        Assert.Equal(new[] { ("2001", "2002", "PR_SS"), ("2002", "2004", "PR_FS") },
            back.Table("TASKPRED").Select(r => (r["pred_task_id"], r["task_id"], r["pred_type"])));
        // The SS link has no lag, which is written as zero hours.
        Assert.Equal("0", back.Table("TASKPRED")[0]["lag_hr_cnt"]);
        // Only the two activity values are stored; the value keyed by the summary uid is the one
        // the notes report as not written.
        Assert.Equal(new[] { ("2001", "High"), ("2002", "Low") }, Cells(back, "UDFVALUE", "fk_id", "udf_text"));
        Assert.Equal("2024-03-15 00:00", back.Table("PROJECT")[0]["plan_end_date"]);
        // The notes count the new activities, the field columns written back, and the values that
        // were dropped.
        Assert.Contains("1 new activities (task codes V…) — review their codes in P6", warnings);
        Assert.Contains("1 user field(s), 1 written back to P6's own", warnings);
        Assert.Contains(warnings, w => w.StartsWith("1 value(s) not written"));
    }

    [Fact]
    public void Pmxml_read_and_build_gives_the_same_model_as_xer()
    {
        var text = Text("sample.pmxml.xml");
        // Looks tells the two formats apart from the text alone.
        Assert.True(PmxmlReader.Looks(text));
        Assert.False(PmxmlReader.Looks(Text("sample.xer")));
        var file = PmxmlReader.Read(text);
        Assert.Empty(file.Warnings);

        var doc = P6ModelBuilder.Build(file.Rows, Today);
        // The XML sample has no task 2003, so only the summary row and two activities come back,
        // with one link.
        Assert.Equal(new[] { 1_000_000_501, 2001, 2002 }, doc.Tasks.Select(t => t.Uid));
        Assert.Equal(new[] { (2001, 2002, 480) }, doc.Links.Select(l => (l.PredUid, l.SuccUid, l.LagMinutes)));
        // Assignments carry the resource name and the activity name.
        Assert.Equal(new[] { ("Welder", "Foundations"), ("Crane", "Deck") }, doc.Assignments.Select(a => (a.ResourceName, a.TaskName)));
        Assert.Contains(doc.Tasks[1].Fields!, v => v.Field == "p6-udf:900" && v.Text == "High");
        // Ends at :59 round up to the next ten minutes; an exception without work time is a day off.
        var cal = doc.Calendars.Single();
        Assert.Equal(new[] { "08:00-17:00" }, cal.Days!.Single(d => d.Day == "Tuesday").Shifts);
        Assert.Equal((new DateTime(2024, 3, 29), false), (cal.Exceptions!.Single().Start, cal.Exceptions![0].Working));
    }

    [Fact]
    public void Pmxml_patch_read_back_gives_the_changed_activities_and_relationships()
    {
        var text = Text("sample.pmxml.xml");
        var (tasks, links) = Edited(P6ModelBuilder.Build(PmxmlReader.Read(text).Rows, Today));
        // Apply edits the parsed XDocument and returns it together with its notes.
        var (patched, notes) = PmxmlPatch.Apply(XDocument.Parse(text), tasks, links);
        Assert.Contains("1 new activities (Ids V…) — review their Ids in P6", notes);

        var doc = P6ModelBuilder.Build(PmxmlReader.Read(patched.ToString()).Rows, Today);
        // Here the new milestone takes uid 2003, the next number after 2002, where the XER patch
        // gave 2004.
        Assert.Equal(new[] { ("Foundations", 2001), ("Deck span", 2002), ("Snag list", 2003) },
            doc.Tasks.Where(t => !t.Summary).Select(t => (t.Name, t.Uid)));
        var snag = doc.Tasks.Single(t => t.Uid == 2003);
        // It gets a V code, is a finish milestone, and sits under the summary row.
        Assert.Equal(("V1020", false, 1_000_000_501), (snag.Code, snag.StartMilestone!.Value, snag.ParentUid!.Value));
        // No UDF value is copied onto the new activity.
        Assert.DoesNotContain(snag.Fields ?? [], v => v.Field == "p6-udf:900");
        // 1920 minutes is the 32 hours set by Edited.
        Assert.Equal(1920, doc.Tasks.Single(t => t.Uid == 2002).DurationMinutes);
        // Both links are written with zero lag. Sorting by predecessor makes the check independent
        // of their order in the file.
        Assert.Equal(new[] { (2001, 2002, LinkType.SS, 0), (2002, 2003, LinkType.FS, 0) },
            doc.Links.OrderBy(l => l.PredUid).Select(l => (l.PredUid, l.SuccUid, l.Type, l.LagMinutes)));
    }

    /// <summary>Patches the sample, with <paramref name="replace"/> applied to its text, and reads it back.</summary>
    static Belnotro.Protocol.Mspdi.MspdiDocument PatchedBack(List<TaskDto> tasks, List<LinkDto> links, params (string Old, string New)[] replace)
    {
        // Each pair is replaced in turn on the raw sample text before parsing, so a test can add
        // elements the sample lacks.
        var text = replace.Aggregate(Text("sample.pmxml.xml"), (t, r) => t.Replace(r.Old, r.New));
        var (patched, _) = PmxmlPatch.Apply(XDocument.Parse(text), tasks, links);
        return P6ModelBuilder.Build(PmxmlReader.Read(patched.ToString()).Rows, Today);
    }

    [Fact]
    public void Pmxml_patch_drops_the_first_relationship_after_placing_the_new_ones()
    {
        var (tasks, links) = Edited(P6ModelBuilder.Build(PmxmlReader.Read(Text("sample.pmxml.xml")).Rows, Today));
        // Removing task 2001 also removes the link that starts from it, the first relationship in
        // the sample. Only the new FS link to the milestone may remain.
        var doc = PatchedBack([.. tasks.Where(t => t.Uid != 2001)], [.. links.Where(l => l.PredUid != 2001)]);
        Assert.Equal(new[] { "Deck span", "Snag list" }, doc.Tasks.Where(t => !t.Summary).Select(t => t.Name));
        Assert.Equal((2002, 2003, LinkType.FS), doc.Links.Select(l => (l.PredUid, l.SuccUid, l.Type)).Single());
    }

    [Fact]
    public void Pmxml_patch_gives_a_new_activity_none_of_the_template_progress()
    {
        var (tasks, links) = Edited(P6ModelBuilder.Build(PmxmlReader.Read(Text("sample.pmxml.xml")).Rows, Today));
        // Foundations is given physical progress and actual labor units before the patch runs.
        var doc = PatchedBack(tasks, links, ("<Name>Foundations</Name>", "<Name>Foundations</Name><PhysicalPercentComplete>0.4</PhysicalPercentComplete><ActualLaborUnits>12</ActualLaborUnits>"));
        var snag = doc.Tasks.Single(t => t.Uid == 2003);
        // The new milestone shows neither value, so progress is not carried over from an existing
        // activity.
        Assert.Equal((null, null), (snag.PhysicalPercentComplete, snag.PercentWorkComplete));
    }

    [Fact]
    public void Pmxml_patch_gives_a_new_wbs_none_of_the_template_udf_values()
    {
        var (tasks, links) = Edited(P6ModelBuilder.Build(PmxmlReader.Read(Text("sample.pmxml.xml")).Rows, Today));
        // A WBS-level UDF type 901 is added to the sample, Build is given the value North, and a
        // new summary task Fit-out joins the edit.
        var doc = PatchedBack([.. tasks, new TaskDto { Uid = 2, Id = 10, Name = "Fit-out", Summary = true }], links,
            ("<UDFType>", "<UDFType><ObjectId>901</ObjectId><SubjectArea>WBS</SubjectArea><DataType>Text</DataType><Title>Zone</Title></UDFType><UDFType>"),
            ("<Name>Build</Name>", "<Name>Build</Name><UDF><TypeObjectId>901</TypeObjectId><TextValue>North</TextValue></UDF>"));
        Assert.Contains(doc.Tasks.Single(t => t.Name == "Build").Fields!, v => v.Field == "p6-udf:901" && v.Text == "North");
        // The new WBS node Fit-out must not take over the value that Build holds.
        Assert.DoesNotContain(doc.Tasks.Single(t => t.Name == "Fit-out").Fields ?? [], v => v.Field == "p6-udf:901");
    }

    [Fact]
    public void Pmxml_patch_keeps_two_new_activities_apart_and_a_link_into_another_project()
    {
        // Pointing the sample's relationship at project 200 turns it into a link into another
        // project.
        var text = Text("sample.pmxml.xml").Replace("<SuccessorProjectObjectId>100<", "<SuccessorProjectObjectId>200<");
        var (tasks, links) = Edited(P6ModelBuilder.Build(PmxmlReader.Read(text).Rows, Today));
        // Two new activities are added with the higher uid listed first, and the 2001 link is left
        // out of the edit.
        var (patched, _) = PmxmlPatch.Apply(XDocument.Parse(text),
            [.. tasks, new TaskDto { Uid = 2005, Id = 11, Name = "Paint", ParentUid = 1_000_000_501 }, new TaskDto { Uid = 2004, Id = 10, Name = "Handover", ParentUid = 1_000_000_501 }],
            [.. links.Where(l => l.PredUid != 2001)]);
        var ns = patched.Root!.Name.Namespace;
        // Sorting the names checks that each new activity got its own element, whatever order they
        // were written in.
        Assert.Equal(new[] { "Deck span", "Foundations", "Handover", "Paint", "Snag list" },
            patched.Descendants(ns + "Activity").Select(a => (string)a.Element(ns + "Name")!).OrderBy(n => n));
        // The relationship into project 200 is kept, exactly once, even though the edited links
        // omit it.
        Assert.Single(patched.Descendants(ns + "Relationship"), r => (string?)r.Element(ns + "SuccessorProjectObjectId") == "200");
    }

    /// <summary>
    /// Each row sets the existing type's logical type and expects that format in that column. As
    /// text, 720 minutes is 1.5d at 480 minutes a day. As a two-decimal float, 600 minutes is 1.25
    /// days, and as a duration 90 minutes is 1.5 hours. A flag becomes Yes as text or 0 as an
    /// integer.
    /// </summary>
    [Theory]
    [InlineData("FT_TEXT", 720, null, null, "udf_text", "1.5d")]
    [InlineData("FT_TEXT", null, true, null, "udf_text", "Yes")]
    [InlineData("FT_FLOAT_2_DECIMALS", 600, null, null, "udf_number", "1.25")]
    [InlineData("FT_INT", null, false, null, "udf_number", "0")]
    [InlineData("FT_DURATION", 90, null, null, "udf_number", "1.5")]
    [InlineData("FT_START_DATE", null, null, "2024-03-29", "udf_date", "2024-03-29 00:00")]
    public void Udf_values_are_written_in_the_existing_types_format(string logical, int? minutes, bool? flag, string? date, string column, string expected)
    {
        var rows = Xer();
        // Changes the logical type of the first UDFTYPE row.
        rows.Table("UDFTYPE")[0]["logical_data_type"] = logical;
        var value = new FieldValue { Minutes = minutes, Flag = flag, Date = date is null ? null : DateTime.Parse(date) };
        // The column names the type by P6TypeId with a label that differs from the type's title,
        // so the value must be matched by id.
        var column2 = new P6UdfColumn { Entity = FieldEntity.Task, P6TypeId = "900", Name = "Other label", Values = [new(2002, value)] };
        // Apply writes into the rows it is given, which the assertion then reads. The returned
        // model is not needed here.
        P6XerPatch.Apply(rows, P6ModelBuilder.Build(Xer(), Today).Tasks, [], null, [column2]);
        Assert.Equal(expected, rows.Table("UDFVALUE").Single(r => r["fk_id"] == "2002")[column]);
    }

    /// <summary>
    /// Status is checked first: complete gives 100 and not started gives 0. For active work the
    /// percent is (target − remaining) / target, so (8 − 6) / 8 = 25. It is held at 99 when nothing
    /// remains, and is 0 when the target is missing.
    /// </summary>
    [Theory]
    [InlineData("TK_Complete", "10", "5", 100)]
    [InlineData("TK_NotStart", "10", "5", 0)]
    [InlineData("TK_Active", "10", "0", 99)]
    [InlineData("TK_Active", "8", "6", 25)]
    [InlineData("TK_Active", "", "6", 0)]
    public void Activity_percent_comes_from_status_then_durations(string status, string target, string remaining, int percent)
    {
        var rows = Xer();
        var row = rows.Table("TASK")[0];
        (row["status_code"], row["target_drtn_hr_cnt"], row["remain_drtn_hr_cnt"]) = (status, target == "" ? null : target, remaining);
        Assert.Equal(percent, P6ModelBuilder.Build(rows, Today).Tasks.Single(t => t.Uid == 2001).PercentComplete);
    }

    [Fact]
    public void Build_refuses_an_export_without_one_clear_project()
    {
        var rows = Xer();
        // A second PROJECT row with no tasks makes the choice of project ambiguous.
        var copy = P6Rows.NewRow();
        (copy["proj_id"], copy["proj_short_name"]) = ("101", "OTHER");
        rows.Table("PROJECT").Add(copy);
        // The message names both projects by short name, with the title where one exists.
        Assert.StartsWith("which project? The file holds 2: BRIDGE (\"Footbridge\"), OTHER", Assert.Throws<InvalidOperationException>(() => P6ModelBuilder.Build(rows, Today)).Message);
        // Passing project id 100 picks that project and gives its three activities.
        Assert.Equal(3, P6ModelBuilder.Build(rows, Today, "100").Tasks.Count(t => !t.Summary));
        // Empty tables give a separate message.
        Assert.Equal("no PROJECT rows — not a P6 export?", Assert.Throws<InvalidOperationException>(() => P6ModelBuilder.Build(new P6Rows(), Today)).Message);
    }
}
