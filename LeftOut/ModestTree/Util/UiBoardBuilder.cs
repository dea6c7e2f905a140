/*
 * Builds an MgBoard control from a UI object description. GetValidProperties lists the property
 * names a board accepts on top of the base set. CreateControl resolves the item template key and
 * wraps it in a UiFactoryExternal backed by the injected UiBuilder. It then creates the control
 * from its template, passing the content, both scrollbars and that factory as explicit arguments.
 * Finally it copies the optional panning, origin and fixed content size values onto the new board.
 */
using System.Collections.Generic;
using Zenject;
using ModestTree;
using ModestTree.Dalrelor.Internal;
using ModestTree.Dalrelor;

namespace ModestTree.Util
{
    public class UiBoardBuilder : UiControlBuilderBase<MgBoard>
    {
        /// <summary>
        /// Used only to give each board's item factory a builder to construct its items with.
        /// </summary>
        readonly UiBuilder _uiBuilder;

        [Inject]
        public UiBoardBuilder(UiBuilder uiBuilder)
        {
            _uiBuilder = uiBuilder;
        }

        /// <summary>
        /// Keys that CreateControl reads from the UiObjectInfo of a board.
        /// </summary>
        public static class PropertyNames
        {
            public const string Pannable = "Pannable";
            public const string HScrollbar = "HScrollbar";
            public const string VScrollbar = "VScrollbar";
            public const string Content = "Content";
            public const string BoardItemTemplate = "BoardItemTemplate";
            public const string BoardOrigin = "BoardOrigin";
            public const string FixedContentWidth = "FixedContentWidth";
            public const string FixedContentHeight = "FixedContentHeight";
        }

        /// <summary>
        /// The base set is filled first so inherited property names stay valid, then the board's
        /// own names are added.
        /// </summary>
        protected override void GetValidProperties(HashSet<string> properties)
        {
            base.GetValidProperties(properties);

            properties.Add(PropertyNames.Pannable);
            properties.Add(PropertyNames.HScrollbar);
            properties.Add(PropertyNames.VScrollbar);
            properties.Add(PropertyNames.Content);
            properties.Add(PropertyNames.BoardItemTemplate);
            properties.Add(PropertyNames.FixedContentWidth);
            properties.Add(PropertyNames.FixedContentHeight);
        }

        protected override MgBoard CreateControl(
            UiObjectInfo info, UiKeyPair rootKeyPair, UiObjectRegistry objectRegistry)
        {
            // The BoardItemTemplate value is parsed with the root's FileId passed as the fallback
            // file id. The parsed pair is turned back into a string because UiFactoryExternal
            // takes the key as a string.
            var itemFactory = new UiFactoryExternal(
                UiKeyPair.ParseWithFallback(
                    info.GetProperty<string>(PropertyNames.BoardItemTemplate),
                    rootKeyPair.FileId).ToString(),
                _uiBuilder);

            // Content is read with GetProperty, while both scrollbars go through TryGetProperty,
            // so a board may be described with either scrollbar or with neither.
            var control = CreateControlFromTemplate(
                InjectUtil.CreateArgListExplicit(
                    info.GetProperty<MgControl>(PropertyNames.Content),
                    info.TryGetProperty<MgScrollbar>(PropertyNames.VScrollbar),
                    info.TryGetProperty<MgScrollbar>(PropertyNames.HScrollbar),
                    itemFactory));

            // Pannable defaults to true when the description does not declare it.
            control.Pannable = info.GetProperty(PropertyNames.Pannable, true);

            // BoardOrigin, FixedContentWidth and FixedContentHeight are each written to the
            // control only when TryGetProperty finds them.
            MgBoardOrigin boardOrigin;
            if (info.TryGetProperty(PropertyNames.BoardOrigin, out boardOrigin))
                control.BoardOrigin = boardOrigin;

            float fixedWidth;
            if (info.TryGetProperty(PropertyNames.FixedContentWidth, out fixedWidth))
                control.ContentTotalWidth = fixedWidth;

            float fixedHeight;
            if (info.TryGetProperty(PropertyNames.FixedContentHeight, out fixedHeight))
                control.ContentTotalHeight = fixedHeight;

            return control;
        }
    }
}
