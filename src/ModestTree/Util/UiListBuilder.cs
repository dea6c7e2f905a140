/*
 * Builds MgList controls by passing the content and scrollbars from the description into the
 * template as constructor arguments. It then gives the list a row view factory that builds each
 * row from a separate UI description named by RowTemplate, and attaches a standard list
 * controller.
 */
using UnityEngine;
using ModestTree.Dalrelor;
using System.Collections.Generic;
using Zenject;
using ModestTree;
using ModestTree.Util;

namespace ModestTree.Util
{
	public class UiListBuilder : UiControlBuilderBase<MgList>
	{
		readonly UiBuilder _uiBuilder;
		readonly DiContainer _container;

		public static class PropertyNames
		{
			public const string Scrollable = "Scrollable";
			public const string HScrollbar = "HScrollbar";
			public const string VScrollbar = "VScrollbar";
			public const string Content = "Content";
			public const string RowTemplate = "RowTemplate";
		}

		[Inject]
		public UiListBuilder(DiContainer container, UiBuilder uiBuilder)
		{
			_uiBuilder = uiBuilder;
			_container = container;
		}

		protected override void GetValidProperties(HashSet<string> properties)
		{
			base.GetValidProperties(properties);

			properties.Add(PropertyNames.Scrollable);
			properties.Add(PropertyNames.HScrollbar);
			properties.Add(PropertyNames.VScrollbar);
			properties.Add(PropertyNames.Content);
			properties.Add(PropertyNames.RowTemplate);
		}

		protected override MgList CreateControl(UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
		{
			// The three extra arguments are passed in the same order as the explicit type list:
			// content, vertical scrollbar, horizontal scrollbar. Content uses GetProperty, while
			// both scrollbars use TryGetProperty.
			var newList = CreateControlFromTemplate(InjectUtil.CreateArgListExplicit<MgMonoControl, MgScrollbar, MgScrollbar>(
					info.GetProperty<MgMonoControl>(PropertyNames.Content),
					info.TryGetProperty<MgScrollbar>(PropertyNames.VScrollbar),
					info.TryGetProperty<MgScrollbar>(PropertyNames.HScrollbar)));

			// Scrollable defaults to true.
			newList.Scrollable = info.GetProperty<bool>(PropertyNames.Scrollable, true);
			// The root's FileId is passed as the fallback file for the row template key, and the
			// parsed key is turned back into a string for the external factory.
			var rowFactoryBuilder = UiKeyPair.ParseWithFallback(info.GetProperty<string>(PropertyNames.RowTemplate), rootKeyPair.FileId);
			var rowFactory = new UiFactoryExternal(rowFactoryBuilder.ToString(), _uiBuilder);
			newList.RowViewFactory = new MgListRowViewFactory(newList, rowFactory);

			// Every list built here gets a UiListStandardController on its GameObject.
			newList.gameObject.AddComponent<UiListStandardController>();

			return newList;
		}
	}
}
