/*
 * Runs every built-in trail effect on a 320 by 200 surface through TrailFrameDriver, feeding
 * pointer input at 60 frames per second. It checks that drawing stays inside the returned dirty
 * rectangle and that a resting pointer leaves the effect idle with a cleared surface. It also
 * checks that the seed alone fixes the pixels and that an unknown effect name is refused.
 */
using MelleVel.Trails;
using MelleVel.Trails.Presets;
using Xunit;

namespace MelleVel.Tests;

public class TrailEngineTests
{
    /// <summary>
    /// Each name is run through the theory below.
    /// </summary>
    public static TheoryData<string> Effects => new() { "hearts", "sparkles", "bubbles", "pixels", "ripples", "mix", "spring" };

    private static (TrailFrameDriver Driver, ITrailEffect Effect, TrailSurface Surface) Start(string effect, int seed)
    {
        // Every effect the editor knows has a built-in preset to start from.
        var preset = BuiltInTrailPresets.All.First(p => p.Effect == effect).ToPreset("en");
        var surface = new TrailSurface(320, 200);
        var trail = new TrailEngine().Create(preset, seed, 1.0);
        // The driver steps the effect and draws it onto the surface.
        return (new TrailFrameDriver(trail, surface), trail, surface);
    }

    /// <summary>
    /// Moves the pointer 5 pixels right per frame from x 65, with y wobbling between 100 and 121.
    /// Only the last step's dirty rectangle is returned.
    /// </summary>
    private static PixelRect Glide(TrailFrameDriver driver, int frames, double start = 0)
    {
        PixelRect dirty = PixelRect.Empty;
        for (int i = 1; i <= frames; i++)
            dirty = driver.Step(new TrailInput(start + i / 60.0, 60 + i * 5, 100 + i % 8 * 3, true, false), 1 / 60.0);
        return dirty;
    }

    [Theory]
    [MemberData(nameof(Effects))]
    public void EffectDrawsInsideItsDirtyRectAndGoesIdleAtRest(string effect)
    {
        var (driver, trail, surface) = Start(effect, 7);
        PixelRect dirty = Glide(driver, 40);

        int visible = 0, outside = 0;
        // Counts pixels with non-zero alpha, and those outside the last dirty rectangle, whose
        // Right and Bottom are exclusive.
        for (int y = 0; y < surface.Height; y++)
            for (int x = 0; x < surface.Width; x++)
                if (surface.Pixels[(y * surface.Width + x) * 4 + 3] != 0)
                {
                    visible++;
                    if (x < dirty.X || x >= dirty.Right || y < dirty.Y || y >= dirty.Bottom) outside++;
                }
        Assert.True(visible > 20, effect + " drew " + visible + " pixels");
        Assert.Equal(0, outside);

        // The pointer rests for longer than any fade time: nothing is left, on screen or in the effect.
        for (int i = 1; i <= 60 * 12; i++)
            driver.Step(new TrailInput(40 / 60.0 + i / 60.0, 260, 103, true, false), 1 / 60.0);
        Assert.True(trail.IsIdle);
        Assert.True(trail.Bounds.IsEmpty);
        // Every byte, colour included, must be back to zero.
        Assert.All(surface.Pixels, b => Assert.Equal(0, b));
    }

    [Fact]
    public void SameSeedGivesSamePixels()
    {
        var a = Start("sparkles", 42);
        var b = Start("sparkles", 42);
        var c = Start("sparkles", 43);
        // Two runs with seed 42 must match byte for byte; seed 43 must not.
        Glide(a.Driver, 30); Glide(b.Driver, 30); Glide(c.Driver, 30);
        Assert.Equal(a.Surface.Pixels, b.Surface.Pixels);
        Assert.NotEqual(a.Surface.Pixels, c.Surface.Pixels);
    }

    [Fact]
    public void UnknownEffectIsNotSupported()
    {
        // The cast picks the constructor taking an atlas provider and passes none.
        var engine = new TrailEngine((ISpriteAtlasProvider?)null);
        Assert.Throws<NotSupportedException>(() => engine.Create(new TrailPreset { Effect = "lasers" }, 1, 1.0));
    }
}
