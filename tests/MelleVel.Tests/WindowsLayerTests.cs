/*
 * Runs the Windows layer against the real current-user registry and the process environment. One
 * test writes, reads and deletes values under a fresh key for each run. The other builds
 * WindowsServices on a temporary data root with the API base variable overridden, then restores
 * the variable.
 */
using System.IO;
using MelleVel.Core.Api;
using MelleVel.Windows;
using Xunit;

namespace MelleVel.Tests;

public class WindowsLayerTests
{
    [Fact]
    public void UserRegistryRoundTripsValuesAndDeletesATree()
    {
        var registry = new WindowsUserRegistry();
        // A new GUID for each run keeps this key apart from other runs and from real settings.
        var root = "Software\\MelleVelTests\\" + Guid.NewGuid().ToString("N");
        var key = root + "\\Cursors";
        try
        {
            registry.SetValue(key, RegValue.Sz("Arrow", "%SystemRoot%\\a.cur"));
            // 4294967295 is the largest unsigned 32-bit value, so reading it back unchanged shows
            // it does not wrap to a negative number through the DWORD.
            registry.SetValue(key, RegValue.DWord("CursorBaseSize", 4294967295L));
            registry.SetValue(key, new RegValue { Name = "Lines", Kind = RegValueKind.MultiString, Lines = new[] { "a", "b" } });

            var text = registry.ReadValue(key, "Arrow");
            Assert.Equal(RegValueKind.String, text.Kind);
            Assert.Equal("%SystemRoot%\\a.cur", text.Text);
            Assert.Equal(4294967295L, registry.ReadValue(key, "CursorBaseSize").Number);
            Assert.Equal(new[] { "a", "b" }, registry.ReadValue(key, "Lines").Lines);
            Assert.Equal(3, registry.ReadValues(key).Count);

            registry.DeleteValue(key, "Arrow");
            Assert.Null(registry.ReadValue(key, "Arrow"));
            // Deleting the shared parent key must throw ArgumentException, so only the per-run
            // subtree can be removed.
            Assert.Throws<ArgumentException>(() => registry.DeleteKeyTree("Software\\MelleVelTests"));
            registry.DeleteKeyTree(root);
            Assert.False(registry.KeyExists(key));
        }
        finally
        {
            // This runs even after the tree is already gone, so deleting a missing key is expected
            // not to throw.
            registry.DeleteKeyTree(root);
        }
    }

    [Fact]
    public void ServicesLiveUnderTheDataRootAndFollowTheApiBaseVariable()
    {
        using var temp = new TempFolder();
        var dataRoot = temp.Path;
        // The variable is process-wide, and keeping the old value lets the finally block put it
        // back for other tests.
        var previous = Environment.GetEnvironmentVariable(ApiEndpointPolicy.EnvironmentVariable);
        Environment.SetEnvironmentVariable(ApiEndpointPolicy.EnvironmentVariable, "http://localhost:8765/api");
        try
        {
            using (var services = WindowsServices.Create(new WindowsServicesOptions { DataRoot = dataRoot, ClientVersion = "1.0.0" }))
            {
                Assert.Equal(dataRoot, services.Paths.DataRoot);
                Assert.StartsWith(dataRoot, services.Library.PairsRoot);
                Assert.StartsWith(services.Paths.StateDir, services.SettingsStore.FilePath);
                Assert.True(services.Policy.IsDevelopment);
                Assert.Equal("http://localhost:8765/api", services.Policy.ApiBase);
                Assert.Null(services.PolicyWarning);
            }
            // A relative data root is rejected.
            Assert.Throws<ArgumentException>(() => WindowsServices.Create(new WindowsServicesOptions { DataRoot = "relative" }));
        }
        finally
        {
            Environment.SetEnvironmentVariable(ApiEndpointPolicy.EnvironmentVariable, previous);
        }
    }
}
