/*
 * Contract for an explorer tool. It identifies itself by type, name and icon, and declares which
 * freeplay mode and scene states make it visible or enabled. It also carries option models,
 * selected options keyed by int and a visibility key, and it receives selection and deselection
 * callbacks.
 */
using System;
using System.Collections.Generic;
using ModestTree.Dalrelor;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ModestTree.Mellevo.Explorer
{
    public interface ITool
    {
        Tool.ToolType Type { get; }

        string ToolName { get; }
        Sprite Icon { get; }

        Tool.RequiredFreeplayMode RequiresFreeplayMode { get; }
        Tool.ToolSceneState VisibleToolStates { get; }
        Tool.ToolSceneState EnabledToolStates { get; }
        string UiVisibilityKey { get; }
        List<ToolList.ToolOptionModel> ToolOptionsModels { get; }
        Dictionary<int, ToolOption> SelectedOptions { get; }

        bool IsVisible();
        void OnSelected();
        void OnDeselected();
    }
}
