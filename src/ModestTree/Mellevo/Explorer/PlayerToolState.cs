/*
 * Keeps the tool color and the laser-tool flag in reactive properties; the setters write through
 * to them. The read-only observable views let other code subscribe to changes without being able
 * to set values. Setting a value equal to the current one raises no notification.
 */
using UniRx;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo.Explorer
{
	public class PlayerToolState
	{
		public Color ToolColor
		{
			get { return _toolColor.Value; }
			set { _toolColor.Value = value; }
		}

		public bool LaserToolEnabled
		{
			get { return _laserToolEnabled.Value; }
			set { _laserToolEnabled.Value = value; }
		}

		public IReadOnlyReactiveProperty<Color> ToolColorObservable { get { return _toolColor; } }
		public IReadOnlyReactiveProperty<bool> LaserToolEnabledObservable { get { return _laserToolEnabled; } }

		ReactiveProperty<Color> _toolColor = new ReactiveProperty<Color>();
		ReactiveProperty<bool> _laserToolEnabled = new ReactiveProperty<bool>();
	}
}
