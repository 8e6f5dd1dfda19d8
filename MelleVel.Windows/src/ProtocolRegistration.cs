using System;
using System.Collections.Generic;
using MelleVel.Core;

namespace MelleVel.Windows
{
    /// <summary>
    /// The <c>mellevel://</c> protocol handler, registered under <c>HKEY_CURRENT_USER</c> only.
    /// <para>
    /// Key layout (per-user, asInvoker):
    /// <code>
    ///   HKCU\Software\Classes\mellevel\                  (Default) = "URL:MelleVel",
    ///                                                        URL Protocol = ""
    ///   HKCU\Software\Classes\mellevel\DefaultIcon        (Default) = "&lt;exe&gt;",0
    ///   HKCU\Software\Classes\mellevel\shell\open\command (Default) = "&lt;exe&gt;" --uri "%1"
    /// </code>
    /// </para>
    /// <para>
    /// Re-registering deletes the whole <see cref="KeyPath"/> tree first, so a half-written earlier
    /// version (or stale key from an older layout) cannot survive repair.
    /// </para>
    /// </summary>
    public sealed class ProtocolRegistration
    {
        /// <summary>The URL scheme, lower-case. Matching against incoming URLs may be case-insensitive.</summary>
        public const string Scheme = "mellevel";

        // HKCU keys are relative: HKEY_CURRENT_USER\Software\Classes\mellevel.
        /// <summary>Relative path of the scheme root key under HKEY_CURRENT_USER.</summary>
        public const string KeyPath = @"Software\Classes\mellevel";
        /// <summary>The display name Windows shows in protocol/browser prompts.</summary>
        public const string DisplayName = "URL:MelleVel";
        /// <summary>The marker value that makes Windows treat the key as a URL protocol handler.</summary>
        public const string UrlProtocolValue = "URL Protocol";
        /// <summary>Relative path of the DefaultIcon subkey — (Default) = <c>"&lt;exe&gt;",0</c>.</summary>
        public const string DefaultIconKey = @"Software\Classes\mellevel\DefaultIcon";
        /// <summary>Relative path of the open command key — (Default) = <c>"&lt;exe&gt;" --uri "%1"</c>.</summary>
        public const string CommandKey = @"Software\Classes\mellevel\shell\open\command";

        /// <summary>
        /// Upper bound on the exe path embedded in the registered handler command.
        /// <para>
        /// The value rides on the <b>process command line</b> the browser hands over
        /// (<c>&lt;exe&gt; --uri "mellevel://…"</c>), which Windows caps at 32,767 characters including
        /// the terminator (https://learn.microsoft.com/en-us/windows/win32/api/processthreadsapi/nf-processthreadsapi-createprocessa,
        /// <c>lpCommandLine</c>). Capping the <i>path</i> at 250 keeps the whole command line far below
        /// that ceiling.
        /// </para>
        /// </summary>
        public const int MaxExePathLength = 250;

        private readonly IUserRegistry _registry;

        /// <summary>Creates the handler-registration helper over the given per-user registry surface.</summary>
        /// <param name="registry">The HKCU registry surface to write the handler keys through.</param>
        public ProtocolRegistration(IUserRegistry registry)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <summary>
        /// The shell command that launches the exe to handle a URL. <c>%1</c> is substituted by Windows with
        /// the incoming URL, so quotes on <paramref name="exePath"/> and around the placeholder are
        /// both required.
        /// </summary>
        /// <returns><c>"&lt;exe&gt;" --uri "%1"</c></returns>
        public static string BuildCommand(string exePath)
        {
            // Validating again here means every public builder rejects a bad path on its own, even
            // when a caller skips Register.
            return "\"" + ValidateExePath(exePath) + "\" --uri \"%1\"";
        }

        /// <summary>
        /// The <c>DefaultIcon</c> value: exe icon resource 0 — <c>"&lt;exe&gt;",0</c>.
        /// </summary>
        public static string BuildIcon(string exePath)
        {
            return "\"" + ValidateExePath(exePath) + "\",0";
        }

