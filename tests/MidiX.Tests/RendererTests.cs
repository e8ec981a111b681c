using System.Reflection;
using OpenTK.Mathematics;
using TORLARIA.Core.MidiX.Diagnostics;
using TORLARIA.Core.MidiX.Rendering;

namespace TORLARIA.Core.MidiX.Tests;

public class SynthesiaNeonAssetTests
{
    [Fact]
    public void ShippedSpritesPassTheAssetSelfCheck()
    {
        Assert.Equal(58, SynthesiaNeonAssets.ValidateResources());
        // The self-check's asset group: sizes per kind, note caps, crops, neutral pixels, and the
        // black keys of every octave over their strip's transparent cut-outs, for every style.
        var report = new MidiDiagnostics.Report();
        typeof(SynthesiaNeonDiagnostics).GetMethod("CheckAssets", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [report]);
        Assert.Empty(report.Failures);
        Assert.True(report.Passed >= 6);
    }
}

public class MidiTrailCameraTests
{
    private const float Cutoff = -0.3f / 128 * 2f * 0.9f;
    private const float ActiveDepth = -5.1f / 128 * 2f * 1.01f;

    private static Vector2 Ndc(Matrix4 mvp, float x, float y, float z)
    {
        Vector4 clip = Vector4.TransformRow(new Vector4(x, y, z, 1f), mvp);
        Assert.True(clip.W > 0);
        return new Vector2(clip.X / clip.W, clip.Y / clip.W);
    }

    [Fact]
    public void KeyboardCornersAndFieldTopAreFramedAndHeightsScaleWithAspect()
    {
        Matrix4 reference = MidiTrailRenderer.CreateLivePreviewMvp(2560, 1440, Cutoff, ActiveDepth);
        Vector2 left = Ndc(reference, -0.5f, Cutoff, ActiveDepth), right = Ndc(reference, 0.5f, Cutoff, ActiveDepth);
        Assert.Equal(-0.9f, left.X, 0.002f);
        Assert.Equal(0.9f, right.X, 0.002f);
        Assert.Equal(-0.84f, left.Y, 0.002f);
        Assert.Equal(1.015f, Ndc(reference, 0f, 0f, 14f).Y, 0.002f);

        // Ultra-wide: same width, and the field above the keyboard's edge grows by the aspect ratio.
        Matrix4 wide = MidiTrailRenderer.CreateLivePreviewMvp(3440, 1440, Cutoff, ActiveDepth);
        float scale = 3440f / 1440f / (16f / 9f);
        Assert.Equal(0.9f, Ndc(wide, 0.5f, Cutoff, ActiveDepth).X, 0.002f);
        Assert.Equal((1.015f + 0.84f) * scale - 0.84f, Ndc(wide, 0f, 0f, 14f).Y, 0.002f);

        float determinant = MidiTrailRenderer.CreateLivePreviewMvp(0, 0, Cutoff, ActiveDepth).Determinant;
        Assert.True(float.IsFinite(determinant) && determinant != 0f);
    }
}
