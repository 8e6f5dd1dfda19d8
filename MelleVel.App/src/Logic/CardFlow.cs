using System;

namespace MelleVel.App.Logic
{
    /// <summary>The message the guide card has for the user, and how to dress it.</summary>
    public sealed class Banner
    {
        /// <summary>
        /// Null texts become empty strings, so bindings never have to handle null.
        /// </summary>
        public Banner(Tone tone, string title, string detail,
            BannerAction action = BannerAction.None, string actionText = "")
        {
            Tone = tone;
            Title = title ?? "";
            Detail = detail ?? "";
            Action = action;
            ActionText = actionText ?? "";
        }

        public Tone Tone { get; }
        public string Title { get; }
        public string Detail { get; }
        public BannerAction Action { get; }
        public string ActionText { get; }
        public bool HasAction { get { return Action != BannerAction.None; } }
    }

    /// <summary>
    /// The message the program has for the grown-ups, in words a person can read.
    ///
    /// When there is more to tell, <see cref="TechnicalDetails"/> is where it goes. Until something
    /// puts something there, the card has nothing technical to offer and is complete without it.
    /// </summary>
    public sealed class MessageContent
    {
        public MessageContent(Tone tone, string title, string body,
            string technicalDetails = null, bool offerRestorePrevious = false, bool retrySensible = false)
        {
            Tone = tone;
            Title = title ?? "";
            Body = body ?? "";
            // Whitespace-only detail becomes null, so HasDetails on the card stays false for it.
            TechnicalDetails = string.IsNullOrWhiteSpace(technicalDetails) ? null : technicalDetails;
            OfferRestorePrevious = offerRestorePrevious;
            RetrySensible = retrySensible;
        }

        public Tone Tone { get; }
        public string Title { get; }
        public string Body { get; }

        /// <summary>
        /// The technical detail behind the message. Null where there is none, including where only
        /// blank text was given.
        /// </summary>
        public string TechnicalDetails { get; }

        /// <summary>Whether the previous cursors are still there to go back to.</summary>
        public bool OfferRestorePrevious { get; }

        /// <summary>Whether trying the same thing again may well work.</summary>
        public bool RetrySensible { get; }
    }

    /// <summary>
    /// The guide card's state on its own, with no knowledge of what any of it means.
    ///
    /// Two problems meet here. Something can ask for the card while it is busy, and then its own
    /// question has to wait rather than wiping an action that was never finished. And an answer
    /// can arrive after the thing it answered has been replaced, and then it has to be dropped
    /// rather than acted on.
    /// </summary>
    public sealed class CardFlow<TRequest> where TRequest : class
    {
        public CardStage Stage { get; private set; }
        public TRequest Current { get; private set; }
        public TRequest Pending { get; private set; }

        /// <summary>
        /// Which card an answer refers to. Carried alongside the request rather than read off
        /// it, so that opening the same cursor twice still leaves the two apart.
        /// </summary>
        public int Sequence { get; private set; }

        /// <summary>
        /// Keeps the stage the deferred request asked to open on, so a deferred NewerVersion card
        /// still opens as one.
        /// </summary>
        private CardStage _pendingStage = CardStage.Loading;

        public bool IsBusy { get { return Stage == CardStage.Applying || Stage == CardStage.Undoing; } }
        public bool IsOpen { get { return Stage != CardStage.Closed; } }
        public bool CanDismiss { get { return IsOpen && !IsBusy; } }
        public bool IsOffer { get { return Stage == CardStage.Loading || Stage == CardStage.Confirm || Stage == CardStage.TrailConfirm || Stage == CardStage.TrailBlocked; } }
        public bool CanApply { get { return Stage == CardStage.Confirm || Stage == CardStage.TrailConfirm; } }

        /// <summary>
        /// Open the card on a request. <paramref name="initialStage"/> defaults to loading for
        /// the ordinary cases; opening straight on <see cref="CardStage.NewerVersion"/> lets a
        /// caller put a card in front of the user without pretending one was ever offered.
        /// </summary>
        public CardOpenResult Open(TRequest request, CardStage initialStage = CardStage.Loading)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            switch (initialStage)
            {
                case CardStage.Loading:
                case CardStage.NewerVersion:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(initialStage),
                        "A request opens loading, or directly on the newer-version card.");
            }

