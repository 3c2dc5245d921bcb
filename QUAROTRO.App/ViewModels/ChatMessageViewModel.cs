/*
 * Holds one chat message for display, deriving its alignment, background brush and width limit
 * from the Role set at creation.
 */
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using static QUAROTRO.Core.Anonymize.Deanonymizer;

namespace QUAROTRO.App.ViewModels;

public sealed partial class ChatMessageViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit turns Text and Segments into generated properties that raise change
    /// notifications.
    /// </summary>
    [ObservableProperty]
    private string _text = string.Empty;

    [ObservableProperty]
    private IReadOnlyList<Segment>? _segments;

    public required string Role { get; init; }

    public HorizontalAlignment Alignment =>
        Role == "user" ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    /// <summary>
    /// Each read builds a new brush, and roles other than the three listed get the fallback colour.
    /// </summary>
    public IBrush Background => Role switch
    {
        "user" => new SolidColorBrush(Color.Parse("#1E3A5F")),
        "assistant" => new SolidColorBrush(Color.Parse("#2D2D30")),
        "tool" => new SolidColorBrush(Color.Parse("#252526")),
        _ => new SolidColorBrush(Color.Parse("#3A3226")),
    };

    public bool IsTool => Role == "tool";
    /// <summary>
    /// Only tool messages have no width cap; every other role stops at 640.
    /// </summary>
    public double MaxWidth => Role == "tool" ? double.PositiveInfinity : 640;
}
