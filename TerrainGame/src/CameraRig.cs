/*
 * Keeps a focus point on the ground, held in the rig's own Position at height zero, plus a yaw,
 * and places the child camera from a pitch and a distance; ApplyPose turns these into transforms,
 * and every path that changes them calls it. Mouse, wheel, gesture and +/- events arrive through
 * _UnhandledInput, while arrow keys are polled in _Process, which also eases the current distance
 * toward the zoom target. FocusOn tweens position, yaw and pitch, and any Pan or Rotate kills that
 * tween so the user takes over at once. Overview and TiltedOverview work out a fitting distance,
 * raise the zoom limit to allow it and hand the move to FocusOn.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Terrain.Game;

/// <summary>
/// The camera rides on a pivot: the rig's yaw turns the view, the pivot's pitch and
/// its distance from the focus point set the angle and height. Every mouse path follows one
/// rule: one gesture, one owner - left-drag pans, right- or middle-drag turns and tilts, the
/// wheel zooms, arrow keys pan and turn with Ctrl held. LeftDragged reports a pan in
/// progress, for tools that judge a click against it.
/// </summary>
public partial class CameraRig : Node3D
{
	public const float MinDistance = 8f;
	private const float DragThreshold = 6f; // px - a left press only becomes a pan past this
	private const float KeyPanSpeed = 350f; // px/s, scaled with distance by Pan
	private const float KeyRotateSpeed = 260f; // px/s
	private const float FlattestTilt = -30f; // degrees - the shallowest pitch
	private const float SteepestTilt = -90f; // degrees - straight down
	private const float TiltSpeed = 0.005f; // rad per px of right-drag vertical

	private readonly Camera3D _camera = new()
	{
		// Fov 42: the fitting math below reads the same frustum the player sees
		Current = true, Fov = 42f, Far = 600f,
	};
	/// <summary>
	/// Both stay zero until Setup runs, so before then Pan pins the focus to the origin.
	/// </summary>
	private Vector2 _boundsMin, _boundsMax;
	private float _maxDistance = 90f;
	/// <summary>
	/// _distance is where the camera is now and _targetDistance is where zoom wants it; _Process
	/// closes the gap, and Distance reports the target.
	/// </summary>
	private float _distance = 32f, _targetDistance = 32f;
	private float _yaw;
	private float _pitch = Mathf.DegToRad(-60f);
	private bool _rotating;
	private bool _leftDown;
	private Vector2 _leftDrag;
	/// <summary>
	/// Held so that a new FocusOn, a pan or a turn can kill a glide still running.
	/// </summary>
	private Tween _moveTween;

	public Camera3D Camera => _camera;
	public bool LeftDragged { get; private set; }
	public float Yaw => _yaw;
	public float Distance => _targetDistance;

	/// <summary>
	/// True once nothing moves the camera by itself: no FocusOn glide is running and the eased
	/// distance has reached the zoom target.
	/// </summary>
	public bool IsSteady() => (_moveTween is null || !_moveTween.IsRunning()) && Mathf.IsEqualApprox(_distance, _targetDistance);

	public override void _Ready()
	{
		AddChild(_camera);
		ApplyPose();
	}

	/// <summary>
	/// Sets the ground bounds the focus point is held in, and the farthest zoom from
	/// their larger side, never less than 30 m.
	/// </summary>
	public void Setup(Vector2 boundsMin, Vector2 boundsMax)
	{
		_boundsMin = boundsMin;
		_boundsMax = boundsMax;
		// Bounds 40 by 20 give 40 * 1.25 = 50; bounds 10 by 10 give 12.5, raised to 30.
		_maxDistance = Mathf.Max(30f, Mathf.Max(boundsMax.X - boundsMin.X, boundsMax.Y - boundsMin.Y) * 1.25f);
	}

	/// <summary>
	/// Animates the focus point, heading and zoom together. The pitch stays as it is when
	/// left out; pass pitchDegrees for a view whose tilt is the point, like the overview.
	/// </summary>
	public void FocusOn(Vector3 target, float yaw, float distance, float seconds, float? pitchDegrees = null)
	{
		_moveTween?.Kill();

		// Wrapping takes the short way round: from yaw 3 to -3 the raw step is -6, wrapped to
		// about 0.28, so the turn crosses pi instead of spinning nearly a full circle.
		float delta = Mathf.Wrap(yaw - _yaw, -Mathf.Pi, Mathf.Pi);
		// Distance is not tweened; _Process eases toward this target while the tween moves the
		// rest.
		_targetDistance = Mathf.Clamp(distance, MinDistance, _maxDistance);
		float fromPitch = _pitch;
		float toPitch = pitchDegrees.HasValue
			? Mathf.DegToRad(Mathf.Clamp(pitchDegrees.Value, SteepestTilt, FlattestTilt))
			: _pitch;
		// A zero or negative duration snaps everything at once, distance included, with no tween
		// left running.
		if (seconds <= 0f)
		{
			Position = new Vector3(target.X, 0f, target.Z);
			_pitch = toPitch;
			_yaw += delta;
			_distance = _targetDistance;
			ApplyPose();
			return;
		}

		float fromYaw = _yaw;
		_moveTween = CreateTween()
			.SetParallel()
			.SetTrans(Tween.TransitionType.Sine)
			.SetEase(Tween.EaseType.InOut);
		_moveTween.TweenProperty(this, "position", new Vector3(target.X, 0f, target.Z), seconds);
		_moveTween.TweenMethod(Callable.From((float t) =>
		{
			// Both values follow the same eased t, so yaw and pitch arrive together with the
			// position.
			_yaw = fromYaw + delta * t;
			_pitch = Mathf.Lerp(fromPitch, toPitch, t);
			ApplyPose();
		}), 0f, 1f, seconds);
	}

	public override void _Process(double delta)
	{
		MoveWithKeys((float)delta);
		if (!Mathf.IsEqualApprox(_distance, _targetDistance))
		{
			// Frame-rate independent smoothing: at 60 fps, 1 - e^-0.2 is about 0.18, so each frame
			// closes roughly 18% of the remaining gap.
			_distance = Mathf.Lerp(_distance, _targetDistance, 1f - Mathf.Exp(-12f * (float)delta));
			ApplyPose();
		}
	}

	/// <summary>
	/// Flies out to the zoom where the free part of the screen shows the whole bounds, at
	/// the given tilt. From 89.5 degrees on the view is straight down and the fit is direct;
	/// below that the corners are projected and the fit binary-searches the zoom instead.
	/// </summary>
	public void Overview(Rect2 free, float seconds, float tiltDegrees = 90f)
	{
		if (tiltDegrees < 89.5f)
		{
			TiltedOverview(free, seconds, tiltDegrees);
			return;
		}

		Vector2 screen = GetViewport().GetVisibleRect().Size;
		// A margin of 1.25 on each side, the same as the tilted fit.
		Vector2 extent = _boundsMax - _boundsMin + new Vector2(2.5f, 2.5f);
		float tan = Mathf.Tan(Mathf.DegToRad(_camera.Fov / 2f));

		// The bounds, with a margin, must fill no more than the free rect; a ground height h
		// fills the screen height at h / (2 * tan), with 8% to spare. The pivot then slides so
		// the bounds' center lands on the free rect's center.
		float maxRadius = Mathf.Max(extent.Y * screen.Y / free.Size.Y, extent.X * screen.Y / free.Size.X);
		// With Fov 42, tan 21 degrees is about 0.384, so a radius of 100 gives 100 / 0.768 * 1.08,
		// about 141.
		float d = maxRadius / (2f * tan) * 1.08f;
		// Without this raise, FocusOn's clamp could cut the fitted distance short.
		_maxDistance = Mathf.Max(_maxDistance, d);
		// Set before FocusOn, which is given no pitch, keeps this pitch and so holds straight down
		// for the whole glide.
		_pitch = Mathf.DegToRad(-90f);

		// Pixels per ground unit at distance d.
		float pixelsPerUnit = screen.Y / (2f * d * tan);
		// At yaw 0, screen x runs along world X and screen y along world Z, so the pixel offset
		// converts straight into a ground shift.
		Vector2 shift = (free.GetCenter() - screen / 2f) / pixelsPerUnit;
		Vector2 center = (_boundsMin + _boundsMax) / 2f;
		FocusOn(new Vector3(center.X - shift.X, 0f, center.Y - shift.Y), 0f, d, seconds);
		ApplyPose();
	}

	/// <summary>
	/// The tilted fit: the bounds' corners, with a margin, are projected through the camera
	/// at each trial zoom, and the nearest zoom whose projection fits the free rect wins.
	/// </summary>
	private void TiltedOverview(Rect2 free, float seconds, float tiltDegrees)
	{
		Vector2 screen = GetViewport().GetVisibleRect().Size;
		float tan = Mathf.Tan(Mathf.DegToRad(_camera.Fov / 2f));
		float theta = Mathf.DegToRad(tiltDegrees);
		// Camera axes for yaw 0 and pitch -theta, matching what ApplyPose builds.
		Vector3 forward = new(0f, -Mathf.Sin(theta), -Mathf.Cos(theta));
		Vector3 up = new(0f, Mathf.Cos(theta), -Mathf.Sin(theta));
		Vector2 margin = new(1.25f, 1.25f);
		Vector2 lo = _boundsMin - margin, hi = _boundsMax + margin;
		Vector3[] corners = [
			new(lo.X, 0f, lo.Y), new(hi.X, 0f, lo.Y), new(lo.X, 0f, hi.Y), new(hi.X, 0f, hi.Y),
		];
		Vector2 middle = (_boundsMin + _boundsMax) / 2f;

		Vector2 ToScreen(Vector3 point, Vector3 target, float distance)
		{
			// The same eye offset ApplyPose gives the camera: height sin(theta) * d, back along Z
			// by cos(theta) * d.
			Vector3 eye = target + new Vector3(0f, Mathf.Sin(theta) * distance, Mathf.Cos(theta) * distance);
			Vector3 delta = point - eye;
			// Perspective divide: pixels per unit at the point's depth along the view direction.
			float focal = screen.Y / 2f / (delta.Dot(forward) * tan);
			// Screen y grows downward, hence the minus on the up component.
			return new Vector2(screen.X / 2f + delta.X * focal, screen.Y / 2f - delta.Dot(up) * focal);
		}

		// Projects the corners at the given distance and moves the target by how far their
		// screen rect sits off the free rect's center, over ten passes.
		(Rect2 Screen, Vector3 Target) Project(float distance)
		{
			Vector3 target = new(middle.X, 0f, middle.Y);
			Rect2 screenNow = new();
			for (int pass = 0; pass < 10; pass++)
			{
				List<Vector2> projected = corners.Select(c => ToScreen(c, target, distance)).ToList();
				Vector2 pMin = new(projected.Min(p => p.X), projected.Min(p => p.Y));
				Vector2 pMax = new(projected.Max(p => p.X), projected.Max(p => p.Y));
				screenNow = new Rect2(pMin, pMax - pMin);
				Vector2 off = free.GetCenter() - screenNow.GetCenter();
				float focal = screen.Y / 2f / (distance * tan);
				// The pixel offset is turned into ground units at the focus depth; a step along Z
				// shows foreshortened by sin(theta), and the ten passes let the estimate settle.
				target += new Vector3(-off.X / focal, 0f, -off.Y / (focal * Mathf.Sin(theta)));
			}
			return (screenNow, target);
		}

		// The projected size only shrinks as the rig zooms out, so the nearest distance
		// whose projection fits the free rect is binary-searched.
		float low = 5f, high = 3000f;
		// Forty halvings of 5..3000 leave an interval far below any visible difference, and high
		// always holds the nearest distance found to fit.
		for (int i = 0; i < 40; i++)
		{
			float d = (low + high) / 2f;
			Rect2 s = Project(d).Screen;
			if (s.Size.X <= free.Size.X && s.Size.Y <= free.Size.Y)
			{
				high = d;
			}
			else
			{
				low = d;
			}
		}

		// One percent of slack keeps the corners just inside the free rect.
		float distance = high * 1.01f;
		Vector3 goal = Project(distance).Target;
		_maxDistance = Mathf.Max(_maxDistance, distance);
		// The tilt goes in as a negative pitch, the sign convention FocusOn and ApplyPose use.
		FocusOn(goal, 0f, distance, seconds, -tiltDegrees);
		ApplyPose();
	}

	/// <summary>
	/// Arrow keys: pan by default, turn with Ctrl held. Polled on every _process tick
	/// instead of read from key-echo events, so the rate is steady and held diagonals work.
	/// </summary>
	private void MoveWithKeys(float delta)
	{
		Vector2 side = new(
			(Input.IsKeyPressed(Key.Right) ? 1 : 0) - (Input.IsKeyPressed(Key.Left) ? 1 : 0),
			(Input.IsKeyPressed(Key.Down) ? 1 : 0) - (Input.IsKeyPressed(Key.Up) ? 1 : 0));
		// Each axis is -1, 0 or 1; a held diagonal moves both axes at full speed.
		if (side == Vector2.Zero) return;

		if (Input.IsKeyPressed(Key.Ctrl)) Rotate(side * KeyRotateSpeed * delta);
		else Pan(-side * KeyPanSpeed * delta);
	}

	public override void _Input(InputEvent input)
	{
		// An arrow key takes keyboard focus away from the controls, back to the camera.
		if (input is InputEventKey { Keycode: Key.Left or Key.Right or Key.Up or Key.Down })
			GetViewport().GuiReleaseFocus();
	}

	private void Zoom(float factor)
	{
		// One wheel notch in multiplies by 0.88, so 32 becomes 28.16.
		_targetDistance = Mathf.Clamp(_targetDistance * factor, MinDistance, _maxDistance);
	}

	private void ApplyPose()
	{
		Rotation = new Vector3(0f, _yaw, 0f);
		_camera.Rotation = new Vector3(_pitch, 0f, 0f);
		_camera.Position = new Vector3(0f, -Mathf.Sin(_pitch) * _distance, Mathf.Cos(_pitch) * _distance);
	}

	public override void _UnhandledInput(InputEvent input)
	{
		switch (input)
		{
			case InputEventMouseButton { ButtonIndex: MouseButton.Left } left:
				// LeftDragged is only reset on the next press, so a tool reading it on release
				// still sees whether that press panned.
				_leftDown = left.Pressed;
				if (left.Pressed)
				{
					_leftDrag = Vector2.Zero;
					LeftDragged = false;
				}
				break;

			case InputEventMouseButton { ButtonIndex: MouseButton.Right or MouseButton.Middle } right:
				_rotating = right.Pressed;
				break;

			case InputEventMouseMotion motion:
				// A left drag pans only while no right or middle drag is turning.
				if (_leftDown && !_rotating)
				{
					_leftDrag += motion.Relative;
					if (LeftDragged || _leftDrag.Length() >= DragThreshold)
					{
						// The accumulated pixels keep their direction, so a pan reads
						// the same whether it crosses the threshold or rides past it.
						Pan(LeftDragged ? motion.Relative : _leftDrag);
						LeftDragged = true;
					}
				}
				else if (_rotating)
				{
					Rotate(motion.Relative);
				}
				break;

			case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp, Pressed: true }:
				Zoom(0.88f);
				break;

			case InputEventMouseButton { ButtonIndex: MouseButton.WheelDown, Pressed: true }:
				Zoom(1.14f);
				break;

			case InputEventKey { Pressed: true } key:
				switch (key.Keycode)
				{
					case Key.Plus or Key.Equal or Key.KpAdd: Zoom(0.88f); break;
					case Key.Minus or Key.KpSubtract: Zoom(1.14f); break;
				}
				break;

			case InputEventPanGesture pan when Mathf.Abs(pan.Delta.Y) > 0.001f:
				// Delta.Y of 1 zooms out by 1.14, and -1 zooms in by 1 / 1.14.
				Zoom(Mathf.Pow(1.14f, pan.Delta.Y));
				break;

			case InputEventMagnifyGesture magnify when magnify.Factor > 0.001f:
				// A magnify factor of 1.25 scales the distance by 0.8.
				Zoom(1f / magnify.Factor);
				break;
		}
	}

	/// <summary>The camera's pitch in degrees - negative, as it looks down.</summary>
	public float TiltDegrees => Mathf.RadToDeg(_pitch);

	private void Rotate(Vector2 relative)
	{
		_moveTween?.Kill();
		_yaw -= relative.X * 0.006f;
		// Dragging up, with negative Y, flattens the view toward -30 degrees, and dragging down
		// steepens it toward straight down.
		_pitch = Mathf.Clamp(_pitch - relative.Y * TiltSpeed,
			Mathf.DegToRad(SteepestTilt), Mathf.DegToRad(FlattestTilt));
		ApplyPose();
	}

	/// <summary>
	/// Slides the focus point along the ground plane, in the camera's own frame - a left-drag
	/// and the arrow keys both pan "the way the scene moves", whatever yaw the rig has.
	/// </summary>
	private void Pan(Vector2 relative)
	{
		_moveTween?.Kill();
		// Pan speed grows with distance: at 32 units one pixel moves about 0.058.
		float k = _distance * 0.0018f;
		// Rotating by yaw keeps a pan tied to the screen whatever way the rig faces.
		Vector3 offset = new Vector3(-relative.X * k, 0f, -relative.Y * k).Rotated(Vector3.Up, _yaw);
		Vector3 p = Position + offset;
		// The clamp holds the focus inside the bounds set by Setup.
		p.X = Mathf.Clamp(p.X, _boundsMin.X, _boundsMax.X);
		p.Z = Mathf.Clamp(p.Z, _boundsMin.Y, _boundsMax.Y);
		Position = p;
	}
}
