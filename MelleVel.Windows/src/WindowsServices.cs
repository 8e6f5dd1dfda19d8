using System;
using MelleVel.Core;
using MelleVel.Core.Api;
using MelleVel.Core.Library;
using MelleVel.Core.Scheme;
using MelleVel.Core.Settings;
using MelleVel.Imaging;

namespace MelleVel.Windows
{
    /// <summary>What <see cref="WindowsServices.Create"/> is built from.</summary>
    public sealed class WindowsServicesOptions
    {
        /// <summary>The data root; null means <c>%LOCALAPPDATA%\MelleVel</c>.</summary>
        public string DataRoot { get; set; }

        /// <summary>The app version the API client sends in its User-Agent.</summary>
        public string ClientVersion { get; set; }

        /// <summary>The web API's fetcher; null means an <see cref="HttpClientFetcher"/> for the policy (tests hand in a fake).</summary>
        public IHttpFetcher Fetcher { get; set; }
    }

    /// <summary>
    /// The program's services on the real Windows machine: one data root, the settings loaded at
    /// start, the API endpoint policy, the library, the cursor builder and the scheme service.
    /// </summary>
    public sealed class WindowsServices : IDisposable
    {
        private readonly IHttpFetcher _fetcher;

        private WindowsServices(IHttpFetcher fetcher)
        {
            _fetcher = fetcher;
        }

        public WindowsAppPaths Paths { get; private set; }
        public IClock Clock { get; private set; }
        public SettingsStore SettingsStore { get; private set; }
        /// <summary>The settings as loaded at start.</summary>
        public AppSettings Settings { get; private set; }
        public ApiEndpointPolicy Policy { get; private set; }
        /// <summary>Why an API base override was ignored, or null.</summary>
        public string PolicyWarning { get; private set; }
        public MelleVelApiClient Api { get; private set; }
        public LibraryStore Library { get; private set; }
        public IPngCodec Png { get; private set; }
        public ICursorFileBuilder CurBuilder { get; private set; }
        public IEffectiveCursorProbe Probe { get; private set; }
        public IMachineRegistryReader MachineRegistry { get; private set; }
        public IUserRegistry UserRegistry { get; private set; }
        public PairProvider PairProvider { get; private set; }
        public CursorSchemeService SchemeService { get; private set; }

        /// <exception cref="ArgumentException">The data root is not usable.</exception>
        /// <exception cref="InvalidOperationException">No data root was given and the profile has no LocalApplicationData folder.</exception>
        public static WindowsServices Create(WindowsServicesOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            var paths = options.DataRoot == null ? new WindowsAppPaths() : new WindowsAppPaths(options.DataRoot);
            var clock = new SystemClock();
            var settingsStore = new SettingsStore(paths);
            var settings = settingsStore.Load();
            var policy = ApiEndpointPolicy.ResolveFromEnvironment(settings.ApiBaseOverride, out var warning);

            var fetcher = options.Fetcher ?? new HttpClientFetcher(policy, options.ClientVersion);
            try
            {
                var api = new MelleVelApiClient(fetcher, policy);
                var library = new LibraryStore(paths, clock, policy);
                var png = new PngCodec();
                var builder = new CursorFileBuilder();
                var probe = new EffectiveCursorProbe();
                var machineRegistry = new WindowsMachineRegistryReader();
                var userRegistry = new WindowsUserRegistry();
                var downloader = new PairDownloader(fetcher, png, library, policy);

                var scheme = new CursorSchemeService(new SchemeServiceDependencies
                {
                    Registry = userRegistry,
                    MachineRegistry = machineRegistry,
                    Reloader = new SystemCursorReloader(),
                    Verifier = new CursorFileVerifier(userRegistry),
                    Probe = probe,
                    Builder = builder,
                    Png = png,
                    Paths = paths,
                    Clock = clock,
                    Library = library,
                    MutationLock = new SchemeMutationLock(),
                });

                return new WindowsServices(fetcher)
                {
                    Paths = paths,
                    Clock = clock,
                    SettingsStore = settingsStore,
                    Settings = settings,
                    Policy = policy,
                    PolicyWarning = warning,
                    Api = api,
                    Library = library,
                    Png = png,
                    CurBuilder = builder,
                    Probe = probe,
                    MachineRegistry = machineRegistry,
                    UserRegistry = userRegistry,
                    PairProvider = new PairProvider(api, downloader, library),
                    SchemeService = scheme,
                };
            }
            catch
            {
                fetcher.Dispose();
                throw;
            }
        }

        /// <summary>Releases the HTTP fetcher.</summary>
        public void Dispose()
        {
            _fetcher.Dispose();
        }
    }
}
