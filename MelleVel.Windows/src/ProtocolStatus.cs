using System;
using System.Collections.Generic;

namespace MelleVel.Windows
{
    /// <summary>
    /// Outcome of inspecting the registry for the scheme's open command.
    /// <para>
    /// <see cref="Command"/> is the command line exactly as found in the registry — it is an
    /// <b>observation</b>, and is reported verbatim so the repair report can show what was found. It carries
    /// no authority over what this application writes back: registration and repair always build the
    /// command line from the validated exe path (see <see cref="ProtocolRegistration.BuildCommand"/>), never
    /// from <c>Command</c>.
    /// </para>
    /// </summary>
    public sealed class ProtocolStatus
    {
        /// <summary>Creates the inspection outcome.</summary>
        /// <param name="state">Where the scheme registration points.</param>
        /// <param name="registeredExe">The executable path the registration points at, if any.</param>
        /// <param name="command">The open command exactly as found in the registry, if any.</param>
        /// <param name="needsRepair">Whether the registration is stale and worth repairing.</param>
        /// <param name="problems">The specific staleness / damage findings; must not be null.</param>
        public ProtocolStatus(ProtocolRegistrationState state, string registeredExe, string command,
                              bool needsRepair, IReadOnlyList<string> problems)
        {
            State = state;
            RegisteredExe = registeredExe;
            Command = command;
            NeedsRepair = needsRepair;
            // Problems is the only argument checked for null; RegisteredExe and Command may
            // legitimately be null.
            Problems = problems ?? throw new ArgumentNullException(nameof(problems));
        }

        /// <summary>Where the scheme registration points relative to the given exe.</summary>
        public ProtocolRegistrationState State { get; }

        /// <summary>The executable path the registered command line launches, or null when none was found.</summary>
        public string RegisteredExe { get; }

        /// <summary>
        /// The open command exactly as found in the registry, or null when none was found. Reported
        /// verbatim for diagnostics only — see the class remarks.
        /// </summary>
        public string Command { get; }

        /// <summary>True when the registration is stale and worth repairing.</summary>
        public bool NeedsRepair { get; }

        /// <summary>The specific staleness / damage findings, in check order (empty when up to date).</summary>
        public IReadOnlyList<string> Problems { get; }
    }
}
