using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValneLio.Core.Models;
using ValneLio.Live.Session;
using ValneLio.Windows.Startup;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// The resources a Listen row needs when it talks to the Phone, kept together so the
/// popover takes one collaborator for the lot and the tests build one too.
/// </summary>
/// <param name="Live">The transport the Phone rides on.</param>
/// <param name="Setup">Entitlement and pairing.</param>
/// <param name="Calls">The call the button drives.</param>
/// <param name="IsSignedIn">Whether there is a Cloud sync sign-in to check.</param>
/// <param name="OpenSettings">Lands the Cloud sync sign-in when it is missing.</param>
public sealed record PopoverLiveServices(
    LiveSessionController Live,
    LiveSetup Setup,
    LiveCallCoordinator Calls,
    Func<bool> IsSignedIn,
    Action<SettingsTab> OpenSettings );
