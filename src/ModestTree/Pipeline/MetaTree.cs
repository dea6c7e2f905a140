/*
 * Holds the root of a meta node tree; RootNode stays null until injection runs InjectMetaTree,
 * which stores the helper and registry in internal fields and creates the root with an empty name.
 */
using ModestTree.Mellevo;
using ModestTree.Util;
using Zenject;
using Assert = ModestTree.Assert;

namespace ModestTree.Pipeline
{
    public class MetaTree
    {
        public MetaNode RootNode
        {
            get { return _rootNode; }
        }

        [Inject]
        public void InjectMetaTree(MetaUtil metaUtil, MetaRegistry metaRegistry)
        {
            _metaUtil = metaUtil;
            _metaRegistry = metaRegistry;
            _rootNode = new MetaNode(this, "");
        }

        internal MetaNode _rootNode;
        internal MetaUtil _metaUtil;
        internal MetaRegistry _metaRegistry;
    }
}
