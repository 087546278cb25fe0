using ValneLio.Live.Config;
using ValneLio.Live.Model;
using ValneLio.Live.Session;
using ValneLio.Live.Speech;
using ValneLio.Tests.LiveJobs;
using ValneLio.Tests.Service;
using ValneLio.Windows.Live;

namespace ValneLio.Tests.LiveSession;

[Collection("Live")]
public sealed class LiveSetupTests
{
    /// <summary>Setup as WindowsLive.CreateSpeechSetup joins it (the engine check and the processor benchmark
    /// run the stand-in worker from the app's LiveWorker folder), downloading the pinned model from a test's handler.</summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Setup_downloads_and_verifies_the_model_then_checks_the_engine(bool pinMatches)
    {
        var root = Directory.CreateTempSubdirectory("valnelio-setup-").FullName;
        try
        {
            var app = Path.Combine(root, "app");
            // No utterances: the worker here only checks the engine and measures the processor.
            File.WriteAllText(Path.Combine(root, "utterances.txt"), "");
            WorkerBundle.Write(app, Path.Combine(root, "utterances.txt"));
            var served = ModelFiles.Bytes;
            // When pinMatches is false, the pin is the hash of the reversed bytes, so the served
            // file fails verification.
            var pin = ModelFiles.Sha256(pinMatches ? served : [.. served.Reverse()]);
            var handler = new ModelFiles.ServingHandler(served);
            // The manifest declares the served size, so only the hash check can fail.
            var models = new LiveModelStore(ModelFiles.Manifest(served.Length, pin), Path.Combine(root, "models"), handler);
            var live = LiveSettings.FromJson(null);
            var setup = new LiveSetup(new SpeechEngineSetup(new SpeechEngineSetupDependencies
            {
                Models = models,
                Environment = () => WindowsLive.SpeechEnvironment(live, [], app, null),
                CheckEngine = (candidate, modelPath, ct) => WindowsLive.CheckEngineAsync(candidate.Backend, modelPath, app, null, TimeSpan.FromSeconds(10), ct),
                MeasureProcessor = (modelPath, ct) => WindowsLive.MeasureProcessorAsync(modelPath, app, ct),
                SaveChoice = update =>
                {
                    // Writes into the local settings copy, which the asserts read afterwards.
                    live = live with { SpeechEngine = update(live.SpeechEngine) };
                    return Task.CompletedTask;
                },
            }), uiContext: null);
            Assert.Equal(LiveSetupState.NotInstalled, setup.State);

            setup.Download();
            await Computer.Until(() => !setup.State.IsRunning, 20);

            // Exactly one request, to the manifest's URL, with no retry after a mismatch.
            Assert.Equal(models.Manifest.DownloadUrl, Assert.Single(handler.Requested));
            if (pinMatches)
            {
                Assert.Equal(LiveSetupState.Ready, setup.State);
                Assert.Equal(served, File.ReadAllBytes(models.InstalledModelPath!));
                // The engine check and the processor measurement both ran the worker; their outcome is remembered.
                Assert.Equal(SpeechBackend.Cpu, live.SpeechEngine?.Backend);
                Assert.False(live.SpeechEngine!.NeedsMeasurement);
                Assert.True(setup.AllowsStart);
            }
            else
            {
                // A hash mismatch is a download failure. Nothing is installed and the partial file
                // is removed.
                Assert.Equal(LiveSetupState.Failed(LiveSetupFailure.Download, 0, 0), setup.State);
                Assert.Equal(new LiveModelStatus.Failed(LiveModelErrorKind.IntegrityMismatch), models.Status);
                Assert.Null(models.InstalledModelPath);
                Assert.False(File.Exists(models.PartPath));
            }
        }
        finally
        {
            // IOException from files still in use is ignored, so cleanup cannot fail the test.
            try { Directory.Delete(root, recursive: true); } catch (IOException) { }
        }
    }
}
