using System;
using System.Threading;

namespace MelleVel.App.Logic
{
    /// <summary>
    /// Arbitrates the one single-flight operation slot between user gestures and startup work.
    /// Each side asks for a ticket; <see cref="Supersede"/> starts a NEW generation and retires
    /// every older ticket at once, while <see cref="JoinCurrent"/> reads the generation in force
    /// WITHOUT creating one, so resumed work never displaces an action the user already started.
    /// </summary>
    public sealed class LinkSupersession : IDisposable
    {
        private CancellationTokenSource _generation = new CancellationTokenSource();
        private int _sequence;
        private bool _disposed;

        /// <summary>
        /// Returning with the new generation already installed means a callback on the retired
        /// token sees the new sequence as current.
        /// </summary>
        public LinkTicket Supersede()
        {
            // After disposal every ticket comes back already cancelled, and none is current.
            if (_disposed) return new LinkTicket(this, _sequence, new CancellationToken(true));
            var retired = _generation;
            _sequence += 1;
            _generation = new CancellationTokenSource();
            // Cancelling runs registered callbacks synchronously on this thread.
            retired.Cancel();
            return new LinkTicket(this, _sequence, _generation.Token);
        }

        public LinkTicket JoinCurrent()
        {
            // Takes no new sequence, so an existing ticket from Supersede stays current.
            return new LinkTicket(this, _sequence, _disposed ? new CancellationToken(true) : _generation.Token);
        }

        /// <summary>
        /// The last source is cancelled but not disposed, so tokens already issued stay readable.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _generation.Cancel();
        }

        /// <summary>
        /// Compares sequence numbers, so an older ticket is not current even if its token has not
        /// been cancelled yet.
        /// </summary>
        internal bool IsCurrent(int sequence) { return !_disposed && sequence == _sequence; }
    }

    public sealed class LinkTicket
    {
        private readonly LinkSupersession _owner;
        private readonly int _sequence;

        internal LinkTicket(LinkSupersession owner, int sequence, CancellationToken token)
        {
            _owner = owner ?? throw new ArgumentNullException(nameof(owner));
            _sequence = sequence;
            Token = token;
        }

        public CancellationToken Token { get; private set; }
        /// <summary>
        /// Live check against the owner, unlike Token, which is fixed when the ticket is created.
        /// </summary>
        public bool IsCurrent { get { return _owner.IsCurrent(_sequence); } }
    }
}
