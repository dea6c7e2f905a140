#if UNITY_EDITOR
using System.Collections.Generic;
using ModestTree;
using UnityEngine;
using Zenject;

namespace ModestTree.Mellevo
{
	public class DrawPivotPoint : DrawGizmoBase<Vector3>
	{
		GizmoHandle _xAxisHandle;
		GizmoHandle _yAxisHandle;
		GizmoHandle _zAxisHandle;

#pragma warning disable 414 // It says otherwise gizmomanager is unused
		public DrawPivotPoint(
		    GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
			: base(gizmoManager, gizmoHandleManager)
		{
		}
#pragma warning restore 414

		public override void ShowGizmo()
		{
		    _xAxisHandle = CreateGizmoHandle("X Axis - PivotPoint",
		    	GizmoStyle.PositionStyle, GizmoSettings.XAxisColor);
		    _yAxisHandle = CreateGizmoHandle("Y Axis - PivotPoint",
		    	GizmoStyle.PositionStyle, GizmoSettings.YAxisColor);
		    _zAxisHandle = CreateGizmoHandle("Z Axis - PivotPoint",
		    	GizmoStyle.PositionStyle, GizmoSettings.ZAxisColor);
		}

		protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
		{
			if(sender.IsActive)
			{
				GizmoModel model = _gizmoManager.CurrentContext.Value;

		    	float distance = Vector3.Distance(_currentCamera.transform.position, sender.transform.position);
		    	Vector3 startPosition = _currentCamera.ViewportToWorldPoint(new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, distance));
				Vector3 targetPosition = _currentCamera.ViewportToWorldPoint(new Vector3(viewportPosition.x, viewportPosition.y, distance));

				Vector3 localPosition = _gizmoManager.WorldToLocalMatrix.MultiplyPoint(startPosition);
				Vector3 localTargetPosition = _gizmoManager.WorldToLocalMatrix.MultiplyPoint(targetPosition);

				Vector3 axis;
				float delta;
				if(sender == _xAxisHandle)
				{
					axis = Vector3.right;
					delta = Vector3.Project(localTargetPosition - localPosition, axis).magnitude;

					if(Vector3.Angle(localTargetPosition - localPosition, axis) <= 90)
						delta = -delta;
				}
				else if(sender == _yAxisHandle)
				{
					axis = Vector3.up;
					delta = Vector3.Project(localTargetPosition - localPosition, axis).magnitude;
					
					if(Vector3.Angle(localTargetPosition - localPosition, axis) <= 90)
						delta = -delta;
				}
				else
				{
					axis = Vector3.forward;
					delta = Vector3.Project(localTargetPosition - localPosition, axis).magnitude;
					
					if(Vector3.Angle(localTargetPosition - localPosition, axis) <= 90)
						delta = -delta;
				}

				model.PivotPoint -= delta * axis;
				model.DeltaPosition -= delta * axis;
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

			float desiredLength = _gizmoManager.GetDesiredLength(_currentCamera);

			GizmoModel model = _gizmoManager.CurrentContext.Value;
			Vector3 boundCenter = model.BoundCenter;
			Vector3 boundSize = model.BoundSize;
			Vector3 deltaPosition = model.DeltaPosition;

		    var lineVertexPositions = new List<Vector3>();

		    // Draw Bounding Box
		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z + boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z + boundSize.z / 2));

		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z + boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z + boundSize.z / 2));

		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z + boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z - boundSize.z / 2));

		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z - boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z - boundSize.z / 2));

		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z - boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z - boundSize.z / 2));

		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z - boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z + boundSize.z / 2));


		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z - boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z - boundSize.z / 2));

		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z - boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z - boundSize.z / 2));

		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z - boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z + boundSize.z / 2));


		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z + boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x + boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z + boundSize.z / 2));

		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z + boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y + boundSize.y / 2, boundCenter.z + boundSize.z / 2));

		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z + boundSize.z / 2));
		    lineVertexPositions.Add(new Vector3(boundCenter.x - boundSize.x / 2, boundCenter.y - boundSize.y / 2, boundCenter.z - boundSize.z / 2));


		    for(int i = 0; i < lineVertexPositions.Count; i++)
		    	lineVertexPositions[i] = _gizmoManager.LocalToWorldMatrix.MultiplyPoint3x4(lineVertexPositions[i]);

		    GizmoUtil.DrawLines(lineVertexPositions, GizmoSettings.ColliderColor);

		    // Draw Pivot Point
		    lineVertexPositions.Clear();

		    Matrix4x4 localToWorldMatrix = _gizmoManager.LocalToWorldMatrix;

		    for(int i = 0; i < SampleLinesCount; i++)
		    {
		    	lineVertexPositions.Add(new Vector3(Mathf.Cos(i * 2 * Mathf.PI / SampleLinesCount) * desiredLength / 3, Mathf.Sin(i * 2 * Mathf.PI / SampleLinesCount) * desiredLength / 3, 0));
		    	lineVertexPositions.Add(new Vector3(Mathf.Cos((i + 1) * 2 * Mathf.PI / SampleLinesCount) * desiredLength / 3, Mathf.Sin((i + 1) * 2 * Mathf.PI / SampleLinesCount) * desiredLength / 3, 0));
		    }

		    Vector3 localPosition = localToWorldMatrix.MultiplyPoint3x4(deltaPosition);
		    Matrix4x4 translationAndRotationMatrix = Matrix4x4.TRS(localPosition, Quaternion.LookRotation(_currentCamera.transform.position - centerPosition), Vector3.one);
		    for(int i = 0; i < lineVertexPositions.Count; i++)
		    	lineVertexPositions[i] = translationAndRotationMatrix.MultiplyPoint3x4(lineVertexPositions[i]);

		    GizmoUtil.DrawLines(lineVertexPositions, GizmoSettings.PivotPointColor);

		    // Draw Axis
		    lineVertexPositions.Clear();

		    lineVertexPositions.Add(localPosition);
		    lineVertexPositions.Add(localPosition + localToWorldMatrix.MultiplyVector(Vector3.right).normalized * desiredLength);
		    GizmoUtil.DrawLines(lineVertexPositions, _xAxisHandle.CurrentColor);

		    lineVertexPositions.Clear();

		    lineVertexPositions.Add(localPosition);
		    lineVertexPositions.Add(localPosition + localToWorldMatrix.MultiplyVector(Vector3.up).normalized * desiredLength);
		    GizmoUtil.DrawLines(lineVertexPositions, _yAxisHandle.CurrentColor);

		    lineVertexPositions.Clear();

		    lineVertexPositions.Add(localPosition);
		    lineVertexPositions.Add(localPosition + localToWorldMatrix.MultiplyVector(Vector3.forward).normalized * desiredLength);
		    GizmoUtil.DrawLines(lineVertexPositions, _zAxisHandle.CurrentColor);

		    lineVertexPositions.Clear();
		}

		void DrawGizmoHandle()
		{
			Quaternion centerRotation = _gizmoManager.CenterRotation;

			float desiredLength = _gizmoManager.GetDesiredLength(_currentCamera);
			float desiredScale = _gizmoManager.GetDesiredScale(_currentCamera);

			GizmoModel model = _gizmoManager.CurrentContext.Value;
			Vector3 deltaPosition = model.DeltaPosition;

			// Update Axis
			Matrix4x4 localToWorldMatrix = _gizmoManager.LocalToWorldMatrix;

			_xAxisHandle.transform.position = localToWorldMatrix.MultiplyPoint3x4(deltaPosition) + localToWorldMatrix.MultiplyVector(Vector3.right).normalized * desiredLength;
			_xAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.right, _xAxisHandle.transform.position - _currentCamera.transform.position);
			_xAxisHandle.transform.localScale = Vector3.one * desiredScale;

			_yAxisHandle.transform.position = localToWorldMatrix.MultiplyPoint3x4(deltaPosition) + localToWorldMatrix.MultiplyVector(Vector3.up).normalized * desiredLength;
			_yAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.up, _yAxisHandle.transform.position - _currentCamera.transform.position);
			_yAxisHandle.transform.localScale = Vector3.one * desiredScale;

			_zAxisHandle.transform.position = localToWorldMatrix.MultiplyPoint3x4(deltaPosition) + localToWorldMatrix.MultiplyVector(Vector3.forward).normalized * desiredLength;
			_zAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.forward, _zAxisHandle.transform.position - _currentCamera.transform.position);
			_zAxisHandle.transform.localScale = Vector3.one * desiredScale;
		}

		public class Factory : PlaceholderFactory<Camera, DrawPivotPoint>
		{
		}
	}
}
#endif
