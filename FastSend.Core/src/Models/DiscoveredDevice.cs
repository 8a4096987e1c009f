using CommunityToolkit.Mvvm.ComponentModel;

namespace FastSend.Core.Models;

/// <summary>
/// A device heard on the network or reached by address. The view model updates entries in place,
/// so every property raises PropertyChanged.
/// </summary>
public partial class DiscoveredDevice : ObservableObject
{
    [ObservableProperty] private string deviceId = string.Empty;
    [ObservableProperty] private string deviceName = string.Empty;
    [ObservableProperty] private string platform = string.Empty;
    [ObservableProperty] private string ipAddress = string.Empty;
    [ObservableProperty] private int port;
    [ObservableProperty] private string fingerprint = string.Empty;
    [ObservableProperty] private bool isTrusted;
    [ObservableProperty] private bool isOnline;
    [ObservableProperty] private DateTimeOffset lastSeen;
}
