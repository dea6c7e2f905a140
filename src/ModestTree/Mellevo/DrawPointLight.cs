#if UNITY_EDITOR
using System.Collections.Generic;
using ModestTree;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
	public class DrawPointLight : DrawLight
	{
		GizmoHandle _xAxisHandle;
		GizmoHandle _yAxisHandle;
		GizmoHandle _zAxisHandle;

#pragma warning disable 414 // It says otherwise gizmomanager is unused
		public DrawPointLight(
		    GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
			: base(gizmoManager, gizmoHandleManager)
		{
		}
#pragma warning restore 414

		public override void ShowGizmo()
		{
		    _xAxisHandle = CreateGizmoHandle("X Axis Gizmo - Point Light",
		        GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
		    _yAxisHandle = CreateGizmoHandle("Y Axis Gizmo - Point Light",
		        GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
		    _zAxisHandle = CreateGizmoHandle("Z Axis Gizmo - Point Light",
		        GizmoStyle.PositionStyle, GizmoSettings.OtherColor);
		}

		protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
		{
			if(sender.IsActive)
			{
				Vector3 position = _gizmoManager.CenterPosition;
				Quaternion rotation = _gizmoManager.CenterRotation;
				GizmoModel model = _gizmoManager.CurrentContext.Value;
				float range = model.Range;

		    	float distance = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);
		    	Vector3 startPosition = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, distance));
				Vector3 targetPosition = _currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, distance));

				Vector3 axis;
				if(sender == _xAxisHandle)
				{
					axis = _gizmoManager.CenterRotation * Vector3.right;
				}
				else if(sender == _yAxisHandle)
				{
					axis = _gizmoManager.CenterRotation * Vector3.up;
				}
				else
				{
					axis = _gizmoManager.CenterRotation * Vector3.forward;
				}

				float delta = Vector3.Project(targetPosition - startPosition, axis).magnitude;

				if(Vector3.Angle(targetPosition - startPosition, axis) > 90)
					delta = -delta;

				range = Mathf.Max(range + delta, 0);
				model.Range = range;
				_gizmoManager.CurrentContext.Value = model;

	    		_lastViewportPosition = viewportPosition;
    		}
		}

		protected override void Draw()
		{
		    DrawGizmo();
		    DrawGizmoHandle();
		}

		void DrawGizmo()
		{
			Vector3 centerPosition = _gizmoManager.CenterPosition;
			Quaternion centerRotation = _gizmoManager.CenterRotation;

			float range = _gizmoManager.CurrentContext.Value.Range;

		    var lineVertexPositions = new List<Vector3>();

		    for(int i = 0; i < SampleLinesCount; i++)
		    {
		    	lineVertexPositions.Add(centerPosition + centerRotation * new Vector3(0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * range, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * range));
		    	lineVertexPositions.Add(centerPosition + centerRotation * new Vector3(0, Mathf.Cos((i + 1 )* 2 * Mathf.PI / SampleLinesCount) * range, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * range));
		    }

		    for(int i = 0; i < SampleLinesCount; i++)
		    {
		    	lineVertexPositions.Add(centerPosition + centerRotation * new Vector3(Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * range, 0, Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * range));
		    	lineVertexPositions.Add(centerPosition + centerRotation * new Vector3(Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * range, 0, Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * range));
		    }

		    for(int i = 0; i < SampleLinesCount; i++)
		    {
		    	lineVertexPositions.Add(centerPosition + centerRotation * new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * range, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * range, 0));
		    	lineVertexPositions.Add(centerPosition + centerRotation * new Vector3(Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * range, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * range, 0));
		    }

		    GizmoUtil.DrawLines(lineVertexPositions, GizmoSettings.LightColor);
		}

		void DrawGizmoHandle()
		{
			Vector3 centerPosition = _gizmoManager.CenterPosition;
			Quaternion centerRotation = _gizmoManager.CenterRotation;

			float range = _gizmoManager.CurrentContext.Value.Range;

			float desiredScale = _gizmoManager.GetDesiredScale(_currentCamera);

			_xAxisHandle.gameObject.transform.position = centerPosition + centerRotation * (range * Vector3.right);
			_xAxisHandle.gameObject.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.right, centerRotation * Vector3.up);
			_xAxisHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

			_yAxisHandle.gameObject.transform.position = centerPosition + centerRotation * (range * Vector3.up);
			_yAxisHandle.gameObject.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.up, centerRotation * Vector3.forward);
			_yAxisHandle.gameObject.transform.localScale = Vector3.one * desiredScale;

			_zAxisHandle.gameObject.transform.position = centerPosition + centerRotation * (range * Vector3.forward);
			_zAxisHandle.gameObject.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.forward, centerRotation * Vector3.right);
			_zAxisHandle.gameObject.transform.localScale = Vector3.one * desiredScale;
		}

		public class Factory : PlaceholderFactory<Camera, DrawPointLight>
		{
		}
	}
}
#endif
