/*
 * Records which screen recorder was chosen: either the requested kind, or a fallback from one kind
 * to another with its reason. The private constructor limits subtypes to these two nested records.
 */
namespace Velretra.VelretraGIF.Model.Capture;

public abstract record RecorderSelection
{
    private RecorderSelection()
    {
    }

    public sealed record NormallySelected(ScreenRecorderKind Kind) : RecorderSelection;
    public sealed record Fallback(ScreenRecorderKind From, ScreenRecorderKind To, RecorderFallbackReason Reason) : RecorderSelection;
}