            // While applying or undoing, the request waits in Pending, and the sequence is left
            // alone so the running operation can still finish. A second deferred request replaces
            // the first.
            if (IsBusy)
            {
                Pending = request;
                _pendingStage = initialStage;
                return CardOpenResult.Deferred;
            }

            bool wasOpen = IsOpen;
            Current = request;
            // Every open bumps the sequence, even for the same request object, so answers meant
            // for the previous opening stop matching.
            Sequence++;
            Stage = initialStage;
            return wasOpen ? CardOpenResult.Replaced : CardOpenResult.Shown;
        }

        /// <summary>
        /// Answer the offer. Returns false where the card has moved on since, which is what
        /// keeps a late answer from one request dressing up another.
        /// </summary>
        public bool Show(int sequence, CardStage stage)
        {
            switch (stage)
            {
                case CardStage.Confirm:
                case CardStage.TrailConfirm:
                case CardStage.TrailBlocked:
                case CardStage.Offline:
                case CardStage.Error:
                case CardStage.NewerVersion:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(stage), "Only content stages can be shown.");
            }

            // Only a card still loading takes an answer; a second answer for the same sequence is
            // refused too, because the stage has already moved on.
            if (sequence != Sequence || Stage != CardStage.Loading)
            {
                return false;
            }

            Stage = stage;
            return true;
        }

        public bool BeginApply(int sequence)
        {
            // Also refuses TrailBlocked, which is an offer but has nothing to apply.
            if (sequence != Sequence || !CanApply)
            {
                return false;
            }

            Stage = CardStage.Applying;
            return true;
        }

        /// <summary>Finish applying, and hand back whatever arrived while that was going on.</summary>
        public TRequest FinishApply(int sequence, bool succeeded)
        {
            if (sequence != Sequence || Stage != CardStage.Applying)
            {
                return null;
            }

            // A failed apply lands on Error, where Retry can take it back to Loading.
            Stage = succeeded ? CardStage.Done : CardStage.Error;
            return TakePending();
        }

        public bool BeginUndo(int sequence)
        {
            if (sequence != Sequence || Stage != CardStage.Done)
            {
                return false;
            }

            Stage = CardStage.Undoing;
            return true;
        }

        /// <summary>
        /// Finish undoing. A successful undo closes the card; an undo that cannot finish keeps
        /// the card open on the error, so the user can see that it did not happen.
        /// </summary>
        public TRequest FinishUndo(int sequence, bool succeeded)
        {
            if (sequence != Sequence || Stage != CardStage.Undoing)
            {
                return null;
            }

            if (succeeded)
            {
                // A successful undo clears Current too, so a later Dismiss has nothing to hand
                // back.
                Stage = CardStage.Closed;
                Current = null;
            }
            else
            {
                Stage = CardStage.Error;
            }

            // Whether the undo succeeded or failed, a deferred request is promoted and replaces
            // what the card is showing.
            return TakePending();
        }

        public bool Retry(int sequence)
        {
            if (sequence != Sequence || Stage != CardStage.Error)
            {
                return false;
            }

            Stage = CardStage.Loading;
            return true;
        }

        /// <summary>
        /// Close the card by the user's own hand, handing back the request so that refusing one
        /// closes it properly rather than leaving it frozen, and dropping anything that asked
        /// while it was open, so that a refusal is a refusal rather than a door to the next thing.
        /// </summary>
        public TRequest Dismiss()
        {
            // Refuses while busy, so a half-finished apply or undo is never abandoned, and refuses
            // a closed card with null.
            if (!CanDismiss)
            {
                return null;
            }

            TRequest dismissed = Current;
            Stage = CardStage.Closed;
            Current = null;
            // Deferred requests are dropped rather than shown once the user has dismissed the
            // card.
            Pending = null;
            return dismissed;
        }

        /// <summary>
        /// What arrived while the card was busy, promoted into it: said once and not again, since
        /// it is gone from <see cref="Pending"/> the moment this returns anything.
        /// </summary>
        private TRequest TakePending()
        {
            TRequest pending = Pending;
            if (pending == null)
            {
                return null;
            }

            Pending = null;
            Current = pending;
            // A new sequence, so late answers for the finished operation are dropped against the
            // promoted request.
            Sequence++;
            Stage = _pendingStage;
            return pending;
        }
    }
}
