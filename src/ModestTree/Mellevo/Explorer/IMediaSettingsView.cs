/*
 * Exposes a media settings screen's root, save and cancel buttons, and its spinner panel and
 * image.
 */
using ModestTree.Dalrelor;

namespace ModestTree.Mellevo.Explorer
{
    public interface IMediaSettingsView
    {
        IMgControl Root { get; }
        IMgButton SaveButton { get; }
        IMgButton CancelButton { get; }
        IMgControl SpinnerPanel { get; }
        IMgImage SpinnerImage { get; }
    }
}
