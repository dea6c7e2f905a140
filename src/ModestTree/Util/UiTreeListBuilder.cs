/*
 * Builds MgTreeList controls from a template. Content and the optional Scrollbar are passed as
 * construction arguments, and rows are built through UiBuilder from the UI template named by
 * RowTemplate. Each tree also gets a row controller manager, which is disposed along with the
 * tree.
 */
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine;
using Zenject;

namespace ModestTree.Util
{
    public class UiTreeListBuilder : UiControlBuilderBase<MgTreeList>
    {
        readonly UiBuilder _uiBuilder;

        [Inject]
        public UiTreeListBuilder(DiContainer container, UiBuilder uiBuilder)
        {
            _uiBuilder = uiBuilder;
        }

        public static class PropertyNames
        {
            public const string Scrollbar = "Scrollbar";
            public const string RowTemplate = "RowTemplate";
            public const string Content = "Content";
        }

        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);

            properties.Add(PropertyNames.Scrollbar);
            properties.Add(PropertyNames.Content);
            properties.Add(PropertyNames.RowTemplate);
        }

        protected override MgTreeList CreateControl(UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            // Content is read with GetProperty and Scrollbar with TryGetProperty, so only the
            // scrollbar is treated as optional.
            var tree = CreateControlFromTemplate(
                InjectUtil.CreateArgListExplicit(
                    info.GetProperty<MgMonoControl>(PropertyNames.Content),
                    info.TryGetProperty<MgScrollbar>(PropertyNames.Scrollbar)));

            // RowTemplate is parsed with the root's FileId as its fallback and turned back into a
            // string key for UiFactoryExternal.
            var rowViewFactory = new UiFactoryExternal(UiKeyPair.ParseWithFallback(info.GetProperty<string>(PropertyNames.RowTemplate), rootKeyPair.FileId).ToString(), _uiBuilder);

            // Make list selectable by default
            tree.IsFocusable = true;
            tree.RowViewFactory = new MgTreeListRowViewFactory(tree, rowViewFactory);

            // Adding the manager to the tree's disposables ties its lifetime to the tree. The
            // manager then gets the standard row controller pool as a factory.
            var rowControllerManager = new UiTreeListRowControllerManager(tree);
            tree.AddDisposable(rowControllerManager);

            rowControllerManager.AddRowControllerFactory(UiTreeListStandardRowController.PoolAsFactory);

            return tree;
        }
    }
}
