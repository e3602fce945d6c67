using System.Text.Json;
using Xunit;

namespace Belnotro.Tests;

public class EditVerbTests
{
    [Fact]
    public void Dbg()
    {
        using var msp = new StandInFixture();
        var t = msp.App.ActiveProject.Tasks.Add("Dig");
        Belnotro.Connector.Msp.TaskFields.SetText(t, 1, "x");
    }
}
