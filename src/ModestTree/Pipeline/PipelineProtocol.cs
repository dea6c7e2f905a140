/*
 * Defines the messages of the pipeline protocol as plain classes, each with a nested
 * SerializerSimple that writes its fields under string keys and reads them back into an existing
 * instance. Report carries a type, an item and parent index, optional log contents and optional
 * progress values. SyncRequest names a project and commit, and BuildRequest pairs a meta entry and
 * meta file with a platform value. BuildResult returns meta and content entries with compatible
 * platforms and a production, and ContentEntry and MetaEntry are the per-item records inside it.
 * Every field is passed by ref, so the serializers act on the instance's own fields rather than on
 * copies.
 */
using System;
using System.IO;
using ModestTree.Mellevo;
using ModestTree.Util.Debugging;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
    public static class PipelineProtocol {
        public enum ReportTypes {
            Attatch,
            Detatch,
            Open,
            Close,
            Progress,
        }

        public class Report {
            /// <summary>
            /// ItemIndex and ParentIndex are plain ints and are always written, while Contents and
            /// the two progress values are nullable, so a report can leave them unset.
            /// </summary>
            public ReportTypes ReportType;
            public int ItemIndex;
            public int ParentIndex;
            public PipelineLogContents? Contents;
            public double? ProgressPosition;
            public double? ProgressLength;
        
            public class Serializer : SerializerSimple<Report> {
                /// <summary>
                /// Each Write key has a matching Read key in DeserializeContents. The key strings,
                /// not the C# field names, tie the two sides together, so a key string may only
                /// change if it changes on both sides.
                /// </summary>
                public override void SerializeContents(Report value, ISerializationWriter writer) {
                    writer.Write("ReportType", ref value.ReportType);
                    writer.Write("ItemIndex", ref value.ItemIndex);
                    writer.Write("ParentIndex", ref value.ParentIndex);
                    writer.Write("Contents", ref value.Contents);
                    writer.Write("ProgressPosition", ref value.ProgressPosition);
                    writer.Write("ProgressLength", ref value.ProgressLength);
                }
            
                /// <summary>
                /// Fills the instance it is given instead of returning a new one, reading keys in
                /// the same order SerializeContents wrote them.
                /// </summary>
                public override void DeserializeContents(Report value, int version, ISerializationReader reader) {
                    reader.Read("ReportType", ref value.ReportType);
                    reader.Read("ItemIndex", ref value.ItemIndex);
                    reader.Read("ParentIndex", ref value.ParentIndex);
                    reader.Read("Contents", ref value.Contents);
                    reader.Read("ProgressPosition", ref value.ProgressPosition);
                    reader.Read("ProgressLength", ref value.ProgressLength);
                }
            }
        }
    
        /// <summary>
        /// A SyncRequest names one project by Guid and one commit string, the same pair
        /// IFileSystemProvider exposes as ProjectKey and Commit.
        /// </summary>
        public class SyncRequest {
            public Guid ProjectKey;
            public string Commit;
        
            public class Serializer : SerializerSimple<SyncRequest> {
                public override void SerializeContents(SyncRequest value, ISerializationWriter writer) {
                    writer.Write("ProjectKey", ref value.ProjectKey);
                    writer.Write("Commit", ref value.Commit);
                }
            
                public override void DeserializeContents(SyncRequest value, int version, ISerializationReader reader) {
                    reader.Read("ProjectKey", ref value.ProjectKey);
                    reader.Read("Commit", ref value.Commit);
                }
            }
        }
    
        public class BuildRequest {
            public MetaEntry MetaEntry;
            public MetaFile MetaFile;
            /// <summary>
            /// Platform is a PipelinePlatforms flags value, so one request may carry several
            /// platform bits; for example, Android | Ios is 0x0A.
            /// </summary>
            public PipelinePlatforms Platform;
        
            public class Serializer : SerializerSimple<BuildRequest> {
                public override void SerializeContents(BuildRequest value, ISerializationWriter writer) {
                    writer.Write("MetaEntry", ref value.MetaEntry);
                    writer.Write("MetaFile", ref value.MetaFile);
                    writer.Write("Platform", ref value.Platform);
                }
            
                public override void DeserializeContents(BuildRequest value, int version, ISerializationReader reader) {
                    reader.Read("MetaEntry", ref value.MetaEntry);
                    reader.Read("MetaFile", ref value.MetaFile);
                    reader.Read("Platform", ref value.Platform);
                }
            }
        }
    
        public class BuildResult {
            /// <summary>
            /// MetaEntries and ContentEntries are arrays written as single keyed values, and
            /// CompatablePlatforms uses the same flags enum as BuildRequest.Platform.
            /// </summary>
            public MetaEntry[] MetaEntries;
            public ContentEntry[] ContentEntries;
            public PipelinePlatforms CompatablePlatforms;
            public ProductionInfo Production;
        
            public class Serializer : SerializerSimple<BuildResult> {
                public override void SerializeContents(BuildResult value, ISerializationWriter writer) {
                    writer.Write("MetaEntries", ref value.MetaEntries);
                    writer.Write("ContentEntries", ref value.ContentEntries);
                    writer.Write("CompatablePlatforms", ref value.CompatablePlatforms);
                    writer.Write("Production", ref value.Production);
                }
            
                public override void DeserializeContents(BuildResult value, int version, ISerializationReader reader) {
                    reader.Read("MetaEntries", ref value.MetaEntries);
                    reader.Read("ContentEntries", ref value.ContentEntries);
                    reader.Read("CompatablePlatforms", ref value.CompatablePlatforms);
                    reader.Read("Production", ref value.Production);
                }
            }
        }
    
        /// <summary>
        /// Records one file or directory of a given project and commit by path and hash, with
        /// whether its meta exists and an optional last-modified time.
        /// </summary>
        public class ContentEntry {
            public Guid ProjectKey;
            public string Commit;
            public bool IsDirectory;
            public string Path;
            public string Hash;
            public bool MetaExists;
            /// <summary>
            /// LastModified is nullable, matching the DateTime? that GetFileLastModified and
            /// GetMetaLastModified return.
            /// </summary>
            public DateTime? LastModified;

            public class Serializer : SerializerSimple<ContentEntry> {
                public override void SerializeContents(ContentEntry value, ISerializationWriter writer) {
                    writer.Write("ProjectKey", ref value.ProjectKey);
                    writer.Write("Commit", ref value.Commit);
                    writer.Write("IsDirectory", ref value.IsDirectory);
                    writer.Write("Path", ref value.Path);
                    writer.Write("Hash", ref value.Hash);
                    writer.Write("MetaExists", ref value.MetaExists);
                    writer.Write("LastModified", ref value.LastModified);
                }
            
                public override void DeserializeContents(ContentEntry value, int version, ISerializationReader reader) {
                    reader.Read("ProjectKey", ref value.ProjectKey);
                    reader.Read("Commit", ref value.Commit);
                    reader.Read("IsDirectory", ref value.IsDirectory);
                    reader.Read("Path", ref value.Path);
                    reader.Read("Hash", ref value.Hash);
                    reader.Read("MetaExists", ref value.MetaExists);
                    reader.Read("LastModified", ref value.LastModified);
                }
            }
        }
    
        public class MetaEntry {
            public string MetaTreePath;
            /// <summary>
            /// ImportFrom, AssetKey and ReferenceKey are nullable Guids, so each may be absent
            /// independently of the others.
            /// </summary>
            public Guid? ImportFrom;
            public Guid? AssetKey;
            public Guid? ReferenceKey;
            public BindingKey Binding;
            public int ContentIndex;
            public PipelineConfiguration[] Configs;
        
            public class Serializer : SerializerSimple<MetaEntry> {
                public override void SerializeContents(MetaEntry value, ISerializationWriter writer) {
                    writer.Write("MetaTreePath", ref value.MetaTreePath);
                    writer.Write("ImportFrom", ref value.ImportFrom);
                    // ContentIndex is written third rather than in declaration order, and
                    // DeserializeContents reads it at the same step, so both methods keep one key
                    // order.
                    writer.Write("ContentIndex", ref value.ContentIndex);
                    writer.Write("AssetKey", ref value.AssetKey);
                    writer.Write("ReferenceKey", ref value.ReferenceKey);
                    writer.Write("Binding", ref value.Binding);
                    writer.Write("Configs", ref value.Configs);
                }
            
                public override void DeserializeContents(MetaEntry value, int version, ISerializationReader reader) {
                    reader.Read("MetaTreePath", ref value.MetaTreePath);
                    reader.Read("ImportFrom", ref value.ImportFrom);
                    reader.Read("ContentIndex", ref value.ContentIndex);
                    reader.Read("AssetKey", ref value.AssetKey);
                    reader.Read("ReferenceKey", ref value.ReferenceKey);
                    reader.Read("Binding", ref value.Binding);
                    reader.Read("Configs", ref value.Configs);
                }
            }
        }
    }
}
