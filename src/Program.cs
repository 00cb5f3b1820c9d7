#nullable disable
namespace Nuages
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.DependencyInjection;
    using Photino.Blazor;

    internal static class PlatformServicesExtensions
    {
        /// <summary>
        /// Register the Linux implementations of the platform services
        /// (IOAuthProvider, IAudioServer, IMediaSession, IFairPlayPlayer).
        /// </summary>
        public static Microsoft.Extensions.DependencyInjection.IServiceCollection AddPlatformServices(
            this Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            services.AddSingleton<Services.IOAuthProvider, LinuxOAuthProvider>();
            services.AddSingleton<AudioServer>();
            services.AddSingleton<Services.IAudioServer>(sp => sp.GetRequiredService<AudioServer>());
            services.AddSingleton<Services.IMediaSession, NoopMediaSession>();
            services.AddSingleton<Services.IFairPlayPlayer, WidevinePlayer>();
            return services;
        }
    }

    /// <summary>
    /// Loopback HTTP listener that receives relayed nuages:// URLs in the "u" query
    /// parameter. A nuages://callback URL completes the pending sign-in wait; any other
    /// URL is passed to AuthService.HandleIncomingUrl.
    /// </summary>
    internal static class LinuxUrlRelay
    {
        // Loopback port the relay listens on.
        private const int Port = 47653;
        private static TaskCompletionSource<Uri> _pendingCallback;

        public static void Start()
        {
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/relay/");
            listener.Start();
            _ = Task.Run(() => ListenLoopAsync(listener));
        }

        private static async Task ListenLoopAsync(System.Net.HttpListener listener)
        {
            while (true)
            {
                System.Net.HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) { break; }

                var rawUrl = ctx.Request.QueryString["u"];
                // A web page's request names where it comes from (Origin, Sec-Fetch-Site); the desktop's
                // nuages:// handler sends neither. Only the handler's URLs are taken.
                var fromPage = ctx.Request.Headers["Origin"] != null || ctx.Request.Headers["Sec-Fetch-Site"] != null;
                ctx.Response.StatusCode = fromPage ? 403 : 200;
                ctx.Response.Close();

                if (!fromPage && !string.IsNullOrEmpty(rawUrl))
                {
                    if (rawUrl.StartsWith("nuages://callback", StringComparison.OrdinalIgnoreCase))
                        _pendingCallback?.TrySetResult(new Uri(rawUrl));
                    else
                        // Any other URL goes to the shared deep-link handler.
                        Services.AuthService.HandleIncomingUrl(rawUrl);
                }
            }
        }

        public static Task<Uri> WaitForCallbackAsync(CancellationToken ct)
        {
            var tcs = new TaskCompletionSource<Uri>();
            _pendingCallback = tcs;
            ct.Register(() => tcs.TrySetCanceled(ct));
            return tcs.Task;
        }
    }


    /// <summary>
    /// Linux OAuth provider: opens the authorize URL in the user's default browser and
    /// waits for the callback URL relayed through <see cref="LinuxUrlRelay"/>.
    /// </summary>
    internal sealed class LinuxOAuthProvider : Services.IOAuthProvider
    {
        public async Task<(Uri CallbackUri, string CodeVerifier, string Nonce)> AuthenticateAsync(
            Uri authUrl,
            CancellationToken ct = default)
        {
            var pendingTask = LinuxUrlRelay.WaitForCallbackAsync(ct);

            // let the user's default browser handle the auth page.
            Process.Start(new ProcessStartInfo(authUrl.ToString()) { UseShellExecute = true });

            var callbackUri = await pendingTask;

            // No code verifier or nonce is produced on this path.
            return (callbackUri, null, null);
        }
    }

    internal sealed class NoopMediaSession : Services.IMediaSession
    {
        public void Update(Services.MediaSessionMetadata metadata) { }
        public void SetPlaybackState(bool isPlaying, double position, double duration) { }
        public void Clear() { }
        public event Action PlayRequested;
        public event Action PauseRequested;
        public event Action NextRequested;
        public event Action PreviousRequested;
        public event Action<double> SeekRequested;
    }


    public static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // If a staged self-update is pending, apply it and exit.
            if (Services.UpdateBootstrap.TryApplyPendingUpdate())
                Environment.Exit(0);

            var builder = PhotinoBlazorAppBuilder.CreateDefault(args);

            AddAppServices(builder.Services);

            builder.RootComponents.Add<Components.Routes>("#app");

            var app = builder.Build();

            app.MainWindow
                .SetTitle("Nuages")
                .SetUseOsDefaultLocation(true)
                .SetUseOsDefaultSize(false)
                .SetSize(1280, 800);

            // Construct AuthService eagerly so it exists before a relayed URL reaches
            // AuthService.HandleIncomingUrl.
            app.Services.GetService(typeof(Services.AuthService));
            // Resolve PreloadService eagerly so it is running before any playback starts.
            app.Services.GetService(typeof(Services.PreloadService));
            // Resolve the Discord presence service eagerly as well.
            app.Services.GetService(typeof(Services.DiscordRichPresenceService));
            // Check the update feed once in the background; a newer build is staged for the next start.
            _ = app.Services.GetRequiredService<Services.AutoUpdateService>().CheckAndStageAsync();

            // Listen on 127.0.0.1:47653 so a nuages:// URL can be relayed into the
            // running app.
            LinuxUrlRelay.Start();

            // Stop the player on a crash, on exit and on termination signals.
            var widevinePlayer = app.Services.GetRequiredService<Services.IFairPlayPlayer>();
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                Console.Error.WriteLine($"[nuages] fatal: {e.ExceptionObject}");
                widevinePlayer.Stop();
            };
            AppDomain.CurrentDomain.ProcessExit += (_, _) => widevinePlayer.Stop();
            using var sigtermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => widevinePlayer.Stop());
            using var sigintRegistration = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => widevinePlayer.Stop());

            app.Run();
        }

        /// <summary>The app's services, as Main registers them (the tests build the same set).</summary>
        public static void AddAppServices(IServiceCollection services)
        {
            services.AddMemoryCache();

            // Linux implementations of IOAuthProvider, IAudioServer, IMediaSession, IFairPlayPlayer.
            services.AddPlatformServices();

            services.AddSingleton<Services.ToastService>();
            services.AddSingleton<Services.DebugLogService>();
            services.AddSingleton<Services.DeviceKeyService>();
            services.AddSingleton<Services.ImagesQualityService>();
            services.AddSingleton<Services.AuthService>();
            services.AddSingleton<Services.StreamService>();
            services.AddSingleton<Services.SearchService>();
            services.AddSingleton<Services.PlayerService>();
            services.AddSingleton<Services.LibraryService>();
            services.AddSingleton<Services.CacheService>();
            services.AddSingleton<Services.TrackLikeService>();
            services.AddSingleton<Services.EqStateService>();
            services.AddSingleton<Services.EqPresetService>();
            services.AddSingleton<Services.PageFilterState>();
            services.AddSingleton<Services.SearchActivityState>();
            services.AddSingleton<Services.ThemeService>();
            services.AddSingleton<Services.LyricsService>();
            services.AddSingleton<Services.PreloadService>();
            services.AddSingleton<Services.DiscordRichPresenceService>();
            services.AddSingleton<Services.BpmService>();
            services.AddSingleton<Services.AppVersionService>();
            services.AddSingleton<Services.AutoUpdateService>();
        }
    }
}
