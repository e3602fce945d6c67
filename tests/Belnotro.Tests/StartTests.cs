/*
 * Runs verbs through the fixture against its active project, then flips the fixture's ReadOnly
 * switch to show that a write verb is refused with read-only and changes nothing, while the same
 * call succeeds once the switch is off.
 */
using System.Text.Json;
using Xunit;

namespace Belnotro.Tests;

public class StartTests
{
    [Fact]
    public void Verbs_run_against_the_open_project_and_writes_stop_at_the_read_only_switch()
    {
        using var msp = new StandInFixture();
        msp.App.ActiveProject.Tasks.Add("Dig");

        var ping = msp.Send("connector:ping").GetProperty("result");
        Assert.Equal("Project1", ping.GetProperty("projectName").GetString());
        Assert.True(ping.GetProperty("mspRunning").GetBoolean());
        Assert.Equal(1, msp.Send("project:summary").GetProperty("result").GetProperty("taskCount").GetInt32());

        const string create = """{"undoLabel":"Add","items":[{"name":"Pour"}]}""";
        msp.ReadOnly = true;
        Assert.Equal("read-only", msp.Send("tasks:create", create).GetProperty("error").GetProperty("code").GetString());
        Assert.Equal(1, msp.App.ActiveProject.Tasks.Count);

        msp.ReadOnly = false;
        Assert.True(msp.Send("tasks:create", create).GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "Dig", "Pour" }, msp.App.ActiveProject.Tasks.Cast<Microsoft.Office.Interop.MSProject.Task>().Select(t => t.Name));
        // The undo entry carries the request's undoLabel prefixed with 'belnotro: '.
        Assert.Equal("belnotro: Add", msp.App.GetUndoListItem(1));
    }
}
