using MelleVel.App.Logic;

namespace MelleVel.App.Presentation
{
    /// <summary>The one target that stands for the home library.</summary>
    internal sealed class HomeLibraryTarget
    {
        /// <summary>
        /// The only constructor is private, so Instance is the only value there will ever be, and a
        /// check against it can compare by reference.
        /// </summary>
        private HomeLibraryTarget()
        {
        }

        public static HomeLibraryTarget Instance { get; } = new HomeLibraryTarget();
    }

    /// <summary>A message card, with its two buttons. Nothing here acts on its own:
    /// <see cref="Choice"/> records which button brought it down, and the flow above decides
    /// what that means.</summary>
    internal sealed class MessageViewModel : ObservableObject
    {
        public MessageViewModel(UiStrings strings, MessageContent content,
            string primaryText, string secondaryText = null, bool primaryIsDanger = false)
        {
            // Strings, content and primary text are required and throw on null; the secondary text
            // may be null or empty, which hides its button.
            S = strings ?? throw new System.ArgumentNullException(nameof(strings));
            Content = content ?? throw new System.ArgumentNullException(nameof(content));
            PrimaryText = primaryText ?? throw new System.ArgumentNullException(nameof(primaryText));
            SecondaryText = secondaryText;
            PrimaryIsDanger = primaryIsDanger;
            PrimaryCommand = new RelayCommand(() => Close(MessageChoice.Primary));
            SecondaryCommand = new RelayCommand(() => Close(MessageChoice.Secondary));
        }

        /// <summary>Raised when the user has made their choice, so the window can get
        /// out of the way.</summary>
        public event System.EventHandler CloseRequested;

        public UiStrings S { get; }
        public MessageContent Content { get; }
        public Tone Tone { get { return Content.Tone; } }
        public string Title { get { return Content.Title; } }
        public string Body { get { return Content.Body; } }
        public string Details { get { return Content.TechnicalDetails; } }
        /// <summary>
        /// MessageContent already turns blank detail into null, so a null check is enough to hide
        /// the details area.
        /// </summary>
        public bool HasDetails { get { return Content.TechnicalDetails != null; } }

        public string PrimaryText { get; }
        public string SecondaryText { get; }
        public bool HasSecondary { get { return !string.IsNullOrEmpty(SecondaryText); } }
        public bool PrimaryIsDanger { get; }

        public RelayCommand PrimaryCommand { get; }
        public RelayCommand SecondaryCommand { get; }

        /// <summary>Which button was pressed. Left at its default until one is, which is what
        /// lets the caller tell a user's "no" from the window going away by itself.</summary>
        public MessageChoice Choice { get; private set; }

        /// <summary>
        /// The choice is recorded before the event is raised, so a handler that reads Choice sees
        /// the button that was pressed.
        /// </summary>
        private void Close(MessageChoice choice)
        {
            Choice = choice;
            CloseRequested?.Invoke(this, System.EventArgs.Empty);
        }
    }
}
