using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ModestTree.Pipeline
{
    /// <summary>
    /// The XML form of TalsalioBinarySerializer: a value output reads the input file's XML, a path
    /// output writes the input value as XML under the target's name with the binding's extension.
    /// </summary>
    public class TalsalioXmlSerializer : IPipelineProcessor
    {
        readonly MetaUtil _metaUtil;

        public TalsalioXmlSerializer(MetaUtil metaUtil)
        {
            _metaUtil = metaUtil;
        }

        public async Task ProcessSelf(PipelineLog log, CancellationToken cancel, PipelineProcessBuilder builder)
        {
            if (builder.OutputBinding.IsValue)
            {
                string text;
                using (var stream = await builder.InputContent.GetFileReadStream(log, cancel))
                using (var reader = new StreamReader(stream))
                    text = await reader.ReadToEndAsync();

                builder.OutputValue = _metaUtil.DeserializeFromXml(text);
            }
            else if (builder.OutputBinding.IsPath)
            {
                var element = _metaUtil.SerializeToXml("Value", builder.InputValue);
                string fname = Path.ChangeExtension(builder.TargetFileName, builder.OutputBinding.FileExtension);

                ContentProvider outputContent;
                using (var stream = builder.CreateTempWriteStream(fname, out outputContent))
                    element.Save(stream);

                builder.OutputContent = outputContent;
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }
}
