using TORLARIA.Core.MidiX.Engine;
using TORLARIA.Core.MidiX.Rendering;
using TORLARIA.Core.MidiX.Settings;

namespace TORLARIA.Core.MidiX.Tests;

public class KeyboardLayoutTests
{
    [Fact]
    public void PfaKeyboardEndingOnABlackKeyFitsTheWidth()
    {
        // 256 keys end on D#, a black key; every key must lie inside the renderer's width.
        using var engine = new MidiEngine { SuppressMidiOutput = true };
        var renderer = new PfaRenderer(engine, new MidiXVisualizerSettings { KeyboardWidth = 256, DuplicateSourceLayout = false });

        double[] x = Field(renderer, "_keyX"), width = Field(renderer, "_keyWidth");
        Assert.All(Enumerable.Range(0, 256), key => Assert.InRange(x[key] + width[key], 0, 1 + 1e-9));
        Assert.True(x[255] + width[255] > 0.99, "the last key reaches the right edge");
    }

    [Fact]
    public void NeonRepeatedBlocksLightTheSourcePitchOfTheirGeometry()
    {
        // Two 12-key blocks of a 128-note source: display key 13 is drawn as C# and is lit by C#.
        var layout = new SynthesiaNeonKeyLayout(24, 128, 12, true, 2);

        Assert.Equal(Enumerable.Range(0, 24).Select(layout.GeometryPitch), Enumerable.Range(0, 24).Select(layout.SourcePitch));
    }

    private static double[] Field(PfaRenderer renderer, string name) =>
        (double[])typeof(PfaRenderer).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(renderer)!;
}
