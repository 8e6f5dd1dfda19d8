using System;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// Classifies the failures scheme handling can meet, shared so the callers cannot drift.
    /// </summary>
    internal static class SchemeErrors
    {
        /// <summary>Recoverable I/O — not a code defect, so it may be reported as a result.</summary>
        public static bool IsIo(Exception ex)
        {
            // NotSupportedException is included because path APIs raise it for malformed paths;
            // treating it as I/O lets it be reported as a result.
            return ex is System.IO.IOException || ex is UnauthorizedAccessException
                || ex is System.Security.SecurityException || ex is NotSupportedException;
        }

        /// <summary>
        /// Everything except OutOfMemory / StackOverflow / AccessViolation / ThreadAbort, which must never
        /// pass as a recoverable error — wrapping one into a typed read result would silently swallow a
        /// code defect or real memory exhaustion and keep the app running in a worse state.
        /// </summary>
        public static bool IsRecoverable(Exception ex)
        {
            // Anything not listed counts as recoverable, including ArgumentException and
            // NullReferenceException.
            return !(ex is OutOfMemoryException) && !(ex is StackOverflowException)
                && !(ex is AccessViolationException) && !(ex is System.Threading.ThreadAbortException);
        }
    }
}
