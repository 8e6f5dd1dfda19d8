/*
 * StubTrailControl satisfies ITrailControl without doing anything. It raises no events, reports
 * unconfigured policies, no default preset and the NotInThisVersion state. It answers every preset
 * fetch with an Unavailable failure and completes turn on and off at once.
 * LibraryCategoryViewModel is an observable library category keyed by an optional collection id
 * with a fixed latest flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using MelleVel.App.Logic;
using MelleVel.Core.Api;
using MelleVel.Core.Library;
using MelleVel.Core.Trails;

namespace MelleVel.App.Presentation
{
    internal sealed class StubTrailControl : ITrailControl
    {
        /// <summary>
        /// Empty accessors discard every handler, so subscribers are never called.
        /// </summary>
        public event EventHandler StateChanged { add { } remove { } }

        public ManagedPolicies Policies => ManagedPolicies.NotConfigured;
        public string DefaultPresetId => null;

        public TrailUiState GetState() => TrailUiState.NotInThisVersion;

        public Task<TrailFetch> GetPresetAsync(string presetId, UiLanguage language,
            CancellationToken token)
            => Task.FromResult(TrailFetch.Failed(ApiStatus.Unavailable, null));

        /// <summary>
        /// Task.FromResult(0) serves as an already-completed Task; nothing is turned on or off.
        /// </summary>
        public Task TurnOnAsync(string presetId) => Task.FromResult(0);
        public Task TurnOnAsync(TrailManifest manifest) => Task.FromResult(0);
        public Task TurnOffAsync() => Task.FromResult(0);
    }

    internal sealed class LibraryCategoryViewModel : ObservableObject
    {
        private int _count;
        private ImageSource _artwork;
        private ImageSource _collectionCover;
        private bool _isSelected;
        private string _name;

        /// <summary>
        /// Collection id and latest flag are fixed; name, count, artwork, cover and selection can
        /// change later and notify the view.
        /// </summary>
        public LibraryCategoryViewModel(long? collectionId, string name, bool isLatest)
        {
            CollectionId = collectionId;
            _name = name;
            IsLatest = isLatest;
        }

        public long? CollectionId { get; }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public bool IsLatest { get; }
        public int Count { get => _count; set => SetProperty(ref _count, value); }
        public ImageSource Artwork { get => _artwork; set => SetProperty(ref _artwork, value); }
        public ImageSource CollectionCover
        {
            get => _collectionCover;
            set => SetProperty(ref _collectionCover, value);
        }
        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }
    }
}
