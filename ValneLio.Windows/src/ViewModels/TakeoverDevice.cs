namespace ValneLio.Windows.ViewModels;

/// <summary>
/// A device shown in the cross-device takeover banner.
/// </summary>
public sealed record TakeoverDevice(string Name, string Detail);
