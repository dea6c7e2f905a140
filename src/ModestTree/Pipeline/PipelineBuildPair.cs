/*
 * Pairs a meta node with a toolchain that is fixed at construction and left null by the
 * one-argument constructor, plus a writable SelectedToolchain.
 */
using ModestTree;

namespace ModestTree.Pipeline
{
	public class PipelineBuildPair
	{
		public readonly MetaNode Node;
		public readonly ToolchainInfo Toolchain;
		public ToolchainInfo SelectedToolchain;

		public PipelineBuildPair(MetaNode node)
		{
		    Node = node;
		}

		public PipelineBuildPair(MetaNode node, ToolchainInfo toolchain)
		{
            Node = node;
            Toolchain = toolchain;
		}
	}
}
