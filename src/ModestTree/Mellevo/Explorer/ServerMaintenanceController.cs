/*
 * Turns server-maintenance entries in the shared notification dictionary into warning toasts and
 * marks each one read once its toast is dismissed. Initialize must run first: it subscribes to
 * add, replace, remove and reset events and registers each subscription with this object through
 * AddTo. Unread adds and unread replacements fetch the message text and fire a toast signal. The
 * single cached id links the shown toast to its notification, and the remove, reset and dismiss
 * handlers clear it.
 */
using Zenject;
using System;
using System.Threading.Tasks;
using ModestTree.Frontend;
using ModestTree.DorriZa;
using ModestTree.Util;
using UniRx;
using UnityEngine;
using static ModestTree.Common.PortalHelper;

namespace ModestTree.Mellevo.Explorer
{
	public class ServerMaintenanceController : DisposableCollectorBase, IInitializable
	{
		readonly UserNotificationController _userNotificationController;

		readonly AsyncProcessor _asyncProcessor;

		readonly SignalBus _signalBus;

		string _cachedNotificationId = null;

		public ServerMaintenanceController(
			UserNotificationController userNotificationController,
			AsyncProcessor asyncProcessor,
			SignalBus signalBus)
		{
			_userNotificationController = userNotificationController;
			_asyncProcessor = asyncProcessor;
			_signalBus = signalBus;
		}

		public void Initialize()
		{
			_userNotificationController.UserNotifications.ObserveAdd()
				.Where(pair => pair.Value.type == NotificationTypes.ServerMaintenance)
				.Subscribe(OnServerMaintenanceNotificationAdded)
				.AddTo(this);

			// The filter checks the old value's type, so a maintenance entry that is replaced by
			// another type still reaches the handler.
			_userNotificationController.UserNotifications.ObserveReplace()
				.Where(pair => pair.OldValue.type == NotificationTypes.ServerMaintenance)
				.Subscribe(OnServerMaintenanceNotificationUpdated)
				.AddTo(this);

			_userNotificationController.UserNotifications.ObserveRemove()
				.Where(pair => pair.Value.type == NotificationTypes.ServerMaintenance)
				.Subscribe(OnServerMaintenanceNotificationRemoved)
				.AddTo(this);

			// Reset has no type filter; it fires when the whole dictionary is cleared, and that
			// drops the tracked id.
			_userNotificationController.UserNotifications.ObserveReset()
				.Subscribe(OnServerMaintenanceNotificationReset)
				.AddTo(this);
		}

		void OnServerMaintenanceNotificationAdded(DictionaryAddEvent<string, UserNotification> addedEvent)
		{
			if (!addedEvent.Value.read)
			{
				_asyncProcessor.Process(ProcessServerMaintenanceNotification(addedEvent.Value));
			}
		}

		async Task ProcessServerMaintenanceNotification(UserNotification notification)
		{
			// The id is set before the await, so a remove or reset that arrives while the message
			// loads clears it. Only one id is tracked, so a later notification replaces an earlier
			// one.
			_cachedNotificationId = notification.id;
			var serverMaintenanceMessage = await _userNotificationController.GetServerMaintenanceMessage(notification.id, System.Threading.CancellationToken.None);

			var signal = new FrontendToastMessageSignal
			(
				serverMaintenanceMessage.title,
				serverMaintenanceMessage.description,
				ToastHandler.Types.Warning,
				MessageTimeout: -1,
				onDisplayCompleted: OnToastDismissed
			);

			_signalBus.Fire(signal);
		}

		void OnServerMaintenanceNotificationUpdated(DictionaryReplaceEvent<string, UserNotification> updatedEvent)
		{
			// When the tracked notification comes back as read, tracking stops and no toast is
			// shown; any other replacement that is still unread shows the toast again.
			if (updatedEvent.Key == _cachedNotificationId && updatedEvent.NewValue.read)
			{
				_cachedNotificationId = null;
				return;
			}

			if (!updatedEvent.NewValue.read)
			{
				_asyncProcessor.Process(ProcessServerMaintenanceNotification(updatedEvent.NewValue));
			}
		}

		void OnServerMaintenanceNotificationRemoved(DictionaryRemoveEvent<string, UserNotification> removedEvent)
		{
			if (removedEvent.Key == _cachedNotificationId)
			{
				_cachedNotificationId = null;
			}
		}

		void OnServerMaintenanceNotificationReset()
		{
			_cachedNotificationId = null;
		}

		void OnToastDismissed()
		{
			// The id is null when the notification was already read, removed or cleared, and then
			// nothing is sent to the portal.
			if (_cachedNotificationId != null)
			{
				_asyncProcessor.Process(_userNotificationController.MarkNotificationAsRead(_cachedNotificationId));
				_cachedNotificationId = null;
			}
		}
	}
}
