using System;
using System.Collections.Generic;

namespace MelleVel.Core.Scheme
{
    /// <summary>The per-role verdict of verifying one written file before the switch.</summary>
    public sealed class FileCheckReport
    {
        /// <summary>
        /// Expected and actual geometry are kept side by side so a failed check can show exactly
        /// which dimension differed.
        /// </summary>
        public CursorRole Role { get; set; }
        public int RequestedSize { get; set; }
        public int ExpectedFrame { get; set; }
        public int ExpectedHotspotX { get; set; }
        public int ExpectedHotspotY { get; set; }
        public int Tolerance { get; set; }
        public bool Passed { get; set; }
        public CursorFileCheck Actual { get; set; } = new CursorFileCheck();
    }

    /// <summary>The outcome of one cursor application.</summary>
    public sealed class ApplyResult
    {
        /// <summary>How the application ended; see <see cref="ApplyStatus"/>.</summary>
        public ApplyStatus Status { get; set; }

        /// <summary>
        /// True exactly when <c>Status</c> is <see cref="ApplyStatus.Applied"/>.
        /// </summary>
        public bool Succeeded
        {
            // Derived from Status, so it can never disagree with it.
            get { return Status == ApplyStatus.Applied; }
        }

        /// <summary>The new apply id; null unless <c>Status</c> is <see cref="ApplyStatus.Applied"/>.</summary>
        public string ApplyId { get; set; }

        /// <summary>A short human summary of the outcome.</summary>
        public string Message { get; set; } = "";

        /// <summary>Absolute path of each role's written <c>.cur</c> file.</summary>
        public IReadOnlyDictionary<CursorRole, string> Files { get; set; } =
            new Dictionary<CursorRole, string>();

        /// <summary>One verification report per role, with its exact expected and actual geometry.</summary>
        public IReadOnlyList<FileCheckReport> Checks { get; set; } = Array.Empty<FileCheckReport>();

        /// <summary>The effective cursor each scheme role resolves to.</summary>
        public IReadOnlyList<EffectiveCursorInfo> Effective { get; set; } = Array.Empty<EffectiveCursorInfo>();

        /// <summary>Old inactive cursor folders removed after this commit; empty when nothing old was safe to.</summary>
        public IReadOnlyList<string> PrunedFolders { get; set; } = Array.Empty<string>();
    }
}
