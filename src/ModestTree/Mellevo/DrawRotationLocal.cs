/*
 * Rotates a target with a gizmo whose three rings follow the target's own rotation, with two
 * handles on opposite sides of each ring. ShowGizmo creates the handles and must run before the
 * other methods use them. On a drag, OnGizmoChangeBegin records the handle and its world position.
 * Each OnGizmoChangeTick converts the mouse's turn around the projected center into a rotation
 * about one local axis and writes it to the gizmo manager's current context. Draw renders the
 * rings, re-places the handles from the updated rotation and fills the swept arc as a
 * viewport-space fan.
 */
using System.Collections.Generic;
using UnityEngine;
using Zenject;
using ModestTree.Util;

namespace ModestTree.Mellevo
{
	public class DrawRotationLocal : DrawGizmoBase<Quaternion>
	{
		// Handles
		GizmoHandle _xAxisHandle;
		GizmoHandle _yAxisHandle;
		GizmoHandle _zAxisHandle;
		GizmoHandle _xAxisOpHandle;
		GizmoHandle _yAxisOpHandle;
		GizmoHandle _zAxisOpHandle;

		/// <summary>
		/// World position of the dragged handle when the drag began; unlike the position gizmo,
		/// this is not a viewport point.
		/// </summary>
		Vector3 _startPosition;

		/// <summary>
		/// Sweep direction of the trail arc, chosen by DrawGizmoTrail near the start of a drag.
		/// </summary>
		bool isClockwise;

		/// <summary>
		/// Signed angle from the previous trail draw. Zero means no angle has been seen yet in this
		/// drag; a sign change against it lets DrawGizmoTrail choose the direction again.
		/// </summary>
		float _lastAngle;

		/// <summary>
		/// DrawGizmoTrail reads this handle's position and its up vector, which is the axis of the
		/// ring it sits on.
		/// </summary>
		GizmoHandle _currentAxisHandle;

		// GUI settings option buttons
		public bool UseSnap { get; set; }

		public DrawRotationLocal(GizmoManager gizmoManager, GizmoHandleManager gizmoHandleManager)
			: base(gizmoManager, gizmoHandleManager)
		{
		}

        public override void ShowGizmo()
        {
			_xAxisHandle = CreateGizmoHandle("X Axis Local - Rotation", GizmoStyle.RotationStyle, GizmoSettings.XAxisColor);
			_yAxisHandle = CreateGizmoHandle("Y Axis Local - Rotation", GizmoStyle.RotationStyle, GizmoSettings.YAxisColor);
			_zAxisHandle = CreateGizmoHandle("Z Axis Local - Rotation", GizmoStyle.RotationStyle, GizmoSettings.ZAxisColor);
            _xAxisOpHandle = CreateGizmoHandle("X Axis Op Local - Rotation", GizmoStyle.RotationStyle, GizmoSettings.XAxisColor);
            _yAxisOpHandle = CreateGizmoHandle("Y Axis Op Local - Rotation", GizmoStyle.RotationStyle, GizmoSettings.YAxisColor);
			_zAxisOpHandle = CreateGizmoHandle("Z Axis Op Local - Rotation", GizmoStyle.RotationStyle, GizmoSettings.ZAxisColor);
        }

        protected override void OnGizmoChangeBegin(GizmoHandle sender, Vector2 viewportPosition)
		{
			base.OnGizmoChangeBegin(sender, viewportPosition);

			if (sender.IsActive)
			{
				_currentAxisHandle = sender;
				// The start vector is only interested in rotation around the specified axis
				_startPosition = _currentAxisHandle.transform.position;
				// Reset so that the first trail draw of this drag chooses the arc direction
				// afresh.
				_lastAngle = 0f;
			}
		}

