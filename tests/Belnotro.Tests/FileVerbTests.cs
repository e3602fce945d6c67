/*
 * Sends the file verbs through a fresh StandInFixture, each test working in its own empty temp
 * folder. Ok fails the test unless the ack is ok and returns its result; Error returns the error
 * code. SavedPlan builds three chained tasks and two resources and saves them as plan.mpp, so the
 * verbs that need a saved file have one. Dispose removes the connector's backup folder for each
 * .mpp file in the temp folder, and then the folder itself.
 */
using System.Text.Json;
using Belnotro.Connector.Msp;
using Belnotro.Protocol.Mspdi;
using Xunit;
using MTask = Microsoft.Office.Interop.MSProject.Task;

namespace Belnotro.Tests;

/// <summary>file:link, file:save, file:backup, file:backups, file:restore and file:export against the MS Project stand-in.</summary>
public sealed class FileVerbTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own project and folder; the
    /// Guid keeps folders apart across runs.
    /// </summary>
    private readonly StandInFixture _msp = new();
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belnotro-files-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose()
    {
        _msp.Dispose();
        // The backups of this test's files live in the connector's data folder: take them away with the files.
        foreach (var file in Directory.GetFiles(_dir, "*.mpp"))
            if (Directory.Exists(BackupStore.FolderFor(file))) Directory.Delete(BackupStore.FolderFor(file), true);
        Directory.Delete(_dir, true);
    }

    private JsonElement Ok(string verb, string payload = "{}", string? fileId = null)
    {
        var ack = _msp.Send(verb, payload, fileId);
        // On failure, the message shows the whole ack.
        Assert.True(ack.GetProperty("ok").GetBoolean(), ack.ToString());
        return ack.GetProperty("result");
    }

    private string Error(string verb, string payload = "{}") => _msp.Send(verb, payload).GetProperty("error").GetProperty("code").GetString()!;

    private static string Json(object value) => JsonSerializer.Serialize(value);

    private string[] TaskNames() => _msp.App.ActiveProject.Tasks.Cast<MTask>().Select(t => t.Name).ToArray();

    /// <summary>Tasks Dig, Pour, Cure linked in a chain, two resources, saved as the stand-in's file plan.mpp.</summary>
    private string SavedPlan()
    {
        Ok("tasks:create", """{"undoLabel":"Add","items":[{"name":"Dig"},{"name":"Pour"},{"name":"Cure"}]}""");
        // The second link carries a lag of 480 minutes; the first has none and is read back later
        // with a lag of 0.
        Ok("links:add", """{"undoLabel":"Link","links":[{"predUid":1,"succUid":2},{"predUid":2,"succUid":3,"lagMinutes":480}]}""");
        Ok("resources:create", """{"undoLabel":"Res","items":[{"name":"Ann"},{"name":"Bob"}]}""");
        var path = Path.Combine(_dir, "plan.mpp");
        // After saving, the project's FullName is this path, which the save, backup and restore
        // verbs rely on.
        _msp.App.FileSaveAs(path, Microsoft.Office.Interop.MSProject.PjFileFormat.pjMPP);
        return path;
    }

    [Fact]
    public void Link_gives_the_file_an_id_once_and_later_verbs_address_the_file_by_it()
    {
        var first = Ok("file:link");
        var id = first.GetProperty("fileId").GetString()!;
        Assert.False(first.GetProperty("alreadyLinked").GetBoolean());
        // Linking stores the id in the custom document property Belnotro.FileId, which leaves the
        // project unsaved.
        Assert.False(_msp.App.ActiveProject.Saved);
        Assert.Equal(id, (string)_msp.App.ActiveProject.CustomDocumentProperties.Item("Belnotro.FileId").Value);

        _msp.App.NewProject();
        // After a second project is opened, linking the first one by fullName returns the same id
        // and reports alreadyLinked.
        var again = Ok("file:link", """{"fullName":"Project1"}""");
        Assert.Equal((id, true), (again.GetProperty("fileId").GetString(), again.GetProperty("alreadyLinked").GetBoolean()));
        Assert.Equal("file-not-open", Error("file:link", """{"fullName":"Nowhere.mpp"}"""));

        // The fileId alone selects the first project, even though another project is now open.
        Assert.Equal("Project1", Ok("project:summary", fileId: id).GetProperty("name").GetString());
    }

    [Fact]
    public void Save_writes_the_open_file_and_refuses_a_never_saved_one()
    {
        // A project that has never been saved has no file to write, so the save is refused.
        Assert.Equal("refused", Error("file:save"));
        var path = SavedPlan();
        Ok("tasks:create", """{"undoLabel":"Add","items":[{"name":"Paint"}]}""");

        Assert.Equal(path, Ok("file:save").GetProperty("fullPath").GetString());
        Assert.True(_msp.App.ActiveProject.Saved);
        // The task added after the first save reaches the file on disk.
        Assert.Contains("Paint", File.ReadAllText(path));
    }

    [Fact]
    public void Backups_of_each_kind_are_listed_newest_first_and_a_day_copy_is_taken_once()
    {
        // A backup without a kind needs a saved file and is refused; a day backup of an unsaved
        // project is skipped instead.
        Assert.Equal("refused", Error("file:backup"));
        Assert.True(Ok("file:backup", """{"kind":"day"}""").GetProperty("skipped").GetBoolean());
        SavedPlan();

        // The kind is matched with surrounding spaces and different letter case.
        var day = Ok("file:backup", """{"kind":" Day "}""");
        Assert.True(File.Exists(day.GetProperty("path").GetString()));
        // A second day copy on the same day is skipped, and why gives the reason.
        Assert.Equal("today's copy exists", Ok("file:backup", """{"kind":"day"}""").GetProperty("why").GetString());
        Ok("file:backup", """{"kind":"hourly","gesture":3}""");
        // With no kind given, the backup is a working copy, which keeps its reason and gesture.
        var working = Ok("file:backup", """{"reason":"before edit","gesture":4}""");
        Assert.Equal("working", working.GetProperty("kind").GetString());
        Assert.Equal("bad-payload", Error("file:backup", """{"kind":"weekly"}"""));

        var listed = Ok("file:backups").GetProperty("backups").EnumerateArray().ToList();
        // Listed newest first: the working copy, then the hourly copy, then the day copy.
        Assert.Equal(new[] { "working", "hourly", "day" }, listed.Select(b => b.GetProperty("kind").GetString()));
        Assert.Equal(("before edit", 4), (listed[0].GetProperty("reason").GetString(), listed[0].GetProperty("gesture").GetInt32()));
    }

    [Fact]
    public void Restore_puts_back_a_listed_copy_and_keeps_the_file_as_it_stood()
    {
        // Restoring needs a saved file; an unsaved project is refused before the path is looked
        // at.
        Assert.Equal("refused", Error("file:restore", """{"path":"/tmp/x.mpp"}"""));
        var path = SavedPlan();
        var copy = Ok("file:backup", """{"kind":"day"}""").GetProperty("path").GetString()!;
        Ok("tasks:create", """{"undoLabel":"Add","items":[{"name":"Paint"},{"name":"Clean"}]}""");

        Assert.Equal("bad-payload", Error("file:restore"));
        // A path that is not one of the file's listed backups is refused, and the project keeps
        // all five tasks.
        Assert.Equal("refused", Error("file:restore", Json(new { path = Path.Combine(_dir, "other.mpp") })));
        Assert.Equal(5, TaskNames().Length);

        // The restore loads the copy into the same project: the file path stays, and exactly one
        // project remains open.
        var restored = Ok("file:restore", Json(new { path = copy }));
        Assert.Equal(path, restored.GetProperty("fullPath").GetString());
        Assert.Equal(new[] { "Dig", "Pour", "Cure" }, TaskNames());
        Assert.Equal(1, _msp.App.Projects.Count);
        // The project as it stood before the restore, with Clean in it, is kept as a backup and
        // listed with the others.
        var replaced = restored.GetProperty("replacedCopy").GetString()!;
        Assert.Contains("Clean", File.ReadAllText(replaced));
        Assert.Contains(Ok("file:backups").GetProperty("backups").EnumerateArray(), b => b.GetProperty("path").GetString() == replaced);
    }

    [Fact]
    public void Xml_export_reads_back_through_the_mspdi_reader_and_leaves_the_project_on_its_file()
    {
        var path = SavedPlan();
        var target = Path.Combine(_dir, "out.xml");

        // A path given without an extension gets .xml, and a saved project stays on its own file.
        var export = Ok("file:export", Json(new { path = Path.Combine(_dir, "out") }));
        Assert.Equal((target, false), (export.GetProperty("fullPath").GetString(), export.GetProperty("projectNowPointsAtExport").GetBoolean()));
        Assert.Equal(path, _msp.App.ActiveProject.FullName);

        var doc = MspdiReader.Read(target);
        Assert.Equal(new[] { "Dig", "Pour", "Cure" }, doc.Tasks.Select(t => t.Name));
        // Links come back with their lag in minutes: 0 for the first link and 480 for the second.
        Assert.Equal(new[] { (1, 2, 0), (2, 3, 480) }, doc.Links.Select(l => (l.PredUid, l.SuccUid, l.LagMinutes)));
        Assert.Equal(new[] { "Ann", "Bob" }, doc.Resources.Select(r => r.Name));
        Assert.Equal("Standard", doc.ProjectCalendar);

        // An existing target is refused unless overwrite is set.
        Assert.Equal("refused", Error("file:export", Json(new { path = target })));
        Assert.True(Ok("file:export", Json(new { path = target, overwrite = true })).GetProperty("bytes").GetInt64() > 0);
    }

    [Fact]
    public void Mpp_export_and_a_never_saved_xml_export_leave_the_project_on_the_export()
    {
        var xml = Path.Combine(_dir, "new.xml");
        // A project that was never saved ends up on the exported file, and the ack carries one
        // warning about that.
        var first = Ok("file:export", Json(new { path = xml }));
        Assert.True(first.GetProperty("projectNowPointsAtExport").GetBoolean());
        Assert.Single(first.GetProperty("warnings").EnumerateArray());
        Assert.Equal(xml, _msp.App.ActiveProject.FullName);

        var mpp = Path.Combine(_dir, "copy.mpp");
        // The format is matched regardless of letter case, and an MPP export always moves the
        // project onto the exported file.
        Assert.True(Ok("file:export", Json(new { path = mpp, format = "MPP" })).GetProperty("projectNowPointsAtExport").GetBoolean());
        Assert.Equal(mpp, _msp.App.ActiveProject.FullName);
        // The target is now the project's own file, so the export is refused even with overwrite.
        Assert.Equal("refused", Error("file:export", Json(new { path = mpp, format = "mpp", overwrite = true })));
    }

    [Theory]
    [InlineData("""{"path":"plan.xml","format":"csv"}""", "bad-payload")]
    [InlineData("""{"path":" "}""", "bad-payload")]
    [InlineData("""{"path":"DIR/plan.txt"}""", "refused")]
    [InlineData("""{"path":"DIR/plan.xml","format":"mpp"}""", "refused")]
    [InlineData("""{"path":"DIR/no-such-folder/plan.xml"}""", "refused")]
    public void Export_refuses_bad_formats_paths_and_folders(string payload, string code)
    {
        // DIR becomes the test folder, with each backslash doubled so the path stays a valid JSON
        // string on Windows.
        Assert.Equal(code, Error("file:export", payload.Replace("DIR", _dir.Replace("\\", "\\\\"))));
        // No refused export leaves a file in the folder.
        Assert.Empty(Directory.GetFiles(_dir));
    }
}
