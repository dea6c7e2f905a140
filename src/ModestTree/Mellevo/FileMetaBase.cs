/*
 * Holds the fields shared by every asset meta type: asset Guid, required assets, modification
 * time, file type, file name and a force-update flag. It also holds a lazily built map of
 * sub-asset metas, which each subclass fills in GetSubAssets.
 */
using System;
using System.Collections.Generic;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
    public abstract class FileMetaBase
    {
        public Guid Asset { get; set; }
        public List<Guid> RequiredAssets { get; set; }
        public DateTime LastModifiedTime { get; set; }

        public MtFileTypes Type { get; set; }
        public string FileName { get; set; }
        public bool ForceUpdate {get; set;}

        /// <summary>
        /// Null until SubAssets is first read; after that it is returned as is. Later changes to a
        /// subclass's collections show up only if this field is set back to null.
        /// </summary>
        protected Dictionary<Guid, FileMetaBase> _subAssets;
        public Dictionary<Guid, FileMetaBase> SubAssets
        {
            get
            {
                if(_subAssets == null)
                {
                    GetSubAssets();
                }
                return _subAssets;
            }
        }
        protected abstract void GetSubAssets();

        public FileMetaBase()
        {
            //For Serializer
            Asset = Guid.NewGuid();
            Type = MtFileTypes.None;
            FileName = string.Empty;
            LastModifiedTime = DateTime.UtcNow;
            RequiredAssets = new List<Guid>();
            ForceUpdate = false;
        }

        public FileMetaBase(Guid asset, MtFileTypes type, string fileName)
        {
            Asset = asset;
            Type = type;
            FileName = fileName;
            LastModifiedTime = DateTime.UtcNow;
            RequiredAssets = new List<Guid>();
            ForceUpdate = false;
        }
    }
}
