namespace ValneLio.Windows.Triggers;

/// <summary>Tells when explorer.exe has started again, so the tray icon must be added anew.</summary>
public interface ITaskbarCreatedSource
{
    event Action? TaskbarCreated;
}
