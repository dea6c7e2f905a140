/*
 * Binds one tool option to a list row. HookupView creates the row's view from its registry and
 * subscribes to four streams of the ToolOption, and each stream pushes its latest value into one
 * part of the view. The subscriptions go to the row's ViewDisposables, so they end with that row's
 * view rather than with this model. Every update method checks for a missing view first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Zenject;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UnityEngine.UI;
using UniRx;
using UnityEngine.Assertions;
using ModestTree.Common;

namespace ModestTree.Mellevo.Explorer
{
    public partial class ToolList
    {
        /// <summary>
        /// Row model for one option of the current tool. The label, selection, icon and color all
        /// come from streams on the ToolOption.
        /// </summary>
        public class ToolOptionModel : DisposableCollectorBase
        {
            readonly ToolOption _toolOption;

            /// <summary>
            /// Null until HookupView runs, and replaced on each call, so updates always write into
            /// the latest view.
            /// </summary>
            View _view;

            public ToolOptionModel(ToolOption toolOption) : base()
            {
                _toolOption = toolOption;
            }

            public ToolOption ToolOption
            {
                get { return _toolOption; }
            }

            public void HookupView(IMgListRowModel rowModel)
            {
                // The view is created before subscribing, so a stream that emits as soon as it is
                // subscribed already finds a view to write into.
                _view = rowModel.View.Registry.CreateView<View>();
                _toolOption.LabelTextStream.Subscribe(UpdateLabel)
                    .AddTo(rowModel.ViewDisposables);
                _toolOption.IsSelectedStream.Subscribe(UpdateSelectedState)
                    .AddTo(rowModel.ViewDisposables);
                _toolOption.IconStream.Subscribe(UpdateIcon)
                    .AddTo(rowModel.ViewDisposables);
                _toolOption.ColorStream.Subscribe(UpdateIconColor)
                    .AddTo(rowModel.ViewDisposables);
            }

            private void UpdateLabel(string label)
            {
                // The label tag is optional, so a row without txt_label ignores label updates
                // instead of failing.
                if (_view == null || _view.Text == null)
                {
                    return;
                }

                _view.Text.Text = label;
            }

            private void UpdateSelectedState(bool isSelected)
            {
                if (_view == null)
                {
                    return;
                }

                // Highlight and Icon are required tags, so only the view itself is checked here.
                _view.Highlight.gameObject.SetActive(isSelected);
            }

            private void UpdateIcon(Sprite icon)
            {
                if (_view == null)
                {
                    return;
                }

                _view.Icon.Sprite = icon;
            }

            private void UpdateIconColor(Color color)
            {
                if (_view == null)
                {
                    return;
                }

                _view.Icon.Color = color;
            }

            /// <summary>
            /// Its properties are filled by the registry through the UiTag attributes. IsOptional
            /// allows Text to stay null.
            /// </summary>
            public class View
            {
                [UiTagRoot]
                public IMgControl RootPanel { get; set; }

                [UiTagRegistry]
                public IUiRegistry Registry { get; private set; }

                [UiTag("ToolIcon")]
                public IMgImage Icon { get; private set; }

                [UiTag("txt_label", IsOptional = true)]
                public IMgText Text { get; private set; }

                [UiTag("RowSelected")]
                public IMgImage Highlight { get; private set; }
            }
        }
    }
}
