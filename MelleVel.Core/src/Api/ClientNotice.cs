namespace MelleVel.Core.Api
{
    /// <summary>One cached notice shown in the start dialog. Every field is already validated plain data.</summary>
    public sealed class ClientNotice
    {
        /// <summary>
        /// Null arguments become empty strings, so no property is ever null.
        /// </summary>
        public ClientNotice(string id, string severity, string title, string body)
        {
            Id = id ?? "";
            Severity = severity ?? "";
            Title = title ?? "";
            Body = body ?? "";
        }

        public string Id { get; }

        /// <summary>"info" or "warning".</summary>
        public string Severity { get; }

        public string Title { get; }

        public string Body { get; }
    }
}
