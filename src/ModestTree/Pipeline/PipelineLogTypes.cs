/*
 * Lists log categories. Invalid has the value 0, so default(PipelineLogTypes) is Invalid.
 */
using System.Collections.Concurrent;
using ModestTree.Util;
using ModestTree.Util.Debugging;

namespace ModestTree.Pipeline {
    public enum PipelineLogTypes {
        Invalid,
        FileSystem,
        Import,
        Export,
        Evaluate,
        Debug,
        Info,
        Warn,
        Error,
        Teak,
    }
}
