/*
 * Factory that picks the FileMetaBase subclass for a file type. Any type without its own case,
 * None included, gets a DefaultFileMeta.
 */
using System;

namespace ModestTree.Mellevo
{
    public static class FileMetaUtil
    {
        public static FileMetaBase GetMetaType(Guid asset, MtFileTypes fileType, string fileName)
        {
            switch (fileType)
            {
                case MtFileTypes.Fbx: return new FbxFileMeta(asset, fileType, fileName);
                case MtFileTypes.MtImage: return new MtImageFileMeta(asset, fileType, fileName);
                case MtFileTypes.RawImage: return new RawImageFileMeta(asset, fileType, fileName);
                case MtFileTypes.MtModel: return new MtModelFileMeta(asset, fileType, fileName);
                default: return new DefaultFileMeta(asset, fileType, fileName);
            }
        }

        /// <summary>
        /// Overload for a new asset: generates a fresh Guid and delegates to the three-argument
        /// version.
        /// </summary>
        public static FileMetaBase GetMetaType(MtFileTypes fileType, string fileName)
        {
            return GetMetaType(Guid.NewGuid(), fileType, fileName);
        }
    }
}
