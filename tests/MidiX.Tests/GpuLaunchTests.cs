using TORLARIA.Core.MidiX.Diagnostics;
using TORLARIA.Core.MidiX.Hosting;
using TORLARIA.Core.MidiX.Settings;

namespace TORLARIA.Core.MidiX.Tests;

public class GpuLaunchTests
{
    [Fact]
    public void FileArgumentJoinsPiecesAndReadsOptions()
    {
        // Words that are not options are joined with spaces. Speed 50 is capped at 10 and volume
        // 300 at 127. An unknown option is ignored.
        string? file = MidiXLauncher.ParseFileArg(["My", "--speed", "50", "Song.mid", "-r", "neon", "-v", "300", "--unknown"],
            out double speed, out int volume, out MidiXRendererKind renderer);
        Assert.Equal("My Song.mid", file);
        Assert.Equal(10.0, speed);
        Assert.Equal(127, volume);
        Assert.Equal(MidiXRendererKind.SynthesiaNeon, renderer);
        // Options alone give no file.
        Assert.Null(MidiXLauncher.ParseFileArg(["--speed", "2"], out _, out _, out _));
    }
}

public class GpuStateTests
{
    [Fact]
    public void DriverFaultBlocksOpenGlUntilAProbePasses()
    {
        // The state lives in one shared file, so the test starts and ends with Clear.
        MidiXGpuState.Clear();
        MidiXGpuState.RecordProbePass("llvmpipe");
        Assert.True(MidiXGpuState.Load().HasFreshProbePass);

        // A fault blocks OpenGL and drops the earlier pass, but it keeps that pass's driver name.
        MidiXGpuState.RecordDriverFault("native-crash", "exit 139");
        var blocked = MidiXGpuState.Load();
        Assert.True(blocked.DisableOpenGl);
        Assert.Equal("llvmpipe", blocked.Driver);
        Assert.False(blocked.HasFreshProbePass);

        MidiXGpuState.RecordProbePass("llvmpipe 2");
        Assert.False(MidiXGpuState.Load().DisableOpenGl);
        MidiXGpuState.Clear();
    }

    [Fact]
    public void StaleOrCorruptStateIsNotTrusted()
    {
        // A pass eight days old no longer counts as fresh.
        Assert.False(new MidiXGpuState { ProbePassedUtc = DateTime.UtcNow.AddDays(-8).ToString("o") }.HasFreshProbePass);
        Directory.CreateDirectory(MidiXGpuState.DirectoryPath);
        File.WriteAllText(MidiXGpuState.FilePath, "{ not json");
        Assert.False(MidiXGpuState.Load().DisableOpenGl);
        MidiXGpuState.Clear();
    }
}
