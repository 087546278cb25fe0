using ValneLio.App.Startup;
using ValneLio.Windows.Updates;

namespace ValneLio.App.Updates;

/// <summary>The updater's dialog host: shows, holds and closes the <see cref="UpdateWindow"/>
/// through the window coordinator.</summary>
public sealed class WinUiUpdateUiFactory(WindowCoordinator windows) : IUpdateDialogHost
{
    public void Show(UpdateDialogModel dialog) => windows.ShowUpdateWindow(dialog);

    public void Hide() => windows.HideUpdateWindow();

    public void Close() => windows.CloseUpdateWindow();
}
