/*
 * Marks public fields and properties that PipelineConfiguration copies in and out. It also
 * declares a repeatable name/target/value hint attribute.
 */
using System;

namespace ModestTree.Pipeline
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true)]
	public class PipelineConfigurableAttribute : Attribute
	{
		public bool IsSerialized = true;
	}
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = true, AllowMultiple = true)]
	public class PipelineHintAttribute : Attribute
	{
		public string Name;
		public object Target;
		public object Value;
	}
}
