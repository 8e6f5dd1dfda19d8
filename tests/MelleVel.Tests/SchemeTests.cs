/*
 * Runs CursorSchemeService against MemoryRegistry, a temp data folder, and fakes for cursor
 * reload, file verification and the mutation lock. The constructor seeds Control Panel\Cursors as
 * a Windows default scheme and stores Arrow and Hand PNGs for library entry 12345. Each test
 * applies that pair, then checks apply, restore of the previous values, reset to the Windows table
 * or uninstall cleanup. Other tests check what is left after a failed verification or a refused
 * registry write. FakeVerifier reads the hotspot back from the written .cur and can be told to
 * report a shifted one.
 */
using MelleVel.Core;
using MelleVel.Core.IO;
using MelleVel.Core.Library;
using MelleVel.Core.Scheme;
using MelleVel.Imaging;
using MelleVel.Windows;
using Xunit;

namespace MelleVel.Tests;

public sealed class SchemeTests : IDisposable
{
    private const string Cursors = "Control Panel\\Cursors";
    /// <summary>
    /// Aero keeps %SystemRoot% unexpanded, matching the seeded values stored as expandable strings.
    /// </summary>
    private const string Aero = "%SystemRoot%\\cursors\\";

    private readonly TempFolder _root = new();
    private readonly MemoryRegistry _registry = new();
    private readonly FakeReloader _reloader = new();
    private readonly FakeVerifier _verifier = new();
    private readonly WindowsAppPaths _paths;
    private readonly LibraryEntry _entry;
    private readonly CursorSchemeService _service;

    public SchemeTests()
    {
        _paths = new WindowsAppPaths(Path.Combine(_root.Path, "data"));
        // Seeds the state a restore must give back: the default scheme name, the Arrow and Hand
        // Aero paths, and Scheme Source 2.
        _registry.SetValue(Cursors, RegValue.Sz("", "Windows Default"));
        _registry.SetValue(Cursors, RegValue.ExpandSz("Arrow", Aero + "aero_arrow.cur"));
        _registry.SetValue(Cursors, RegValue.ExpandSz("Hand", Aero + "aero_link.cur"));
        _registry.SetValue(Cursors, RegValue.DWord("Scheme Source", 2));

        var clock = new SystemClock();
        var library = new LibraryStore(_paths, clock);
        var codec = new PngCodec();
        var cursors = new Dictionary<CursorRole, LibraryCursor>();
        foreach (var role in new[] { CursorRole.Arrow, CursorRole.Hand })
        {
            var image = new RgbaImage(64, 64);
            // Marks a different pixel per role, so the two PNGs differ, and with them their hashes
            // and paths.
            image.Pixels[(int)role * 4] = 255;
            byte[] png = codec.Encode(image);
            string sha = Sha256Hex.Compute(png);
            // Writes each image where the library store looks for it, keyed by entry id, role and
            // hash.
            string path = library.GetImagePath(12345, role, sha);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, png);
            cursors[role] = new LibraryCursor(role, sha, png.Length, 64, 64, new GridHotspot(2, 3, 32));
        }
        _entry = new LibraryEntry(12345, "1", "Rocket", "Rocket", null, null, cursors, clock.UtcNow, clock.UtcNow, true);

