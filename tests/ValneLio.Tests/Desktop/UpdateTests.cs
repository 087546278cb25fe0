using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using ValneLio.Core.Platform;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Tests.Service;
using ValneLio.Windows.Updates;

namespace ValneLio.Tests.Desktop;

public sealed class UpdateTests
{
    /// <summary>
    /// 200,000 bytes cycling through 0 to 255, so a truncated or misordered download fails the byte
    /// comparison.
    /// </summary>
    private static readonly byte[] Installer = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
    /// <summary>
    /// A new key for each test instance. Only its public half goes to the update config.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _key = new(new SecureRandom());

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_signed_release_is_offered_downloaded_and_installed_and_a_badly_signed_one_fails(bool signedRight)
    {
        using var root = new DataRoot();
        // The bad case signs other bytes, so the feed's signature cannot match the installer.
        var signature = Sign(signedRight ? Installer : [1, 2, 3]);
        await using var feed = await Feed(signature);
        var launcher = new Launcher();
        var dialogs = new Dialogs();
        var quits = 0;
        // Loopback HTTP has to be allowed because the feed is plain HTTP on 127.0.0.1. Delay never
        // completes, so checks happen only through CheckNow, and Post runs work inline.
        using var updates = new NetSparkleUpdateService(
            UpdateConfig.Create(feed.Urls.First() + "/appcast.xml", Convert.ToBase64String(_key.GeneratePublicKey().GetEncoded()), allowLoopbackHttp: true),
            new RecordingLogSink(),
            new UpdateServiceOptions
            {
                PreferencesPath = root.File("updates.json"),
                DownloadDirectory = root.File("downloads"),
                Launcher = launcher,
                Post = action => action(),
                Delay = (_, ct) => Task.Delay(Timeout.Infinite, ct),
            });
        var progress = new List<double>();
        updates.Dialog.PropertyChanged += (_, e) =>
        {
            // Progress changes may arrive off the test thread, so the list is locked. Null
            // progress is skipped.
            if (e.PropertyName == nameof(UpdateDialogModel.Progress) && updates.Dialog.Progress is { } p) lock (progress) progress.Add(p);
        };
        updates.Start(dialogs, () => quits++);

        updates.CheckNow();
        // The state changes just before the dialog is shown, so both are waited for.
        await Computer.Until(() => updates.State == UpdateState.Available && dialogs.Shown == UpdateDialogKind.Available);
        Assert.Equal("7.4.0", updates.AvailableVersion);
        updates.Dialog.Respond(UpdateDialogResponse.Primary);

        if (!signedRight)
        {
            await Computer.Until(() => updates.State == UpdateState.Failed);
            Assert.Equal(UpdateCopy.VerifyFailedTitle, updates.Dialog.Title);
            // A failed verification never starts the installer.
            Assert.Null(launcher.Started);
            return;
        }
        await Computer.Until(() => updates.State == UpdateState.ReadyToInstall && dialogs.Shown == UpdateDialogKind.ReadyToInstall);
        lock (progress) Assert.Equal(1.0, progress[^1]);
        // More than one report means progress was reported along the way, not only at the end.
        Assert.True(progress.Count > 1);

        updates.Dialog.Respond(UpdateDialogResponse.Primary);
        // Accepting the ready dialog starts the installer and calls the quit callback once.
        await Computer.Until(() => quits == 1);
        Assert.NotNull(launcher.Started);
        Assert.Equal(Installer, File.ReadAllBytes(Path.Combine(root.File("downloads"), NetSparkleUpdateService.DownloadFileName)));
    }

    private string Sign(byte[] data)
    {
        // Ed25519 over the exact bytes, in base64, as the feed's sparkle:signature expects.
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>The release feed on loopback: one release newer than this build, and its installer.</summary>
    private static async Task<WebApplication> Feed(string signature)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port; feed.Urls reports the one chosen.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // Keeps the test server's own logging out of the test output.
        builder.Logging.ClearProviders();
        var app = builder.Build();
        // The enclosure URL is built from the request's host, so it points at whatever port was
        // picked. AvailableVersion is checked against shortVersionString, not the four-part
        // sparkle:version.
        app.MapGet("/appcast.xml", (HttpRequest request) => Results.Text($"""
            <?xml version="1.0" encoding="utf-8"?>
            <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
              <channel>
                <title>ValneLio</title>
                <item>
                  <title>ValneLio 7.4.0</title>
                  <enclosure url="http://{request.Host}/ValneLio-7.4.0.exe" length="{Installer.Length}" type="application/octet-stream"
                    sparkle:version="7.4.0.2" sparkle:shortVersionString="7.4.0" sparkle:os="windows" sparkle:signature="{signature}" />
                </item>
              </channel>
            </rss>
            """, "application/xml"));
        app.MapGet("/ValneLio-7.4.0.exe", () => Results.Bytes(Installer, "application/octet-stream"));
        await app.StartAsync();
        return app;
    }

    private sealed class Launcher : IInstallerLauncher
    {
        public ProcessStartInfo? Started { get; private set; }
        public void Start(ProcessStartInfo startInfo) => Started = startInfo;
    }

    private sealed class Dialogs : IUpdateDialogHost
    {
        public UpdateDialogKind? Shown { get; private set; }
        public void Show(UpdateDialogModel dialog) => Shown = dialog.Kind;
        public void Hide() { }
        public void Close() => Shown = null;
    }
}
