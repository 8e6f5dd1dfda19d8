using System;

namespace MelleVel.Windows
{
    /// <summary>
    /// Immutable snapshot of where the MelleVel autostart registration points.
    /// <see cref="Command"/> is the command line exactly as stored in the registry — it is reported verbatim
    /// for diagnostics and <b>carries no authority</b>: <see cref="AutostartRegistration.Enable"/> always
    /// writes the fixed <c>"&lt;exe&gt;"</c> command built from a validated path, never the
    /// value read back.
    /// </summary>
    public sealed class AutostartStatus
    {
        /// <summary>Creates the snapshot of the current autostart registration state.</summary>
        /// <param name="state">Where the Run value points relative to the given exe.</param>
        /// <param name="command">The Run value exactly as stored in the registry, if any.</param>
        /// <param name="registeredExe">The executable path the stored command launches, if any.</param>
        /// <param name="needsRepair">Whether a matching value still needs rewriting (damaged or wrong shape).</param>
        public AutostartStatus(AutostartState state, string command, string registeredExe, bool needsRepair)
        {
            State = state;
            Command = command;
            RegisteredExe = registeredExe;
            NeedsRepair = needsRepair;
        }

        /// <summary>Where the Run value points relative to the given exe.</summary>
        public AutostartState State { get; }

        /// <summary>
        /// The Run value exactly as stored in the registry, or null when absent. Reported verbatim for
        /// diagnostics only — see the class remarks.
        /// </summary>
        public string Command { get; }

        /// <summary>The executable path the stored command launches, or null when the value has no exe token.</summary>
        public string RegisteredExe { get; }

        /// <summary>True when a registration for this exe exists but is damaged (wrong shape or wrong value kind).</summary>
        public bool NeedsRepair { get; }

        /// <summary>True when the registration points at this exe (see <see cref="AutostartState.RegisteredForThisExe"/>).</summary>
        public bool IsEnabled => State == AutostartState.RegisteredForThisExe;
    }

    /// <summary>
    /// Optional logon autostart via the per-user Run key:
    /// <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Run</c>\<see cref="ValueName"/> =
    /// <c>"&lt;exe&gt;"</c>. Pure per-user registry — nothing is installed, copied or run at
    /// elevated privilege. Removal touches only this application's own value and nothing else in that key.
    /// </summary>
    public sealed class AutostartRegistration
    {
        /// <summary>Relative path of the Windows per-user logon Run key.</summary>
        public const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>The Run value name — this application's own entry under the Run key.</summary>
        public const string ValueName = "MelleVel";
        /// <summary>The trail-host command-line argument.</summary>
        public const string TrailHostArgument = "--trail-host";
        /// <summary>Upper bound on the exe path embedded in the Run command line.</summary>
        public const int MaxExePathLength = 230;

        private readonly IUserRegistry _registry;

        /// <summary>Creates the autostart-registration helper over the given per-user registry surface.</summary>
        /// <param name="registry">The HKCU registry surface holding the Run value.</param>
        public AutostartRegistration(IUserRegistry registry)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <summary>
        /// The exact command line stored as the Run value. Single source of truth shared by
        /// <see cref="Enable"/>'s write and the exact-match check in <see cref="GetStatus"/>, so the two can
        /// never disagree about spacing.
        /// </summary>
        /// <returns><c>"&lt;exe&gt;"</c></returns>
        public static string BuildCommand(string exePath)
        {
            return "\"" + ValidateExePath(exePath) + "\"";
        }

        /// <summary>
        /// Reads the per-user Run value and reports whether the registration points at this exe, at a
        /// different exe, or not at all. A read failure is an exception — it is never reported as "not
        /// registered", and this method performs no write.
        /// </summary>
        /// <param name="exePath">The absolute path of this application's executable.</param>
        /// <exception cref="ArgumentException">
        /// <paramref name="exePath"/> was not usable: not absolute, not an exe, or too long — see
        /// <see cref="ValidateExePath"/>.
        /// </exception>
        public AutostartStatus GetStatus(string exePath)
        {
            var exe = ValidateExePath(exePath);
            var value = _registry.ReadValue(RunKeyPath, ValueName);
            // Only string kinds yield a command; a value of any other kind is treated like an
            // absent one.
            var command = value != null && (value.Kind == RegValueKind.String || value.Kind == RegValueKind.ExpandString)
                ? value.Text
                : null;

            if (string.IsNullOrWhiteSpace(command))
            {
                // value?.Text still reports a blank string value verbatim, while a non-string
                // value reports its Text, which may be null.
                return new AutostartStatus(AutostartState.NotRegistered, value?.Text, null, false);
            }

            var registeredExe = TryParseCommandExe(command);
            // Unlike the protocol check, slashes are not folded here, so "C:/x.exe" does not match
            // "C:\x.exe".
            if (registeredExe == null || !SamePath(registeredExe, exe))
            {
                return new AutostartStatus(AutostartState.RegisteredForOtherExe, command, registeredExe, false);
            }

            // The comparison is exact and case-sensitive, so a value that differs only in case
            // from the built command still needs repair.
            var exact = string.Equals(command, BuildCommand(exe), StringComparison.Ordinal);
            // Only a REG_SZ value is the shape Enable writes; any other kind needs repair.
            var nativeKindOk = value.Kind == RegValueKind.String;
            return new AutostartStatus(AutostartState.RegisteredForThisExe, command, registeredExe,
                                       needsRepair: !exact || !nativeKindOk);
        }

