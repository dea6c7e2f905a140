/*
 * Base for builders that turn a UI object description into a component created from a template
 * named after the control type. Construct must run first, since it stores the template factory and
 * fills the valid property set. BuildObject runs three overridable steps in order: CreateControl,
 * InitProperties for the name and tooltip, and ApplyProperties for interactability and subclass
 * settings. Parenting, anchoring and rotation are left to FinalizeObjectPropertiesFirstPass, which
 * needs info.Value to already hold the built component.
 */
using System;
using ModestTree.Dalrelor;
using UnityEngine;
using System.Collections.Generic;
using ModestTree.Util;
using Zenject;

namespace ModestTree.Util
{
	public abstract class UiControlBuilderBase<T> : IUiObjectBuilder
		where T : MonoBehaviour, IMgElementBase
	{
		public static class PropertyNames
		{
			// view
			public const string HAlign = "HAlign";
			public const string VAlign = "VAlign";
			public const string Rotation = "Rotation";
			public const string HPivot = "HPivot";
			public const string VPivot = "VPivot";
			public const string Interactable = "Interactable";
			public const string Tooltip = "Tooltip";
		}

		UiTemplateFactory _templateFactory;

		UiBuilder _builder;

		ReadOnlyHashSet<string> _validProperties;

		[Inject]
		public void Construct(UiTemplateFactory templateFactory, UiBuilder builder)
		{
			_templateFactory = templateFactory;
			_builder = builder;

			// Names compare case-insensitively, so Add calls from subclasses that differ only in
			// letter case collapse into one entry.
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
			properties.Add(PropertyNames.HAlign);
			properties.Add(PropertyNames.VAlign);
			properties.Add(PropertyNames.Rotation);
			properties.Add(PropertyNames.HPivot);
			properties.Add(PropertyNames.VPivot);
			properties.Add(PropertyNames.Interactable);
			properties.Add(PropertyNames.Tooltip);
		}

		protected T CreateControlFromTemplate()
		{
			return CreateControlFromTemplate(new object[0]);
		}

		protected T CreateControlFromTemplate(object[] extraArgs)
		{
			// The template key is the bare type name, for example "MgImage" for
			// UiControlBuilderBase<MgImage>.
			return _templateFactory.Create<T>(typeof(T).Name, extraArgs);
		}

		protected T CreateControlFromTemplate(List<TypeValuePair> extraArgs)
		{
			return _templateFactory.Create<T>(typeof(T).Name, extraArgs);
		}

		/// <summary>
		/// Subclasses override this when the control needs constructor arguments, as UiListBuilder
		/// does for content and scrollbars.
		/// </summary>
		protected virtual T CreateControl(UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			return CreateControlFromTemplate();
		}

		/// <summary>
		/// This runs before ApplyProperties, so values set in overrides act as defaults that
		/// ApplyProperties can still replace. The tooltip defaults to an empty string.
		/// </summary>
		protected virtual void InitProperties(T control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			// Set the name on the right object so that the tooltip detection works correctly
			control.name = ChooseName(info);
			control.SetTooltip(info.GetProperty(PropertyNames.Tooltip, ""));
		}

		/// <summary>
		/// Picks the first value that is not null or whitespace, in this order: Name as is, then
		/// the prettified Id, ParameterName or Type. If none has a value, it falls back to T's
		/// pretty name; for example, a blank Name with Id set yields the prettified Id.
		/// </summary>
		private string ChooseName(UiObjectInfo info)
		{
			if(!String.IsNullOrWhiteSpace(info.Name))
			{
				return info.Name;
			}

			if(!String.IsNullOrWhiteSpace(info.Id))
			{
				return info.Id.PrettifyId();
			}

			if(!String.IsNullOrWhiteSpace(info.ParameterName))
			{
				return info.ParameterName.PrettifyId();
			}

			if(!String.IsNullOrWhiteSpace(info.Type))
			{
				return info.Type.PrettifyId();
			}

			// Default to the control name
			return typeof(T).PrettyName();
		}

		protected virtual void ApplyProperties(T control, UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			// Interactable defaults to true; only an explicit false switches raycast events off,
			// and nothing here switches them back on.
			if(!info.GetProperty(PropertyNames.Interactable, true))
			{
				control.SetUseRaycastEvent(false);
			}
		}

		public object BuildObject(UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			var control = CreateControl(info, rootKeyPair, objectRegistry);
			InitProperties(control, info, rootKeyPair, objectRegistry);
			ApplyProperties(control, info, rootKeyPair, objectRegistry);
			return control;
		}

		public virtual void FinalizeObjectPropertiesFirstPass(UiObjectInfo info)
		{
			// The cast requires info.Value to be a Component, and its GameObject must carry a
			// RectTransform, which the assertion checks.
			var control = ((Component)info.Value).gameObject.GetComponent<RectTransform>();
			Assert.IsNotNull(control);
			Transform parentTransform = null;
			// With no parent, or a parent value that is neither a GameObject nor a Component,
			// parentTransform stays null and SetParent moves the control to the scene root.
			if (info.Parent != null)
			{
				if (info.Parent.Value is GameObject)
				{
					parentTransform = ((GameObject)info.Parent.Value).GetComponent<Transform>();
				}
				else if (info.Parent.Value is Component)
				{
					parentTransform = ((Component)info.Parent.Value).gameObject.GetComponent<Transform>();
				}
			}

			// The computed rect is stored on info as well as applied to the control.
			info.Locals = GetLocals(info);
			// With worldPositionStays false, the local position, rotation and scale are kept on
			// reparenting instead of the world placement.
			control.SetParent(parentTransform, worldPositionStays: false);
			control.SetLocals(info.Locals);

			float rotAmt = GetRotation(info);
			// Rotate is relative, so the angle in degrees is added about the local Z axis to the
			// current rotation; the default of 0 leaves the rotation unchanged.
			control.Rotate(Vector3.forward, rotAmt, Space.Self);
		}

		public virtual void FinalizeObjectPropertiesSecondPass(UiObjectInfo info)
		{}

		float GetRotation(UiObjectInfo item)
		{
			return item.GetProperty<float>(PropertyNames.Rotation, 0.0f);
		}

		RectLocals GetLocals(UiObjectInfo item)
		{
			// Alignment defaults to Middle on both axes, while both pivots default to 0.
			var vAnchor = item.GetProperty<VertAnchor>(PropertyNames.VAlign, VertAnchor.Middle);
			var hAnchor = item.GetProperty<HorzAnchor>(PropertyNames.HAlign, HorzAnchor.Middle);
			float hPivot = item.GetProperty<float>(PropertyNames.HPivot, 0.0f);
			float vPivot = item.GetProperty<float>(PropertyNames.VPivot, 0.0f);

			// A description without a parent size is laid out against a zero-size parent.
			RectLocals locals = new RectLocals
			{
				ParentSize = item.ParentSize.HasValue ? item.ParentSize.Value : Vector2.zero,
			};

			locals.Pivot = new Vector2(hPivot, vPivot);

			// The horizontal extent uses Position.x and Size.x with Left as the reference edge,
			// and the vertical extent uses the y values with Top as the reference edge.
			locals.SetRect(hAnchor, HorzEdge.Left, item.Position.x, item.Size.x);
			locals.SetRect(vAnchor, VertEdge.Top, item.Position.y, item.Size.y);

			return locals;
		}
	}
}