        /// <summary>
        /// Writes the scheme keys for <paramref name="exePath"/>, replacing any earlier registration of this
        /// scheme in this user account first (full repair: no previously left-over keys survive).
        /// </summary>
        /// <param name="exePath">The absolute path of this application's executable.</param>
        /// <exception cref="ArgumentException">
        /// <paramref name="exePath"/> was not usable: not absolute, not an exe, or too long — see
        /// <see cref="ValidateExePath"/>.
        /// </exception>
        public void Register(string exePath)
        {
            var exe = ValidateExePath(exePath);

            // The tree is deleted before anything is written, so no value from an earlier layout
            // survives. A failure partway through leaves the scheme partly written until Register
            // is run again.
            _registry.DeleteKeyTree(KeyPath);

            // The command key is written first because GetStatus treats a scheme that has no
            // command text as not registered.
            _registry.SetValue(CommandKey, RegValue.Sz("", BuildCommand(exe)));
            _registry.SetValue(DefaultIconKey, RegValue.Sz("", BuildIcon(exe)));
            _registry.SetValue(KeyPath, RegValue.Sz("", DisplayName));
            // The protocol marker is an empty REG_SZ named "URL Protocol".
            _registry.SetValue(KeyPath, RegValue.Sz(UrlProtocolValue, ""));
        }

        /// <summary>
        /// Removes every registration of this scheme (<c>HKCU\Software\Classes\mellevel</c>, command,
        /// icon). Returns <c>false</c> and changes nothing when the scheme is not registered.
        /// </summary>
        public bool Unregister()
        {
            // Checking first lets the method report whether anything was removed, since
            // DeleteKeyTree succeeds quietly when the key is absent.
            if (!_registry.KeyExists(KeyPath)) return false;
            _registry.DeleteKeyTree(KeyPath);
            return true;
        }

        /// <summary>
        /// Reads the registration and reports whether it points at this exe, needs repair, or belongs to
        /// another exe. This method performs no write.
        /// </summary>
        /// <param name="exePath">The absolute path of this application's executable.</param>
        /// <exception cref="ArgumentException">
        /// <paramref name="exePath"/> was not usable: not absolute, not an exe, or too long — see
        /// <see cref="ValidateExePath"/>.
        /// </exception>
        public ProtocolStatus GetStatus(string exePath)
        {
            // The exe is validated even when nothing is registered, so a bad path always throws,
            // whatever the registry holds.
            var exe = ValidateExePath(exePath);
            var problems = new List<string>();

            if (!_registry.KeyExists(KeyPath))
            {
                return new ProtocolStatus(ProtocolRegistrationState.NotRegistered, null, null, false, problems);
            }

            // TextOf returns null for a missing value and for a non-string kind, so a REG_DWORD
            // command counts as no command here.
            var command = TextOf(_registry.ReadValue(CommandKey, ""));
            if (command == null)
            {
                problems.Add(@"shell\open\command has no text (Default) value");
                return new ProtocolStatus(ProtocolRegistrationState.NotRegistered, null, null, false, problems);
            }

            var markerValue = _registry.ReadValue(KeyPath, UrlProtocolValue);
            // A marker of the wrong kind still counts as present here; the check further down
            // flags it for repair.
            if (markerValue == null)
            {
                problems.Add("'URL Protocol' value is missing, so Windows does not treat the key as a protocol handler");
                return new ProtocolStatus(ProtocolRegistrationState.NotRegistered, TryParseCommandExe(command), command, false, problems);
            }

            var registeredExe = TryParseCommandExe(command);

            // An unparseable command counts as belonging to another exe rather than needing
            // repair. Callers then see RegisteredForOtherExe with a null exe.
            if (registeredExe == null || !SamePath(registeredExe, exe))
            {
                return new ProtocolStatus(ProtocolRegistrationState.RegisteredForOtherExe, registeredExe, command, false, problems);
            }

            // Registered for this exe; check for secondary damage that Register() would repair.
            if (!string.Equals(command, BuildCommand(exe), StringComparison.OrdinalIgnoreCase))
            {
                problems.Add("command line differs from \"<exe>\" --uri \"%1\"");
            }
            if (!string.Equals(TextOf(markerValue), "", StringComparison.Ordinal) || markerValue.Kind != RegValueKind.String)
            {
                problems.Add("'URL Protocol' should be an empty REG_SZ");
            }
            if (!string.Equals(TextOf(_registry.ReadValue(KeyPath, "")), DisplayName, StringComparison.Ordinal))
            {
                problems.Add("(Default) should be \"" + DisplayName + "\"");
            }
            if (!string.Equals(TextOf(_registry.ReadValue(DefaultIconKey, "")), BuildIcon(exe), StringComparison.OrdinalIgnoreCase))
            {
                problems.Add("DefaultIcon does not point at the exe");
            }

            // NeedsRepair is true exactly when at least one problem was recorded.
            return new ProtocolStatus(ProtocolRegistrationState.RegisteredForThisExe, registeredExe, command, problems.Count > 0, problems);
        }

