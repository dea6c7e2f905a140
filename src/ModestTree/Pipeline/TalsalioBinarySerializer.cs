/*
 * Converts between binary files and in-memory values through SerializationManager, with the
 * direction chosen by the output binding. For a value output, it reads the whole input file and
 * deserializes it into OutputValue. For a path output, it serializes InputValue, writes the bytes
 * to a temp stream named after the target file with the binding's extension, then sets
 * OutputContent. Any other binding throws NotSupportedException.
 */
using System;
using ModestTree.IO;
using System.Threading.Tasks;
using System.Threading;
using UnityEngine;
using System.IO;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    public class TalsalioBinarySerializer : IPipelineProcessor
    {
        readonly ModestTree.Util.SerializationManager _serializationManager;

        public TalsalioBinarySerializer(ModestTree.Util.SerializationManager serializationManager)
        {
            _serializationManager = serializationManager;
        }

        public async Task ProcessSelf(PipelineLog log, CancellationToken cancel, PipelineProcessBuilder builder)
        {
            if (builder.OutputBinding.IsValue)
            {
                byte[] bytes;
                using (var stream = await builder.InputContent.GetFileReadStream(log, cancel))
                    bytes = await stream.ReadAllBytesAsync(cancel);

                builder.OutputValue = _serializationManager.DeserializeFromBinary(bytes);
            }
            else if (builder.OutputBinding.IsPath)
            {
                var bytes = _serializationManager.SerializeToBinaryArray(builder.InputValue);

                // For example, a target of 'level.asset' with the extension '.bin' gives
                // 'level.bin'.
                string fname = Path.ChangeExtension(builder.TargetFileName, builder.OutputBinding.FileExtension);

                ContentProvider outputContent;
                using (var stream = builder.CreateTempWriteStream(fname, out outputContent))
                    await stream.WriteAllBytesAsync(bytes, cancel);
                builder.OutputContent = outputContent;
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }
}
