using System;
using System.Linq;
using ModestTree.Util;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Upgrades of older states to sound objects: the state's own audio and the PlayAudio actions
    /// become sound objects, and an action that played a sound toggles its sound object instead.
    /// </summary>
    public static class SoundObjectDataHelper
    {
        // The sound object made from a state's own audio (its AudioAssetKey and LoopAudio)
        public static readonly Guid StateAudioUpgradeId = new Guid("0c5a7d52-93f1-4b6e-a2d8-5e0f1b7c3a94");

        /// <summary>
        /// Sound objects made by an upgrade are not part of a model, so their ids use a load index
        /// that no model takes.
        /// </summary>
        public static Pid ConvertIdToPid(Guid id)
        {
            return new Pid(-3, id.ToString());
        }

        public static void ConvertAllActionsToSoundObjects(StateData stateData)
        {
            if (stateData.SceneObjectChanges != null)
            {
                // Copied first: the conversion adds sound objects, not scene objects, but the
                // values are changed while they are walked.
                foreach (var sceneObjectChange in stateData.SceneObjectChanges.Values.ToList())
                {
                    ConvertActionToSoundObject(stateData, sceneObjectChange.ActionData, sceneObjectChange.Id);
                }
            }

            if (stateData.HitPointChanges != null)
            {
                foreach (var hitPoint in stateData.HitPointChanges.Values)
                {
                    foreach (var layerChange in hitPoint.LayerChanges)
                    {
                        var textLayerChange = layerChange as HitPointTextLayerChangeData;
                        if (textLayerChange != null)
                        {
                            ConvertActionToSoundObject(stateData, textLayerChange.TextActionData, null);
                        }

                        var imageLayerChange = layerChange as HitPointImageLayerChangeData;
                        if (imageLayerChange != null)
                        {
                            ConvertActionToSoundObject(stateData, imageLayerChange.ImageActionData, null);
                        }
                    }
                }
            }

            if (stateData.ToolActions != null)
            {
                foreach (var toolAction in stateData.ToolActions)
                {
                    ConvertActionToSoundObject(stateData, toolAction.ActionData, null);
                }
            }
        }

        /// <summary>
        /// The sound object takes the action's id, label and media and waits to be played; it sits
        /// on the scene object that carried the action, if any.
        /// </summary>
        static void ConvertActionToSoundObject(StateData stateData, ActionData actionData, Pid? parentId)
        {
            if (actionData == null || actionData.ActionType != ActionData.ActionTypes.PlayAudio)
            {
                return;
            }

            var soundObjectId = ConvertIdToPid(actionData.Id);
            var soundObjectData = stateData.GetSoundObjectChangeData(soundObjectId, true);

            soundObjectData.Name = actionData.Label;
            soundObjectData.ParentId = parentId;
            soundObjectData.Autoplay = false;
            soundObjectData.MediaSettingsId = actionData.MediaSettingsId;
            soundObjectData.MediaSettings = actionData.MediaSettings;

            actionData.ActionType = ActionData.ActionTypes.Toggle;
            actionData.SceneId = soundObjectId;
            actionData.MediaSettingsId = null;
            actionData.MediaSettings = null;
        }
    }
}
