/*
 * Builds a plain Color value from a single optional Color property.
 */
using UnityEngine;
using System.Collections.Generic;
using ModestTree.Util;
using ModestTree.Dalrelor;
using Zenject;

namespace ModestTree.Util
{
	public class UiColorBuilder : ExtendableDataObjectBuilder<Color>
	{
		public static class PropertyNames
		{
			public const string Color = "Color";
		}

		[Inject]
		public UiColorBuilder()
		{}

		protected override void GetValidProperties(HashSet<string> properties)
		{
			base.GetValidProperties(properties);

			properties.Add(PropertyNames.Color);
		}

		protected override void InitObject(ref Color obj, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			Color color;
			// When the property is missing, obj keeps whatever CreateDefault returned, because the
			// assignment happens only on a successful lookup.
			if (info.TryGetProperty<Color>(PropertyNames.Color, out color))
			{
				obj = color;
			}
		}
	}
}