		protected override void OnGizmoChangeTick(GizmoHandle sender, Vector2 viewportPosition)
		{
			if (viewportPosition == _lastViewportPosition)
				return;

			if (sender.IsActive)
			{
				// Both vectors run from a mouse position to the target center as projected into
				// the viewport, with depth dropped. The angle between them is how far the mouse
				// turned around the center since the last applied tick.
				Vector3 initialX = _currentCamera.WorldToViewportPoint(_gizmoManager.CenterPosition);
				Vector3 initialVector = new Vector3(initialX.x, initialX.y, 0) - new Vector3(_lastViewportPosition.x, _lastViewportPosition.y, 0);
				Vector3 targetVector = new Vector3(initialX.x, initialX.y, 0) - new Vector3(viewportPosition.x, viewportPosition.y, 0);  // Mouse position

				// The angle axis represents the way the handle is facing. Depending on how the user is facing the object, this may be reversed
				Vector3 angleAxis;
				if (sender == _xAxisHandle || sender == _xAxisOpHandle)
					angleAxis = Vector3.right;
				else if (sender == _yAxisHandle || sender == _yAxisOpHandle)
					angleAxis = Vector3.up;
				else
					angleAxis = Vector3.forward;

				// Negative dot means the rotated local axis points back toward the camera; the
				// third argument to Vector3Util.Angle is forward in that case and back otherwise.
				Vector3 direction = (Vector3.Dot(_gizmoManager.CenterPosition - _currentCamera.transform.position, _gizmoManager.CenterRotation * angleAxis) < 0) ? Vector3.forward : Vector3.back;

				float angle = Vector3Util.Angle(initialVector, targetVector, direction);

				if (UseSnap)
				{
					// Truncates toward zero to a multiple of 5 degrees, so 7.3 becomes 5 and -7.3
					// becomes -5. Anything under 5 becomes 0 and returns before
					// _lastViewportPosition is updated, so small moves add up from the same
					// reference until they reach a full step.
					angle = (int)(angle / 5f) * 5f;
					if (angle < float.Epsilon && angle > -float.Epsilon)
					{
						return;
					}
				}

				GizmoModel gizmoModel = _gizmoManager.CurrentContext.Value;
				// Multiplying on the right rotates about the model's own local axis, not a world
				// axis.
				Quaternion targetRotation = gizmoModel.Rotation * Quaternion.AngleAxis(angle, angleAxis);
				gizmoModel.Rotation = targetRotation;
				_gizmoManager.CurrentContext.Value = gizmoModel;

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
			List<Vector3> lines = new List<Vector3>();

			Vector3 centerPosition = _gizmoManager.CenterPosition;
			Quaternion centerRotation = _gizmoManager.CenterRotation;
			// The rings use 1.25 times the desired length as their radius; DrawGizmoHandle and
			// DrawGizmoTrail use the same radius, so the handles and the arc lie on the rings.
			float length = _gizmoManager.GetDesiredLength(_currentCamera) * 1.25f;
			// Each ring is split into SampleLinesCount segments, stored as pairs of endpoints.
			// With 4 slices the points fall at 0, 90, 180 and 270 degrees, and i + 1 = 4 returns
			// to the start, closing the ring.
			float slices = SampleLinesCount;

			// Calculate the points
			for (int i = 0; i < slices; i++)
			{
				// Ring around the local X axis (x = 0, so in the YZ plane), rotated into world
				// space by centerRotation. The Y and Z rings below follow the same pattern in the
				// XZ and XY planes, with fixed settings colors.
				lines.Add(centerPosition + centerRotation * new Vector3(0, Mathf.Cos(((i) * 2 * Mathf.PI) / slices) * length, Mathf.Sin(((i) * 2 * Mathf.PI) / slices) * length));
				lines.Add(centerPosition + centerRotation * new Vector3(0, Mathf.Cos(((i + 1) * 2 * Mathf.PI) / slices) * length, Mathf.Sin(((i + 1) * 2 * Mathf.PI) / slices) * length));
			}

			GizmoUtil.DrawLines(lines, GizmoSettings.XAxisColor);
			lines.Clear();

			// Calculate the points
			for (int i = 0; i < slices; i++)
			{
				lines.Add(centerPosition + centerRotation * new Vector3(Mathf.Sin(((i) * 2 * Mathf.PI) / slices) * length, 0, Mathf.Cos(((i) * 2 * Mathf.PI) / slices) * length));
				lines.Add(centerPosition + centerRotation * new Vector3(Mathf.Sin(((i + 1) * 2 * Mathf.PI) / slices) * length, 0, Mathf.Cos(((i + 1) * 2 * Mathf.PI) / slices) * length));
			}

			GizmoUtil.DrawLines(lines, GizmoSettings.YAxisColor);
			lines.Clear();

			lines.Clear();

			// Calculate the points
			for (int i = 0; i < slices; i++)
			{
				lines.Add(centerPosition + centerRotation * new Vector3(Mathf.Cos(((i) * 2 * Mathf.PI) / slices) * length, Mathf.Sin(((i) * 2 * Mathf.PI) / slices) * length, 0));
				lines.Add(centerPosition + centerRotation * new Vector3(Mathf.Cos(((i + 1) * 2 * Mathf.PI) / slices) * length, Mathf.Sin(((i + 1) * 2 * Mathf.PI) / slices) * length, 0));
			}

			GizmoUtil.DrawLines(lines, GizmoSettings.ZAxisColor);
			lines.Clear();
		}

		void DrawGizmoHandle()
		{
			Vector3 centerPosition = _gizmoManager.CenterPosition;
			Quaternion centerRotation = _gizmoManager.CenterRotation;
			float length = _gizmoManager.GetDesiredLength(_currentCamera) * 1.25f;
			float scale = _gizmoManager.GetDesiredScale(_currentCamera);

			// Each handle sits on the ring of its axis: X at local up, Y at local forward, Z at
			// local right, and the opposite handles at the mirrored points. Forward is the ring's
			// tangent there and up is the ring's axis, so a handle's transform.up is its rotation
			// axis.
			_xAxisHandle.transform.position = centerPosition + centerRotation * Vector3.up * length;
			_xAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.forward, centerRotation * Vector3.right);
			_xAxisHandle.transform.localScale = Vector3.one * scale;

			_yAxisHandle.transform.position = centerPosition + centerRotation * Vector3.forward * length;
			_yAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.right, centerRotation * Vector3.up);
			_yAxisHandle.transform.localScale = Vector3.one * scale;

