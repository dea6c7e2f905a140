/*
 * Configures the xAPI manager for a lesson from its publish data, the scene's offline setting, the
 * portal's cached API credentials and, on WebGL, parameters in the launch URL. Reinitialize picks
 * an LRS configuration, then an actor, an optional registration and a lesson activity id. It
 * finishes by reinitializing the statement controller with the lesson's statement settings. Each
 * private setter logs one value and forwards it to the xAPI manager.
 */
using System;
using ModestTree.Common;
using ModestTree.Mellevo;
using ModestTree.Xapi;
using ModestTree;
using ModestTree.Util;
using UnityEngine;

namespace ModestTree.Mellevo.Explorer
{
    public class LessonXapiManager
    {
        private readonly LessonXapiStatementController _xapiStatementController;
        private readonly ProductSceneSettings _sceneSettings;
        private readonly XapiManager _xapiManager;
        private readonly XapiLaunchUrlHelper _xapiLaunchUrlHelper;
        private readonly AsyncProcessor _asyncProcessor;

        public LessonXapiManager(LessonXapiStatementController xapiStatementController, ProductSceneSettings sceneSettings,
            XapiManager xapiManager, AsyncProcessor asyncProcessor, XapiLaunchUrlHelper xapiLaunchUrlHelper)
        {
            _xapiStatementController = xapiStatementController;
            _sceneSettings = sceneSettings;
            _xapiManager = xapiManager;
            _asyncProcessor = asyncProcessor;
            _xapiLaunchUrlHelper = xapiLaunchUrlHelper;
        }

