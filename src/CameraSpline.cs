using System;
using System.Collections.Generic;
using Mogre;

namespace Ceville
{
	/// <summary>
	/// A camera moving through one of the location's camera shots. The camera holds still at the
	/// first node for its PanningTime, then pans to each next node in that node's PanningTime: the
	/// position along a spline through the nodes, the orientation and FOV straight between two
	/// nodes. The shot lasts the sum of all PanningTimes.
	/// </summary>
	public class CameraSpline : CameraAbstract
	{
		/// <summary>
		/// One node of a camera shot, as a line of camera_shots.txt gives it.
		/// </summary>
		public class CameraNode
		{
			/// <summary>Seconds to pan from the previous node to this one; at the first node, seconds to hold still.</summary>
			public float PanningTime;
			public Vector3 Position;
			public Quaternion Orientation;
			public Radian FOVy;
		}

		private string id;
		/// <summary>
		/// The location's own list, so nodes edited in it are played at once.
		/// </summary>
		private List<CameraNode> nodes;
		private float elapsed = 0;

		public CameraSpline(Location location, string shotName) : base(location)
		{
			id = shotName;
			nodes = location.CameraShots[shotName];
			Apply();
		}

		/// <summary>
		/// The name of the shot.
		/// </summary>
		public string Id
		{
			get { return id; }
		}

		public float TotalTime()
		{
			float total = 0;
			foreach (CameraNode node in nodes)
				total += node.PanningTime;
			return total;
		}

		/// <summary>
		/// Moves the camera on by time. Returns 0 while the shot goes on, or the time left over once
		/// it has passed its end, e.g. 0.25 when a 3 s shot at 2.75 s is advanced by 0.5. The camera
		/// then stays at the last node.
		/// </summary>
		public float Advance(float time)
		{
			float total = TotalTime();
			elapsed += time;
			float leftOver = 0;
			if (elapsed > total)
			{
				leftOver = elapsed - total;
				elapsed = total;
			}
			Apply();
			return leftOver;
		}

		/// <summary>
		/// Jumps to a point of the shot: 0 is its start, 1 its end.
		/// </summary>
		public void Set(float t)
		{
			elapsed = t * TotalTime();
			Apply();
		}

		/// <summary>
		/// Places the camera where the shot is after elapsed seconds.
		/// </summary>
		private void Apply()
		{
			if (nodes.Count == 0)
				return;

			// Before the first node is left, the camera holds still at it.
			float segmentEnd = nodes[0].PanningTime;
			if (elapsed <= segmentEnd || nodes.Count == 1)
			{
				SetNode(nodes[0]);
				return;
			}

			// The segment from node i - 1 to node i covers its PanningTime; past the last one the
			// camera stays at the last node.
			int i = 1;
			float segmentStart = segmentEnd;
			for (; i < nodes.Count; i++)
			{
				segmentStart = segmentEnd;
				segmentEnd += nodes[i].PanningTime;
				if (elapsed <= segmentEnd)
					break;
			}
			if (i == nodes.Count)
			{
				SetNode(nodes[nodes.Count - 1]);
				return;
			}

			float local = (elapsed - segmentStart) / nodes[i].PanningTime;
			CameraNode from = nodes[i - 1];
			CameraNode to = nodes[i];

			SimpleSpline spline = new SimpleSpline();
			foreach (CameraNode node in nodes)
				spline.AddPoint(node.Position);

			Position = spline.Interpolate((i - 1 + local) / (nodes.Count - 1));
			Orientation = Quaternion.Slerp(local, from.Orientation, to.Orientation, true);
			FOVy = new Radian(from.FOVy.ValueRadians + local * (to.FOVy.ValueRadians - from.FOVy.ValueRadians));
		}

		private void SetNode(CameraNode node)
		{
			Position = node.Position;
			Orientation = node.Orientation;
			FOVy = node.FOVy;
		}
	}
}