        _service = new CursorSchemeService(new SchemeServiceDependencies
        {
            Registry = _registry,
            Reloader = _reloader,
            Verifier = _verifier,
            Builder = new CursorFileBuilder(),
            Png = codec,
            Paths = _paths,
            Clock = clock,
            Library = library,
            MutationLock = new FakeLock(),
            RandomSuffix = () => "00000001",
        });
    }

    public void Dispose() => _root.Dispose();

    /// <summary>
    /// The request lists Hand before Arrow, yet the result message names arrow first.
    /// </summary>
    private ApplyResult ApplyPair() => _service.Apply(new ApplyRequest(_entry, new[] { CursorRole.Hand, CursorRole.Arrow }, 1.0));

    private string Text(string name, string subKey = Cursors) => _registry.ReadValue(subKey, name)?.Text;

    /// <summary>
    /// Searches every string value, ignoring case, for the temp root path.
    /// </summary>
    private bool AnyValuePointsIntoData() =>
        _registry.AllValues().Any(v => v.Text != null && v.Text.IndexOf(_root.Path, StringComparison.OrdinalIgnoreCase) >= 0);

    [Fact]
    public void ApplyWritesRolesSchemeJournalAndCursorFiles()
    {
        var result = ApplyPair();

        Assert.Equal(ApplyStatus.Applied, result.Status);
        Assert.Equal("Applied Rocket (arrow, hand).", result.Message);
        foreach (var role in new[] { CursorRole.Arrow, CursorRole.Hand })
        {
            Assert.Equal(result.Files[role], Text(role.ToString()));
            Assert.True(File.Exists(result.Files[role]));
        }
        // Apply names the scheme MelleVel and sets Scheme Source to 1.
        Assert.Equal("MelleVel", Text(""));
        Assert.Equal(1, _registry.ReadValue(Cursors, "Scheme Source").Number);
        // The saved scheme is 17 comma-separated paths, with Arrow at index 0 and Hand at index
        // 14.
        var scheme = Text("MelleVel", Cursors + "\\Schemes").Split(',');
        Assert.Equal(17, scheme.Length);
        Assert.Equal(result.Files[CursorRole.Arrow], scheme[0]);
        Assert.Equal(result.Files[CursorRole.Hand], scheme[14]);
        // The applied journal is written to StateDir, and the system cursors are reloaded exactly
        // once.
        Assert.True(File.Exists(Path.Combine(_paths.StateDir, AppliedJournalStore.FileName)));
        Assert.Equal(1, _reloader.Calls);
        Assert.Equal(SchemeState.Ours, _service.GetStatus().State);
    }

    [Fact]
    public void ASavedEditMovesTheClickPointOfTheWrittenCursor()
    {
        var original = CursorEdit.Original(_entry.Cursors[CursorRole.Arrow].Hotspot);
        var edit = original.WithOrientation(90, true, false);
        // The edit is only saved to CursorEditStore. The apply request does not carry it, so the
        // service must look it up itself.
        new CursorEditStore(_paths).Save(_entry, CursorRole.Arrow, edit);

        var result = _service.Apply(new ApplyRequest(_entry, new[] { CursorRole.Arrow }, 1.0));

        Assert.Equal(ApplyStatus.Applied, result.Status);
        var written = CurHotspot(File.ReadAllBytes(result.Files[CursorRole.Arrow]), 64);
        var options = new CursorBuildOptions();
        // The edited and unedited hotspots at 64 pixels differ, so matching the moved one proves
        // the edit was used.
        var moved = ExpectedCursorHotspot.ForLoad(edit.Hotspot, options, 64).Hotspot;
        var unedited = ExpectedCursorHotspot.ForLoad(_entry.Cursors[CursorRole.Arrow].Hotspot, options, 64).Hotspot;
        Assert.Equal((moved.X, moved.Y), written);
        Assert.NotEqual((unedited.X, unedited.Y), written);
    }

    [Fact]
    public void RestorePreviousKeepsAValueTheUserChangedSince()
    {
        ApplyPair();
        // The user changes Arrow after the apply, as a plain string.
        _registry.SetValue(Cursors, RegValue.Sz("Arrow", "C:\\mine\\arrow.cur"));

        var result = _service.RestorePrevious();

        // Arrow keeps the user's value and everything else returns to the seed. The Schemes key,
        // which did not exist before, is removed, and the journal is deleted.
        Assert.Equal(RestoreStatus.PartiallyRestored, result.Status);
        Assert.Equal("C:\\mine\\arrow.cur", Text("Arrow"));
        Assert.Equal(Aero + "aero_link.cur", Text("Hand"));
        Assert.Equal("Windows Default", Text(""));
        Assert.Equal(2, _registry.ReadValue(Cursors, "Scheme Source").Number);
        Assert.False(_registry.KeyExists(Cursors + "\\Schemes"));
        Assert.False(File.Exists(Path.Combine(_paths.StateDir, AppliedJournalStore.FileName)));
        Assert.Equal(SchemeState.NotApplied, _service.GetStatus().State);
    }

    [Fact]
    public void RestoreWindowsDefaultWritesTheAeroTable()
    {
        ApplyPair();

        // RestoreWindowsDefault writes the whole Aero table, including roles never seeded such as
        // Wait, and an empty IBeam.
        var result = _service.RestoreWindowsDefault();

        Assert.Equal(RestoreStatus.Restored, result.Status);
        var arrow = _registry.ReadValue(Cursors, "Arrow");
        Assert.Equal(RegValueKind.ExpandString, arrow.Kind);
        Assert.Equal(Aero + "aero_arrow.cur", arrow.Text);
        Assert.Equal(Aero + "aero_busy.ani", Text("Wait"));
        Assert.Equal("", Text("IBeam"));
        Assert.Equal("Windows Default", Text(""));
        Assert.Equal(2, _registry.ReadValue(Cursors, "Scheme Source").Number);
        Assert.False(_registry.KeyExists(Cursors + "\\Schemes"));
        Assert.False(AnyValuePointsIntoData());
    }

    [Fact]
    public void UninstallCleanupLeavesNothingPointingIntoTheDataFolder()
    {
        var applied = ApplyPair();
        // Adds a user scheme whose first path points into the data folder. Cleanup must rewrite
        // that path but keep the rest.
        _registry.SetValue(Cursors + "\\Schemes", RegValue.ExpandSz("Mine", applied.Files[CursorRole.Arrow] + ",x.cur"));

        var result = _service.UninstallCleanup();

        Assert.Equal(RestoreStatus.Restored, result.Status);
        Assert.False(AnyValuePointsIntoData());
        Assert.Equal(Aero + "aero_arrow.cur", Text("Arrow"));
        Assert.Null(_registry.ReadValue(Cursors + "\\Schemes", "MelleVel"));
        Assert.EndsWith(",x.cur", Text("Mine", Cursors + "\\Schemes"));
        Assert.Equal("Windows Default", Text(""));
    }

    [Fact]
    public void FailedVerificationLeavesTheRegistryAsItWas()
    {
        // Dump snapshots the whole registry, so any change shows.
        var before = _registry.Dump();
        // Shifts the reported X by 5 so the check fails for every frame.
        _verifier.HotspotShift = 5;

        var result = ApplyPair();

        Assert.Equal(ApplyStatus.VerificationFailed, result.Status);
        Assert.Equal(before, _registry.Dump());
        Assert.Empty(result.Files);
        // No cursor files may be left in ActiveDir, if it exists at all, and nothing may be
        // reloaded.
        Assert.Empty(Directory.Exists(_paths.ActiveDir) ? Directory.GetFileSystemEntries(_paths.ActiveDir) : new string[0]);
        Assert.Equal(0, _reloader.Calls);
    }

    [Fact]
    public void RegistryFailureMidApplyIsReportedAndStatusSaysInterrupted()
    {
        // Writes already counts the four seed writes, so this refuses the apply's second registry
        // write.
        _registry.FailAtWrite = _registry.Writes + 2;

        var result = ApplyPair();

        Assert.Equal(ApplyStatus.RegistryError, result.Status);
        var status = _service.GetStatus();
        // The half-done apply shows as Interrupted and can still be rolled back in full, since the
        // user changed nothing in between.
        Assert.Equal(SchemeState.Interrupted, status.State);
        Assert.True(status.CanRestorePrevious);

        Assert.Equal(RestoreStatus.Restored, _service.RestorePrevious().Status);
        Assert.Equal(Aero + "aero_arrow.cur", Text("Arrow"));
        Assert.Equal(Aero + "aero_link.cur", Text("Hand"));
    }

    private sealed class FakeReloader : ISystemCursorReloader
    {
        public int Calls { get; private set; }
        public void ReloadSystemCursors() => Calls++;
    }

    private sealed class FakeLock : ISchemeMutationLock
    {
        /// <summary>
        /// Always acquires, ignoring the timeout; the MemoryStream only serves as the disposable
        /// handle.
        /// </summary>
        public IDisposable TryAcquire(TimeSpan timeout) => new MemoryStream();
    }

    private sealed class FakeVerifier : ICursorFileVerifier
    {
        public int HotspotShift { get; set; }

        /// <summary>Answers as Windows would: the hotspot the .cur holds for the frame of that size.</summary>
        public CursorFileCheck Verify(string path, int size)
        {
            var (x, y) = CurHotspot(File.ReadAllBytes(path), size);
            // Only X is shifted; the frame is reported as loaded at the size asked.
            return new CursorFileCheck { RequestedSize = size, Loaded = true, Width = size, Height = size, HotspotX = x + HotspotShift, HotspotY = y };
        }
    }

    /// <summary>
    /// Walks the 16-byte directory entries from offset 6 until the width byte, with 0 read as 256,
    /// matches size. It then reads the hotspot words at +4 and +6.
    /// </summary>
    private static (int X, int Y) CurHotspot(byte[] cur, int size)
    {
        int entry = 6;
        while ((cur[entry] == 0 ? 256 : cur[entry]) != size) entry += 16;
        return (BitConverter.ToUInt16(cur, entry + 4), BitConverter.ToUInt16(cur, entry + 6));
    }
}