        /// <summary>
        /// Validates an exe path for embedding in a registered handler command line.
        /// Requirements: absolute, ends in <c>.exe</c>, at most <see cref="MaxExePathLength"/> characters,
        /// and contains no <c>%</c>. Returns the normalized path.
        /// </summary>
        /// <exception cref="ArgumentException">The path is not usable for the handler registration.</exception>
        public static string ValidateExePath(string exePath)
        {
            if (!LocalPath.TryGetFullyQualified(exePath, out var full, out var error))
            {
                throw new ArgumentException("Executable path is not usable: " + error, nameof(exePath));
            }
            // '%' is expanded by the shell inside the registered command line, so a path containing one
            // would never round-trip.
            if (full.IndexOf('%') >= 0)
            {
                throw new ArgumentException("Executable path must not contain '%'.", nameof(exePath));
            }
            // The length check runs on the normalized path, so a short relative-looking input that
            // expands past 250 characters is still rejected.
            if (full.Length > MaxExePathLength)
            {
                throw new ArgumentException(
                    "Executable path is longer than " + MaxExePathLength + " characters.", nameof(exePath));
            }
            if (!full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Executable path must end with .exe.", nameof(exePath));
            }
            return full;
        }

        /// <summary>
        /// Extracts the executable path from a shell command line: the quoted leading token when the command
        /// starts with a quote, otherwise everything up to the first space. Returns null when the command is
        /// empty or has no executable token (unterminated quote, leading quote with nothing after it).
        /// </summary>
        internal static string TryParseCommandExe(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;

            var cmd = command.TrimStart();
            string exe;
            // Quoted form: the exe is the text between the first two quotes, for example "\"C:\A
            // B\x.exe\" --uri" gives C:\A B\x.exe.
            if (cmd[0] == '"')
            {
                var close = cmd.IndexOf('"', 1);
                // close == 1 means the quoted token is empty, as in "\"\" args"; a negative close
                // means the closing quote is missing.
                if (close <= 1) return null; // unterminated quote or empty quoted token
                exe = cmd.Substring(1, close - 1);
            }
            else
            {
                // An unquoted command is cut at the first space, so an unquoted path containing
                // spaces comes back truncated and will not match.
                var space = cmd.IndexOf(' ');
                exe = space < 0 ? cmd : cmd.Substring(0, space);
            }

            exe = exe.Trim();
            return exe.Length == 0 ? null : exe;
        }

        /// <summary>
        /// Slash direction and trailing backslashes are ignored; differences such as "." or ".."
        /// segments or 8.3 short names are not resolved.
        /// </summary>
        private static bool SamePath(string a, string b)
            => string.Equals(
                a.Replace('/', '\\').TrimEnd('\\'),
                b.Replace('/', '\\').TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A REG_SZ with null Text reads as "" rather than null, so it still counts as present.
        /// </summary>
        private static string TextOf(RegValue value)
            => value != null && (value.Kind == RegValueKind.String || value.Kind == RegValueKind.ExpandString)
                ? (value.Text ?? "")
                : null;
    }
}
