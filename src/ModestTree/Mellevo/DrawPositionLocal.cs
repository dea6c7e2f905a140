#if UNITY_EDITOR
using System.Collections.Generic;
using ModestTree;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
	public class DrawPositionLocal : DrawGizmoBase<Vector3>
	{
		GizmoHandle _xAxisHandle;
		GizmoHandle _yAxisHandle;
		GizmoHandle _zAxisHandle;

		GizmoHandle _xPanHandle;
		GizmoHandle _yPanHandle;
		GizmoHandle _zPanHandle;
		
        Vector3 _startPosition;

#pragma warning disable 414 // It says otherwise gizmomanager is unused
		public DrawPositionLocal(
		    GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
			: base(gizmoManager, gizmoHandleManager)
		{
		}
#pragma warning restore 414

		public override void ShowGizmo()
		{
		    _xAxisHandle = CreateGizmoHandle("X Axis Local - Position",
		    	GizmoStyle.PositionStyle, GizmoSettings.XAxisColor);
		    _yAxisHandle = CreateGizmoHandle("Y Axis Local - Position",
		    	GizmoStyle.PositionStyle, GizmoSettings.YAxisColor);
		    _zAxisHandle = CreateGizmoHandle("Z Axis Local - Position",
		    	GizmoStyle.PositionStyle, GizmoSettings.ZAxisColor);
		    _xPanHandle = CreateGizmoHandle("X Pan Local - Position",
		    	GizmoStyle.PanStyle, GizmoSettings.XAxisColor);
		    _yPanHandle = CreateGizmoHandle("Y Pan Local - Position",
		    	GizmoStyle.PanStyle, GizmoSettings.YAxisColor);
		    _zPanHandle = CreateGizmoHandle("Z Pan Local - Position",
		    	GizmoStyle.PanStyle, GizmoSettings.ZAxisColor);
		}

		protected override void OnGizmoChangeBegin(GizmoHandle sender, Vector2 viewportPosition)
		{
			base.OnGizmoChangeBegin(sender, viewportPosition);
			if(sender.IsActive)
			{
				_startPosition = _gizmoManager.GetTargetViewportPosition(_currentCamera);
			}
		}

		protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
		{
			if(sender.IsActive)
			{
				Vector3 axis = Vector3.zero;
				if(sender == _xAxisHandle
					|| sender == _yAxisHandle
					|| sender == _zAxisHandle)
				{
					Vector3 direction;
					if(sender == _xAxisHandle)
					{
						direction = Vector3.right;
					}
					else if(sender == _yAxisHandle)
					{
						direction = Vector3.up;
					}
					else
					{
						direction = Vector3.forward;
					}

					float distance = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);
					Vector3 startPosition = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, distance));
		        	axis = Vector3.Project(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, distance)) - startPosition, _gizmoManager.CenterRotation * direction);
				}
				else
				{
					Vector3 direction;
					if(sender == _xPanHandle)
					{
						direction = Vector3.right;
					}
					else if(sender == _yPanHandle)
					{
						direction = Vector3.up;
					}
					else
					{
						direction = Vector3.forward;
					}

					float distance = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);
					Vector3 startPosition = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, distance));
					axis = Vector3.ProjectOnPlane(_currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, distance)) - startPosition, _gizmoManager.CenterRotation * direction);
				}

				Vector3 targetPosition = _gizmoManager.CurrentContext.Value.Position + axis;
					
				GizmoModel model = _gizmoManager.CurrentContext.Value;
				model.Position = targetPosition;
				_gizmoManager.CurrentContext.Value = model;

	    		_lastViewportPosition = viewportPosition;
	    	}
		}

		protected override void Draw()
		{
		    DrawGizmo();
		    DrawGizmoHandle();
		    DrawGizmoTrail();
		}

		void DrawGizmo()
		{
			Vector3 centerPosition = _gizmoManager.CenterPosition;
			Quaternion centerRotation = _gizmoManager.CenterRotation;

			float length = (0.15f) * Vector3.Distance(centerPosition, _currentCamera.transform.position);

		    var lineVertexPositions = new List<Vector3>()
			    {
			    	centerPosition,
			    	centerPosition + centerRotation * Vector3.right * length,
			    };
		    GizmoUtil.DrawLines(lineVertexPositions, _xAxisHandle.CurrentColor);

		    lineVertexPositions.Clear();
		    lineVertexPositions.Add(centerPosition);
		    lineVertexPositions.Add(centerPosition + centerRotation * Vector3.up * length);
		    GizmoUtil.DrawLines(lineVertexPositions, _yAxisHandle.CurrentColor);

		    lineVertexPositions.Clear();
		    lineVertexPositions.Add(centerPosition);
		    lineVertexPositions.Add(centerPosition + centerRotation * Vector3.forward * length);
		    GizmoUtil.DrawLines(lineVertexPositions, _zAxisHandle.CurrentColor);

		    lineVertexPositions.Clear();
		}

		void DrawGizmoHandle()
		{
			Vector3 centerPosition = _gizmoManager.CenterPosition;
			Quaternion centerRotation = _gizmoManager.CenterRotation;

			float length = (0.15f) * Vector3.Distance(centerPosition, _currentCamera.transform.position);

			float desiredScale = (0.05f) * Vector3.Distance(centerPosition, _currentCamera.transform.position);

			_xAxisHandle.transform.position = centerPosition + centerRotation * Vector3.right * length;
			_xAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.right, _xAxisHandle.transform.position - _currentCamera.transform.position);
			_xAxisHandle.transform.localScale = Vector3.one * desiredScale;
			
			_yAxisHandle.transform.position = centerPosition + centerRotation * Vector3.up * length;
			_yAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.up, _yAxisHandle.transform.position - _currentCamera.transform.position);
			_yAxisHandle.transform.localScale = Vector3.one * desiredScale;
			
			_zAxisHandle.transform.position = centerPosition + centerRotation * Vector3.forward * length;
			_zAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.forward, _zAxisHandle.transform.position - _currentCamera.transform.position);
			_zAxisHandle.transform.localScale = Vector3.one * desiredScale;

			_xPanHandle.transform.position = centerPosition + centerRotation * ((Vector3.up + Vector3.forward) * length / 2);
			_xPanHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.up, centerRotation * Vector3.right);
			_xPanHandle.transform.localScale = Vector3.one * desiredScale;

			_yPanHandle.transform.position = centerPosition + centerRotation * ((Vector3.right + Vector3.forward) * length / 2);
			_yPanHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.forward, centerRotation * Vector3.up);
			_yPanHandle.transform.localScale = Vector3.one * desiredScale;

			_zPanHandle.transform.position = centerPosition + centerRotation * ((Vector3.right + Vector3.up) * length / 2);
			_zPanHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.right, centerRotation * Vector3.forward);
			_zPanHandle.transform.localScale = Vector3.one * desiredScale;
		}

		void DrawGizmoTrail()
		{
			if(_xAxisHandle.IsGizmoChanging || _yAxisHandle.IsGizmoChanging || _zAxisHandle.IsGizmoChanging || _xPanHandle.IsGizmoChanging || _yPanHandle.IsGizmoChanging || _zPanHandle.IsGizmoChanging)
			{
				Vector3 targetViewportPosition = _gizmoManager.GetTargetViewportPosition(_currentCamera);

				Vector3 diff = targetViewportPosition - _startPosition;
				Vector2 offset = 0.005f * new Vector2(diff.y, -diff.x).normalized;

				GizmoUtil.DrawGizmoTrail(new List<Vector2>()
					{
						_startPosition.ToVector2() + offset, _startPosition.ToVector2() - offset,
						targetViewportPosition.ToVector2() - offset, targetViewportPosition.ToVector2() + offset,
					}, _gizmoManager.GizmoTrailMaterial);
			}
		}

		public class Factory : PlaceholderFactory<Camera, DrawPositionLocal>
		{
		}
	}
}
#endif
