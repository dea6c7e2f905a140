/*
 * Keeps a reactive dictionary of the user's notifications in step with the portal by polling until
 * cancelled, and exposes it read-only along with two pass-through portal calls. Each cycle either
 * clears the dictionary (offline mode, no access token, or a null response) or diffs the latest
 * items against it, then waits before polling again. Subscribers such as
 * ServerMaintenanceController react to the add, replace, remove and reset events these changes
 * raise.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ModestTree.Common;
using UnityEngine;
using UniRx;
using ModestTree.NativeUtils;
using static ModestTree.Common.PortalHelper;

namespace ModestTree.Mellevo.Explorer
{
	public class UserNotificationController
	{
		/// <summary>
		/// This is the default wait in seconds between polls, used when pollWaitTimer is null.
		/// </summary>
		const int _notificationPollTimer = 5;

		readonly ISystemInfoProvider _systemInfoProvider;

		readonly ProductSceneSettings _sceneSettings;

		readonly PortalHelper _portalHelper;

		public IReadOnlyReactiveDictionary<string, UserNotification> UserNotifications
		{
			get { return _userNotifications; }
		}
		readonly ReactiveDictionary<string, UserNotification> _userNotifications = new ReactiveDictionary<string, UserNotification>();

		public UserNotificationController(
			ISystemInfoProvider systemInfoProvider,
			ProductSceneSettings sceneSettings,
			PortalHelper portalHelper)
		{
			_systemInfoProvider = systemInfoProvider;
			_sceneSettings = sceneSettings;
			_portalHelper = portalHelper;
		}

		public async Task StartPollingNotifications(int? pollWaitTimer, CancellationToken token = default)
		{
			try
			{
				// These collections are reused across cycles and cleared before each diff, so they
				// are allocated once per polling run.
				var idsToRemove = new List<string>();
				var notificationsToAdd = new Dictionary<string, UserNotification>();
				var notificationsToUpdate = new Dictionary<string, UserNotification>();
				while (true)
				{
					if (_sceneSettings.Server.OfflineMode || string.IsNullOrEmpty(ApiHelper.AccessToken))
					{
						_userNotifications.Clear();

						// When offline or signed out, the loop empties the cached state and keeps
						// waiting instead of exiting, so notifications return once a token exists.
						await Awaitable.WaitForSecondsAsync(pollWaitTimer ?? _notificationPollTimer, token);
						continue;
					}

					idsToRemove.Clear();
					notificationsToAdd.Clear();
					notificationsToUpdate.Clear();

					var notifications = await _portalHelper.GetUserNotifications(token);
					if (notifications != null)
					{
						var latestNotifications = notifications.Items;

						// Removals are only collected here and applied later, because removing
						// from the dictionary while enumerating its Keys would invalidate the
						// enumeration. An id still present in the latest items is kept even if its
						// type is no longer stored.
						foreach (var notificationId in _userNotifications.Keys)
						{
							bool stillExists = false;
							for (int i = 0; i < latestNotifications.Length; i++)
							{
								if (latestNotifications[i].id == notificationId)
								{
									stillExists = true;
								}
							}

							if (!stillExists)
							{
								idsToRemove.Add(notificationId);
							}
						}

						// For example, with stored {a, b} and latest [b changed, c], both
						// maintenance, a is queued for removal, c for adding and b for
						// replacement.
						for (int i = 0; i < latestNotifications.Length; i++)
						{
							var notification = latestNotifications[i];

							// Store notification only if it is a form update or a server maintenance notice
							if (notification.type == NotificationTypes.FormUpdate || notification.type == NotificationTypes.ServerMaintenance)
							{
								var id = notification.id;
								if (_userNotifications.TryGetValue(id, out var existingNotification))
								{
									// Only items for which Equals reports a difference become
									// replacements, so an unchanged notification raises no event.
									if (!Equals(existingNotification, notification))
									{
										notificationsToUpdate.Add(id, notification);
									}
								}
								else
								{
									notificationsToAdd.Add(id, notification);
								}
							}
						}

						// Changes are applied in the order remove, add, replace. Setting the
						// indexer on an existing key raises a replace event, not an add.
						foreach (var idToRemove in idsToRemove)
						{
							_userNotifications.Remove(idToRemove);
						}

						foreach (var notification in notificationsToAdd)
						{
							_userNotifications.Add(notification.Key, notification.Value);
						}

						foreach (var notification in notificationsToUpdate)
						{
							_userNotifications[notification.Key] = notification.Value;
						}
					}
					else
					{
						_userNotifications.Clear();
					}

					await Awaitable.WaitForSecondsAsync(pollWaitTimer ?? _notificationPollTimer, token);
				}
			}
			catch (OperationCanceledException)
			{
				// On cancellation the dictionary is emptied so subscribers drop stale entries, and
				// the exception is rethrown so the caller still sees the cancellation.
				_userNotifications.Clear();
				throw;
			}
		}

		public Task MarkNotificationAsRead(string id)
		{
			return _portalHelper.MarkNotificationRead(id);
		}

		public Task<ApiServerMaintenanceMessage> GetServerMaintenanceMessage(string notificationId, CancellationToken token)
		{
			// The local time zone and daylight-saving flag are read on every call and sent to the
			// portal with the id.
			var timeZone = _systemInfoProvider.GetLocalTimeZone();
			var isDst = _systemInfoProvider.IsLocalTimeUsingDaylightSavingTime();

			return _portalHelper.GetServerMaintenanceMessage(notificationId, timeZone, isDst, token);
		}
	}
}
