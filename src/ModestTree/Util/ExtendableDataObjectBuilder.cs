/*
 * Base for builders that produce plain data values rather than scene controls. Construct must run
 * first: it collects the subclass's property names once into a read-only set, and ValidProperties
 * stays null until then. BuildObject starts from CreateDefault and lets the subclass fill the
 * value in by reference through InitObject. Both finalize passes are empty here.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using Zenject;
using ModestTree.Util;
using ModestTree.Dalrelor;

namespace ModestTree.Util
{
	public abstract class ExtendableDataObjectBuilder<T> : IUiObjectBuilder
	{
		ReadOnlyHashSet<string> _validProperties;

		UiBuilder _builder;

		[Inject]
		public void Construct(UiBuilder builder)
		{
			_builder = builder;

			// Names compare case-insensitively, so "color" and "Color" count as the same valid
			// property.
			var properties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			GetValidProperties(properties);
			_validProperties = new ReadOnlyHashSet<string>(properties);
		}

		public ReadOnlyHashSet<string> ValidProperties
		{
			get
			{
				return _validProperties;
			}
		}

		protected virtual void GetValidProperties(HashSet<string> properties)
		{
		}

		public object BuildObject(UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			T newObj = CreateDefault();
			InitObject(ref newObj, info, rootKeyPair, objectRegistry);
			return newObj;
		}

		protected abstract void InitObject(ref T obj, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry);

		protected virtual T CreateDefault()
		{
			if(typeof(T) == typeof(string))
			{
				// Strings start as an empty string rather than null, and every other T takes the
				// result of GetDefaultValue.
				return (T)(object)"";
			}

			return (T)typeof(T).GetDefaultValue();
		}

		public void FinalizeObjectPropertiesFirstPass(UiObjectInfo info)
		{
		}

		public void FinalizeObjectPropertiesSecondPass(UiObjectInfo info)
		{
		}
	}
}
