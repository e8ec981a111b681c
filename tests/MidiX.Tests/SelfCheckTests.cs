using TORLARIA.Core.MidiX.Diagnostics;

namespace TORLARIA.Core.MidiX.Tests;

public class SelfCheckTests
{
    [Fact]
    public void EveryBuiltInCheckPasses()
    {
        var report = MidiDiagnostics.Run();
        Assert.Empty(report.Failures);
        // A run with no checks would have no failures too, so at least one must pass.
        Assert.True(report.Passed > 0);
    }
}
