/*
 * Provides two one-way bindings between an MgToggle and a bool reactive property. Each returns its
 * subscription, and disposing that subscription stops updates in that direction.
 */
using System;
using UniRx;

namespace ModestTree.Dalrelor
{
	public static class BindExtensions
	{
		public static IDisposable BindTo(this MgToggle toggle, IReactiveProperty<bool> property)
		{
			return toggle.ValueChangeStream.Subscribe(delegate(ToggleValueChange x)
			{
				property.Value = x.IsOn;
			});
		}

		public static IDisposable BindTo(this IReactiveProperty<bool> property, MgToggle toggle)
		{
			return property.Subscribe(delegate(bool x)
			{
				toggle.isOn = x;
			});
		}
	}
}
