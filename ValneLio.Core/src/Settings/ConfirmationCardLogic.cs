using ValneLio.Core.Platform;

namespace ValneLio.Core.Settings;

/// <summary>The dialog's arithmetic, as testable functions (the model is the behavior).</summary>
public static class ConfirmationCardLogic
{
    public const double Width = 380;
    public const double Padding = 22;
    public const double CornerRadius = 14;
    public const double TitleSize = 15;
    public const double MessageSize = 13;
    public const double TitleGap = 6;
    public const double ButtonsGap = 18;
    public const double ButtonSpacing = 8;

    /// <summary>Modal appear: a 0.38-opacity backdrop under one 0.96→1 scale/fade.</summary>
    public const double BackdropOpacity = 0.38;
    /// <summary>
    /// The card grows from 96% of its size to full size while it fades in over the 0.38 backdrop.
    /// </summary>
    public const double StartScale = 0.96;
    public static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(180);
    public static readonly TimeSpan ReducedFadeDuration = TimeSpan.FromMilliseconds(160);

    /// <summary>Resolves a dismissal input to an answer. Escape and a click on the scrim are
    /// Cancel when the request names a Cancel button; every other input answers nothing.</summary>
    public static ConfirmationAnswer Answer(ConfirmationInput input, ConfirmationRequest request)
    {
        // A null request throws rather than being read as a request with no Cancel button.
        ArgumentNullException.ThrowIfNull(request);
        // This method only ever returns Cancel or None. No input maps to a confirming answer here.
        return input switch
        {
            ConfirmationInput.Escape or ConfirmationInput.ScrimClick
                when request.CancelTitle is not null => ConfirmationAnswer.Cancel,
            _ => ConfirmationAnswer.None,
        };
    }
}
