// Stand-in for Windows.Media: the media extension (a sink or effect) that the capture API hands frames to.
namespace Windows.Media;

public interface IMediaExtension
{
}
