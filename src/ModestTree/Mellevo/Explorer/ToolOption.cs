/*
 * Describes one button in a tool's option row. Label, selection, icon and color are stored in
 * ReactiveProperty fields and exposed as read-only streams that UI can observe, while the plain
 * setters push new values into those streams. SelectionGroup decides how Tool.SelectOption treats
 * the option.
 */
using System;
using ModestTree.Dalrelor;
using UniRx;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class ToolOption
	{
        private readonly ReactiveProperty<string> _labelText = new ReactiveProperty<string>();
        private readonly ReactiveProperty<bool> _isSelected = new ReactiveProperty<bool>();
        private readonly ReactiveProperty<Sprite> _icon = new ReactiveProperty<Sprite>();
        /// <summary>
        /// Color starts white; the label, icon and selection start at their type defaults.
        /// </summary>
        private readonly ReactiveProperty<Color> _color = new ReactiveProperty<Color>(Color.white);

        public IReadOnlyReactiveProperty<string> LabelTextStream => _labelText;
        public IReadOnlyReactiveProperty<bool> IsSelectedStream => _isSelected;
        public IReadOnlyReactiveProperty<Sprite> IconStream => _icon;
        public IReadOnlyReactiveProperty<Color> ColorStream => _color;

        public string LabelText
        {
            get => _labelText.Value;
            set => _labelText.Value = value;
        }

        public bool IsSelected
        {
            get => _isSelected.Value;
            set => _isSelected.Value = value;
        }

        public Sprite Icon
        {
            get => _icon.Value;
            set => _icon.Value = value;
        }

        public Color Color
        {
            get => _color.Value;
            set => _color.Value = value;
        }

        /// <summary>
        /// Negative means the option is never marked selected. Within a non-negative group,
        /// Tool.SelectOption keeps at most one option selected.
        /// </summary>
        public int SelectionGroup;
        public bool Hidden;
        public object Tag;

        /// <summary>
        /// One of two click callbacks; the tools in these files set only ClickAction.
        /// </summary>
        public Action<IMgListRowModel, ToolOption> MouseClickAction;
        public Action ClickAction;
	}
}