        /// <summary>
        /// Registers logon autostart for this exe. Idempotent: a stale value — including one registered for
        /// a different exe — is replaced with the canonical command. Never touches any other Run value.
        /// </summary>
        /// <param name="exePath">The absolute path of this application's executable.</param>
        /// <exception cref="ArgumentException">
        /// <paramref name="exePath"/> was not usable: not absolute, not an exe, or too long — see
        /// <see cref="ValidateExePath"/>.
        /// </exception>
        public void Enable(string exePath)
        {
            // BuildCommand validates the path before SetValue, so a bad path throws before
            // anything is written.
            _registry.SetValue(RunKeyPath, RegValue.Sz(ValueName, BuildCommand(exePath)));
        }

        /// <summary>
        /// Removes this application's Run value. Returns <c>false</c> and changes nothing when it is absent.
        /// Deletes exactly <c>HKCU\...\Run\MelleVel</c>; the rest of the Run key is left untouched.
        /// </summary>
        public bool Disable()
        {
            // A present value of an unsupported kind makes ReadValue throw, so Disable fails
            // instead of deleting it.
            if (_registry.ReadValue(RunKeyPath, ValueName) == null) return false;
            _registry.DeleteValue(RunKeyPath, ValueName);
            return true;
        }

        /// <summary>
        /// Enables or disables autostart per the boolean switch; <paramref name="exePath"/> is only used
        /// (and validated) when enabling.
        /// </summary>
        /// <param name="enabled">True to register autostart; false to remove it.</param>
        /// <param name="exePath">The absolute path of this application's executable.</param>
        /// <returns>True when, after the call, the registration points at this exe.</returns>
        /// <exception cref="ArgumentException">
        /// Enabling with an <paramref name="exePath"/> that was not usable — see <see cref="ValidateExePath"/>.
        /// </exception>
        public bool Set(bool enabled, string exePath)
        {
            if (enabled)
            {
                Enable(exePath);
                // The value is read back after the write, so the result reflects what the registry
                // actually holds.
                return GetStatus(exePath).IsEnabled;
            }

            Disable();
            return false;
        }

        /// <summary>
        /// Validates an exe path for embedding in the fixed Run command line: absolute, no <c>%</c>, at most
        /// <see cref="MaxExePathLength"/> characters, and ending in <c>.exe</c>. Returns the normalized path.
        /// </summary>
        /// <exception cref="ArgumentException">The path is not usable for the Run command line.</exception>
        public static string ValidateExePath(string exePath)
        {
            if (!LocalPath.TryGetFullyQualified(exePath, out var full, out var error))
            {
                throw new ArgumentException("Executable path is not usable: " + error, nameof(exePath));
            }
            if (full.IndexOf('%') >= 0)
            {
                throw new ArgumentException("Executable path must not contain '%'.", nameof(exePath));
            }
            // The cap is 230 here against 250 for the protocol handler, so a path can be valid for
            // one registration and rejected by the other.
            if (full.Length > MaxExePathLength)
            {
                throw new ArgumentException(
                    "Executable path is longer than " + MaxExePathLength + " characters.", nameof(exePath));
            }
            if (!full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Executable path must end in .exe.", nameof(exePath));
            }
            return full;
        }

        /// <summary>
        /// Extracts the executable path from a shell command line: the quoted leading token when the command
        /// starts with a quote (null for an unterminated quote or an empty quoted token), otherwise
        /// everything up to the first space; null when nothing remains after trimming.
        /// </summary>
        public static string TryParseCommandExe(string command)
        {
            // A null command throws here; GetStatus only calls this with a non-blank string.
            var line = command.Trim();
            if (line.Length == 0) return null;
            if (line[0] == '"')
            {
                var close = line.IndexOf('"', 1);
                // Unlike the protocol parser, the quoted token is returned untrimmed, so spaces
                // just inside the quotes remain part of the path.
                return close > 1 ? line.Substring(1, close - 1) : null;
            }
            var sep = line.IndexOf(' ');
            return sep < 0 ? line : line.Substring(0, sep);
        }

        private static bool SamePath(string a, string b)
            => string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
}
