using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ModestTree.Common;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    /// <summary>
    /// Sends review comments to the portal on the shared link the player was opened with: one
    /// comment for each state it is about, with the camera's place and the screenshot.
    /// </summary>
    public class CommentManager
    {
        // The deep link option that carries the shared link's code
        const string SharedLinkOption = "sharedlink";

        readonly PortalHelper _portalHelper;
        readonly ProductSceneSettings _sceneSettings;

        public CommentManager(PortalHelper portalHelper, ProductSceneSettings sceneSettings)
        {
            _portalHelper = portalHelper;
            _sceneSettings = sceneSettings;
        }

        /// <summary>
        /// False when the player was not opened from a shared link or the portal refused a
        /// comment; the comments sent before a refusal stay sent. The portal takes the lesson name
        /// from the shared link, so lessonName is only logged.
        /// </summary>
        public async Task<bool> UploadNewComments(string keyword, string description, Vector3 cameraPosition,
            Quaternion cameraRotation, string lessonName, Dictionary<Guid, string> stateIdNamePairs, Texture2D image)
        {
            string sharedLinkCode = null;
            var options = _sceneSettings.DeepLink.Options;

            if (options == null || !options.TryGetValue(SharedLinkOption, out sharedLinkCode)
                || string.IsNullOrEmpty(sharedLinkCode))
            {
                Log.Error("Cannot send comments on '{0}': the player was not opened from a shared link.", lessonName);
                return false;
            }

            var metadata = new PortalHelper.CommentMetaData();
            metadata.SetCameraPosition(cameraPosition);
            metadata.SetCameraRotation(cameraRotation);

            var screenshotBytes = image != null ? image.EncodeToPNG() : null;

            foreach (var pair in stateIdNamePairs)
            {
                var commentData = new PortalHelper.PostCommentData
                {
                    Comment = keyword,
                    CommentDetails = description,
                    LessonState = pair.Value,
                    LessonStateGuid = pair.Key.ToString(),
                    Priority = (int)PortalHelper.CommentPriority.Normal,
                    Status = (int)PortalHelper.CommentStatus.RequiredChanges,
                    Metadata = metadata,
                };

                var response = await _portalHelper.PostReviewComment(
                    sharedLinkCode, commentData, screenshotBytes, "Screenshot.png", "image/png");

                if (response == null)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
