namespace ValneLio.Core.Analysis;

/// <summary>What the current analysis sends: the screenshot, the screen text, or both.</summary>
public enum AnalysisInputMode {
    Image,
    TextAndImage,
    Text,
}

/// <summary>
/// From gives Text whenever there is no frame, even when no screen text was captured either.
/// </summary>
public static class AnalysisInputModeExtensions {
    /// <summary>
    /// Only Text leaves out the image and only Image leaves out the text, so TextAndImage answers
    /// true to both.
    /// </summary>
    public static bool SendsImage(this AnalysisInputMode mode) => mode != AnalysisInputMode.Text;

    public static bool SendsText(this AnalysisInputMode mode) => mode != AnalysisInputMode.Image;

    /// <summary>The log vocabulary for the mode.</summary>
    public static string LogLabel(this AnalysisInputMode mode) => mode switch {
        AnalysisInputMode.Image => "image",
        AnalysisInputMode.Text => "text",
        AnalysisInputMode.TextAndImage => "textAndImage",
        _ => throw new ArgumentOutOfRangeException(nameof(mode)),
    };

    /// <summary>Both when a frame and screen text were captured together; text never displaces the frame.</summary>
    public static AnalysisInputMode From(bool hasFrame, bool hasScreenText) =>
        !hasFrame ? AnalysisInputMode.Text :
        hasScreenText ? AnalysisInputMode.TextAndImage : AnalysisInputMode.Image;
}
