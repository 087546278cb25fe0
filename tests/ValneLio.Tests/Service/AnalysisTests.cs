using System.Runtime.InteropServices;
using ValneLio.Core.Auth;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.Ocr;

namespace ValneLio.Tests.Service;

public sealed class AnalysisTests
{
    // The recognizer names the Windows DLL (tesseract55); here it is Debian's libtesseract5.
    static AnalysisTests() => NativeLibrary.SetDllImportResolver(typeof(TesseractTextRecognizer).Assembly, (name, _, _) =>
        name == "tesseract55" && NativeLibrary.TryLoad("libtesseract.so.5", out var handle) ? handle : 0);

    [Fact]
    public async Task Screen_text_is_answered_on_the_card_and_on_the_clipboard()
    {
        await using var service = await StandIn.StartAsync();
        await service.SetAsync(new { paid = true });
        var clipboard = new FakeClipboard();
        // DeliveryMode.Both sends the answer to the card and to the clipboard.
        var desk = new Desk(service, AppSettings.Defaults with { Configured = true, DeliveryMode = DeliveryMode.Both }, clipboard: clipboard);
        await desk.Computer.SignInAsync();
        // Lines are ordered by their top: the upper one becomes the question title and the one
        // below becomes the answer.
        desk.Ocr.Fragments = [Line("Which city is the capital of France?", 0.2), Line("Paris is the capital of France.", 0.3)];

        await Analyze(desk);

        var card = desk.Overlays.LastStreamingResult!;
        Assert.Equal("Paris is the capital of France.", card.Text);
        Assert.Equal("Paris is the capital of France.", card.FinishedResult!.Result);
        Assert.Equal("Which city is the capital of France?", card.FinishedResult.QuestionTitle);
        Assert.Equal("Paris is the capital of France.", clipboard.Text);
    }

    [Fact]
    public async Task Screen_text_is_answered_while_another_sign_in_is_being_linked()
    {
        await using var service = await StandIn.StartAsync();
        await service.SetAsync(new { paid = true });
        var desk = new Desk(service);
        await desk.Computer.SignInAsync(AuthProvider.Github);
        desk.Ocr.Fragments = [Line("Which city is the capital of France?", 0.2), Line("Paris is the capital of France.", 0.3)];
        using var leave = new CancellationTokenSource();
        var link = desk.Computer.Auth.LinkAsync(AuthProvider.Google, leave.Token);
        // Two pages opened: the first for the sign-in and the second for the pending link.
        await Computer.Until(() => desk.Computer.Browser.Opened.Count == 2);

        await Analyze(desk);

        Assert.Equal("Paris is the capital of France.", desk.Overlays.LastStreamingResult?.FinishedResult?.Result);
        // Cancelling ends the pending link so the await returns. Its outcome is not checked.
        leave.Cancel();
        await link;
    }

    [Fact]
    public async Task A_blank_screen_shows_that_nothing_could_be_read()
    {
        await using var service = await StandIn.StartAsync();
        await service.SetAsync(new { paid = true });
        var desk = new Desk(service);
        await desk.Computer.SignInAsync();

        // No fragments are set, so recognition reads nothing from the screen.
        await Analyze(desk);

        Assert.Null(desk.Overlays.LastStreamingResult?.FinishedResult);
        Assert.Equal("ValneLio couldn’t read this screen.", Assert.Single(desk.Overlays.Failures).Failure.Title);
    }

    [Fact]
    public async Task Tesseract_warms_up_over_the_system_library_and_English_model()
    {
        await using var service = await StandIn.StartAsync();
        // The system's tessdata folder, which holds the English model.
        using var ocr = new TesseractTextRecognizer("/usr/share/tesseract-ocr/5/tessdata", new ConcurrentLog());
        var desk = new Desk(service, ocr: ocr);

        await desk.Model.WarmUpTextRecognitionAsync();
        Assert.True(desk.Model.OcrReady);
    }

    /// <summary>
    /// Only the top varies between lines, and that sets their order.
    /// </summary>
    private static TextFragment Line(string text, double top) => new(text, 0.95, new RectD(0.1, top, 0.6, 0.04));

    internal static async Task Analyze(Desk desk)
    {
        desk.Model.AnalyzeCurrentDisplay();
        await desk.Model.WhenIdleAsync();
        // Also waits for the state to settle at Idle or ShowingResult, not just for WhenIdleAsync
        // to return.
        await Computer.Until(() => desk.Model.State is AnalysisState.Idle or AnalysisState.ShowingResult);
    }
}
