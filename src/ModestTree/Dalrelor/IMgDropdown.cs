using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;

namespace ModestTree.Dalrelor
{
    public interface IMgDropdown : IMgSelectable
    {
        int Value
        {
            get; set;
        }

        IMgText CaptionText
        {
            get; set;
        }

        IMgInputField CaptionInputField
        {
            get; set;
        }

        IMgList ListControl
        {
            get; set;
        }

        IReadOnlyList<MgOptionData> Options
        {
            get;
        }

        /// <summary>
        /// Called with a string and an option. Returning true keeps the option.
        /// </summary>
        Func<string, MgOptionData, bool> FilterFunction
        {
            get; set;
        }

        MgOptionData SelectedOption
        {
            get;
            set;
        }

        IObservableRx<DropdownSelectionChange> SelectedItemChangeStream
        {
            get;
        }

        IObservableRx<bool> VisibleStream
        {
            get;
        }

        void ClearOptions();

        /// <summary>
        /// Image and tag are optional and default to null.
        /// </summary>
        void AddOption(string text, Sprite image = null, object tag = null);

        /// <summary>
        /// An option whose caption shows captionText while it is the selected one.
        /// </summary>
        void AddOption(string text, string captionText, Sprite image, object tag);

        void AddOptions(IEnumerable<string> options);

        void AddOptions(IEnumerable<MgOptionData> options);

        /// <summary>
        /// Set replaces the whole option list, whereas Add appends to it.
        /// </summary>
        void SetOptions(IEnumerable<string> options);

        void SetOptions(IEnumerable<MgOptionData> options);

        void ShowDropdownList();

        void HideDropdownList();

        /// <summary>
        /// The action receives a row's text, its image and a bool flag.
        /// </summary>
        void SetRowPostUpdateAction(Action<IMgText, IMgImage, bool> action);

        /// <summary>
        /// The action receives a row's view and whether its option is the selected one.
        /// </summary>
        void SetRowPostUpdateAction(Action<MgListRowView, bool> action);

        /// <summary>
        /// The action receives the caption's view each time the caption is refreshed.
        /// </summary>
        void SetCaptionPostUpdateAction(Action<MgDropdownCaptionView> action);

        MgOptionData CreateOptionData(string text, Sprite sprite, object tag);
    }
}
