/*
 * Declares the delegate shapes for log events, per-item log events by index, publish callbacks and
 * local-to-remote path mapping.
 */
using ModestTree.Mellevo;
using ModestTree.Util;

namespace ModestTree.Pipeline {
    public delegate void PipelineLogEventHandler(PipelineLog sender);
    public delegate void PipelineLogItemEventHandler(PipelineLog sender, int index);
    public delegate void PipelinePublishHandler(MetaNode node, ProductionInfo production);
    public delegate string PipelineRemotePathHandler(string localPath);
}