			_zAxisHandle.transform.position = centerPosition + centerRotation * Vector3.right * length;
			_zAxisHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.up, centerRotation * Vector3.forward);
			_zAxisHandle.transform.localScale = Vector3.one * scale;

            _xAxisOpHandle.transform.position = centerPosition + centerRotation * Vector3.down * length;
            _xAxisOpHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.forward, centerRotation * Vector3.right);
            _xAxisOpHandle.transform.localScale = Vector3.one * scale;

            _yAxisOpHandle.transform.position = centerPosition + centerRotation * Vector3.back * length;
            _yAxisOpHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.right, centerRotation * Vector3.up);
            _yAxisOpHandle.transform.localScale = Vector3.one * scale;

            _zAxisOpHandle.transform.position = centerPosition + centerRotation * Vector3.left * length;
            _zAxisOpHandle.transform.rotation = Quaternion.LookRotation(centerRotation * Vector3.up, centerRotation * Vector3.forward);
            _zAxisOpHandle.transform.localScale = Vector3.one * scale;
        }

		void DrawGizmoTrail()
		{
			if (_xAxisHandle.IsGizmoChanging || _yAxisHandle.IsGizmoChanging || _zAxisHandle.IsGizmoChanging
				|| _xAxisOpHandle.IsGizmoChanging || _yAxisOpHandle.IsGizmoChanging || _zAxisOpHandle.IsGizmoChanging)
			{
				Vector3 centerPosition = _gizmoManager.CenterPosition;
				Quaternion centerRotation = _gizmoManager.CenterRotation;
				float radius = _gizmoManager.GetDesiredLength(_currentCamera) * 1.25f;

				// Handle positions are recomputed on each Draw from the updated rotation, so this
				// angle is how far the ring has turned since the drag began; Vector3.Angle gives
				// only 0 to 180 degrees.
				Vector3 initialVector = _startPosition - centerPosition;
				Vector3 targetVector = _currentAxisHandle.transform.position - centerPosition;

				float angle = Vector3.Angle(initialVector, targetVector);

				// Sign will reverse if we swich from 180 to -180 and back
				Vector3 cross = Vector3.Cross(initialVector, targetVector);

				// If the cross product lies within 90 degrees of the ring axis, the angle is
				// negated. The direction is chosen only while the turn is under 90 degrees, on the
				// first draw or on a sign change, so the sign flip when the turn passes 180
				// degrees does not reverse the arc.
				if (angle > 0 && angle < 180)
				{
					if (Vector3.Angle(cross, _currentAxisHandle.transform.up) < 90)
					{
						angle = -angle;

						// This part is done to account for situations where the middle is not properly placed
						// i.e. A full arc of the circle would be drawn
						if (Mathf.Abs(angle) < 90 && (Mathf.Sign(_lastAngle * angle) < 0 || _lastAngle == 0))
						{
							isClockwise = false;
						}
					}
					else if (Mathf.Abs(angle) < 90)
					{
						if (Mathf.Sign(_lastAngle * angle) < 0 || _lastAngle == 0)
						{
							isClockwise = true;
						}
					}
				}
				_lastAngle = angle;

				// Converts the signed angle into a sweep from 0 to 360 in the chosen direction.
				// Clockwise, -30 becomes 330 and 30 stays 30; otherwise, 30 becomes 330 and -30
				// becomes 30.
				if (isClockwise)
				{
					if (angle < 0)
						angle = 360 + angle;
				}
				else
				{
					angle = -angle;
					if (angle < 0)
						angle = 360 + angle;
				}

				// The arc now has an initial direction and an angle. We use this locally then convert to world positions and draw lines
				// We also use the targetVector

				List<Vector3> middlePoints = new List<Vector3>();
				middlePoints.Add(_startPosition);
				// One intermediate point per full 10 degrees, made by rotating the start vector
				// about the ring axis (negated when clockwise) and setting it back to the ring
				// radius. A 35 degree sweep gives points at 10, 20 and 30; with the start and the
				// current handle that makes 5 points.
				int numArcs = Mathf.FloorToInt(angle / 10f);
				for (int i = 0; i < numArcs; ++i)
				{
					Vector3 initialVectorRotation;
					if (isClockwise)
					{
						initialVectorRotation = Quaternion.AngleAxis((i + 1) * 10, -_currentAxisHandle.transform.up) * initialVector;
					}
					else
					{
						initialVectorRotation = Quaternion.AngleAxis((i + 1) * 10, _currentAxisHandle.transform.up) * initialVector;
					}
					Vector3 middlePoint = centerPosition + initialVectorRotation.normalized * radius;
					middlePoints.Add(middlePoint);
				}
				middlePoints.Add(_currentAxisHandle.transform.position);

				for (int i = 0; i < middlePoints.Count; ++i)
				{
					middlePoints[i] = _currentCamera.WorldToViewportPoint(middlePoints[i]);
				}

				Vector3 lastViewportPosition = _gizmoManager.GetTargetViewportPosition(_currentCamera);

				// make a list of the vertices in viewport space
				List<Vector3> vertices = new List<Vector3>();
				// Each pair of consecutive arc points forms a triangle with the target's viewport
				// position as the fan center, with depth set to 0. The second triplet is the same
				// triangle in the opposite winding order.
				for (int i = 0; i < middlePoints.Count - 1; ++i)
				{
					vertices.Add(new Vector3(middlePoints[i].x, middlePoints[i].y, 0f));
					vertices.Add(new Vector3(lastViewportPosition.x, lastViewportPosition.y, 0f));
					vertices.Add(new Vector3(middlePoints[i + 1].x, middlePoints[i + 1].y, 0f));
					vertices.Add(new Vector3(lastViewportPosition.x, lastViewportPosition.y, 0f));
					vertices.Add(new Vector3(middlePoints[i].x, middlePoints[i].y, 0f));
					vertices.Add(new Vector3(middlePoints[i + 1].x, middlePoints[i + 1].y, 0f));
				}

				GizmoUtil.DrawGizmoCircleTrail(vertices, _gizmoManager.GizmoTrailMaterial);
			}
		}

		/// <summary>
		/// Zenject factory whose Create takes a Camera argument.
		/// </summary>
		public class Factory : PlaceholderFactory<Camera, DrawRotationLocal>
		{
		}
	}
}
