namespace FastSend.Desktop.ViewModels;

/// <summary>A text or link received from another device, as the Received texts page lists it.</summary>
public sealed class ReceivedTextItem
{
    public string SenderName { get; init; } = string.Empty;
    public string SenderPlatform { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public bool IsValidUrl { get; init; }
    public string UrlDomain { get; init; } = string.Empty;
    /// <summary>Local time of arrival, already formatted for display.</summary>
    public string Timestamp { get; init; } = string.Empty;
}