        public void Reinitialize(Guid lessonAssetKey, PublishData publishData, FileManifest projectManifest)
        {
            var xapiLessonSettings = publishData.XapiLessonSettingsData;

            // A null settings object falls back to the default LRS choice.
            var selectedLrs =
                xapiLessonSettings?.SelectedLrs ?? XapiLessonSettingsData.Defaults.SelectedLrs;

            var launchedUrl = Application.absoluteURL;
            LrsConfigData lrsOverrideFromUrl = null;
            // Only WebGL builds read the launch URL; on other platforms lrsOverrideFromUrl stays
            // null.
            if (UnityPlatformHelper.IsWebGL)
            {
                if (_xapiLaunchUrlHelper.TryParseLrsConfigDataFromUrl(launchedUrl, out var lrsConfigDataFromUrl))
                {
                    lrsOverrideFromUrl = lrsConfigDataFromUrl;
                }
            }

            //Can't send xAPI statements using an LRS in offline mode with current authentication strategy
            if (_sceneSettings.Server.OfflineMode && selectedLrs != XapiLessonSettingsData.LrsConfig.None)
            {
                // Forcing None here makes the method return below before any actor, registration
                // or statement setup, even if the URL supplied an LRS override.
                selectedLrs = XapiLessonSettingsData.LrsConfig.None;
                Log.Warn($"Cannot send xAPI statements while in offline mode, disabling xAPI statements until we implement offline mode support");
            }

            // A URL-supplied LRS takes priority over the lesson's own Custom or Portal settings,
            // but only while some LRS is selected.
            if (lrsOverrideFromUrl != null && selectedLrs != XapiLessonSettingsData.LrsConfig.None)
            {
                SetLrsConfigInternal(lrsOverrideFromUrl);
            }
            else
            {
                if (selectedLrs == XapiLessonSettingsData.LrsConfig.None)
                {
                    Log.Info("No Xplorer xAPI LRS configuration selected, skipping LRS/Statement initialization");
                    // Returning here skips actor, registration, activity id and statement
                    // controller setup entirely.
                    return;
                }
                
                if (selectedLrs == XapiLessonSettingsData.LrsConfig.Custom)
                {
                    // Custom uses basic auth built from the endpoint, key and secret stored in the
                    // lesson settings.
                    var lrsConfigData = LrsConfigData.CreateBasicAuthConfig(
                        xapiLessonSettings.Endpoint,
                        xapiLessonSettings.BasicKey,
                        xapiLessonSettings.BasicSecret,
                        null);
                    
                    SetLrsConfigInternal(lrsConfigData);
                }
                else if (selectedLrs == XapiLessonSettingsData.LrsConfig.Portal)
                {
                    string internalEndpoint = null;
                    string internalAuthorization = null;
                    
                    // 1. Try to fetch the cached API url
                    if (!String.IsNullOrEmpty(ApiHelper.ApiUrl))
                    {
                        // Portal sends to the cached API url with an xapi path segment appended,
                        // authorized by the cached access token as a Bearer value.
                        internalEndpoint = UrlUtil.Combine(ApiHelper.ApiUrl, "xapi");
                    }
                    else
                    {
                        // A missing URL or token leaves no LRS configured and returns before any
                        // later setup, just as the None case does.
                        Log.Warn("Portal ApiUrl is null or empty when creating internal xAPI LrsConfig, is this intended?");
                        return;
                    }
                    
                    // 2. Try to fetch the cached access token
                    if (!String.IsNullOrEmpty(ApiHelper.AccessToken))
                    {
                        internalAuthorization = $"Bearer {ApiHelper.AccessToken}";
                    }
                    else
                    {
                        Log.Warn("Portal access token is null or empty when creating internal xAPI LrsConfig, is this intended?");
                        return;
                    }

                    var lrsConfigData = LrsConfigData.CreateCustomConfig(
                        internalEndpoint, 
                        internalAuthorization, 
                        null);
                    
                    SetLrsConfigInternal(lrsConfigData);
                }
            }
            
            // Reached with an LRS set, or with a selected value other than None, Custom or Portal,
            // for which no LRS was set. On WebGL, an actor from the URL takes priority; otherwise
            // the actor is an account agent built from ApiHelper.UserId and ApiHelper.ApiUrl.
            if (UnityPlatformHelper.IsWebGL && 
                _xapiLaunchUrlHelper.TryParseActorDataFromUrl(launchedUrl, out var actorData))
            {
                SetActorInternal(actorData);
            }
            else
            {
                var userActorData = ActorData.CreateAgentFromAccount(
                    ApiHelper.UserId, 
                    ApiHelper.ApiUrl);

                SetActorInternal(userActorData);
            }

            if (UnityPlatformHelper.IsWebGL && 
                _xapiLaunchUrlHelper.TryParseRegistrationFromUrl(launchedUrl, out var registrationId))
            {
                // A registration is set only when the WebGL launch URL provides one; otherwise
                // none is set here.
                SetRegistrationInternal(registrationId);
            }
            
            if (UnityPlatformHelper.IsWebGL && 
                _xapiLaunchUrlHelper.TryParseActivityIdFromUrl(launchedUrl, out var activityId))
            {
                // Activity id priority is the launch URL on WebGL, then the lesson's explicit
                // LessonActivityId, then a default derived from LessonId.
                SetLessonApplicationIdInternal(activityId);
            }
            else if (xapiLessonSettings.LessonActivityId != null)
            {
                SetLessonApplicationIdInternal(xapiLessonSettings.LessonActivityId);
            }
            else
            {
                // Fall back on default behaviour
                Assert.That(!String.IsNullOrEmpty(xapiLessonSettings.LessonId),
                    "Must have a lesson ID to create lesson activity ID");
                SetLessonApplicationIdInternal(XapiLessonSettingsData.Defaults.GetLessonActivityId(xapiLessonSettings.LessonId));
            }

            // Runs last, so the statement controller is reinitialized only after the LRS, actor
            // and activity id have been handed to the xAPI manager.
            _xapiStatementController.Reinitialize(
                publishData.XapiCustomStatementSettings, publishData.XapiAutomaticStatementSettings, 
                lessonAssetKey, projectManifest);
        }

        private void SetLrsConfigInternal(LrsConfigData configData)
        {
            Log.Info($"Setting Xplorer xAPI Config to endpoint '{configData.EndPoint}' with type '{configData.ConfigType}'");
            _xapiManager.SetLrsConfiguration(configData);
        }

        private void SetActorInternal(ActorData actorData)
        {
            Log.Info($"Setting Xplorer xAPI Actor with type '{actorData.IfiType}'");
            _xapiManager.SetCommonActor(actorData);
        }

        private void SetLessonApplicationIdInternal(string lessonActivityId)
        {
            Log.Info($"Setting Xplorer xAPI ApplicationId '{lessonActivityId}'");
            _xapiManager.SetApplicationActivityId(lessonActivityId);
        }

        private void SetRegistrationInternal(string registrationId)
        {
            Log.Info($"Setting Xplorer xAPI RegistrationId '{registrationId}'");
            _xapiManager.SetRegistration(registrationId);
        }
    }
}
