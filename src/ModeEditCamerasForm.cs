using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Mogre;

namespace Ceville
{
	/// <summary>
	/// Developer window of ModeEdit for the location's camera shots: it lists the shots and the
	/// nodes of the selected one, shows the selected shot through cameraSpline (F1 in ModeEdit),
	/// takes new nodes from ModeEdit (Enter) and writes camera_shots.txt.
	/// </summary>
	internal class ModeEditCamerasForm : Form
	{
		/// <summary>
		/// Plays the selected shot; null while no shot is selected.
		/// </summary>
		public CameraSpline cameraSpline;

		private Location location;

		private ListBox shotList = new ListBox();
		private ListBox nodeList = new ListBox();
		private TextBox shotName = new TextBox();
		private NumericUpDown panningTime = new NumericUpDown();
		private System.Windows.Forms.Timer playTimer = new System.Windows.Forms.Timer();

		internal ModeEditCamerasForm(Location location)
		{
			this.location = location;

			Text = "Camera shots";
			ClientSize = new Size(420, 300);
			FormBorderStyle = FormBorderStyle.SizableToolWindow;
			ShowInTaskbar = false;

			shotList.SetBounds(5, 5, 130, 230);
			nodeList.SetBounds(140, 5, 275, 230);
			shotName.SetBounds(5, 240, 90, 20);
			panningTime.SetBounds(140, 240, 60, 20);
			panningTime.DecimalPlaces = 2;
			panningTime.Increment = 0.1m;
			panningTime.Maximum = 1000;
			panningTime.Value = 1;

			Button addShot = MakeButton("Add", 100, 240, 35);
			Button removeShot = MakeButton("Remove", 5, 270, 60);
			Button removeNode = MakeButton("Remove node", 205, 240, 85);
			Button play = MakeButton("Play", 295, 240, 55);
			Button save = MakeButton("Save", 355, 240, 60);

			Controls.AddRange(new Control[] { shotList, nodeList, shotName, panningTime });

			shotList.SelectedIndexChanged += delegate { SelectShot(); };
			nodeList.SelectedIndexChanged += delegate { SelectNode(); };
			panningTime.ValueChanged += delegate { SetPanningTime(); };
			addShot.Click += delegate { AddShot(); };
			removeShot.Click += delegate { RemoveShot(); };
			removeNode.Click += delegate { RemoveNode(); };
			play.Click += delegate { Play(); };
			save.Click += delegate { location.SaveCameraShots(); };

			// The preview moves at real time until the shot ends.
			playTimer.Interval = 40;
			playTimer.Tick += delegate
			{
				if (cameraSpline == null || cameraSpline.Advance(playTimer.Interval / 1000f) > 0)
					playTimer.Stop();
			};

			foreach (string shot in location.CameraShots.Keys)
				shotList.Items.Add(shot);
			if (shotList.Items.Count > 0)
				shotList.SelectedIndex = 0;
		}

		private Button MakeButton(string text, int x, int y, int width)
		{
			Button button = new Button();
			button.Text = text;
			button.SetBounds(x, y, width, 23);
			Controls.Add(button);
			return button;
		}

		/// <summary>
		/// Closing only hides the window, so ModeEdit can show it again.
		/// </summary>
		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (e.CloseReason == CloseReason.UserClosing)
			{
				e.Cancel = true;
				Hide();
			}
			base.OnFormClosing(e);
		}

		private List<CameraSpline.CameraNode> SelectedNodes
		{
			get
			{
				if (shotList.SelectedItem == null)
					return null;
				return location.CameraShots[(string)shotList.SelectedItem];
			}
		}

		private void SelectShot()
		{
			playTimer.Stop();
			cameraSpline = shotList.SelectedItem == null ? null : new CameraSpline(location, (string)shotList.SelectedItem);
			ListNodes(-1);
		}

		/// <summary>
		/// Shows the shot at the moment the camera reaches the selected node.
		/// </summary>
		private void SelectNode()
		{
			List<CameraSpline.CameraNode> nodes = SelectedNodes;
			if (nodes == null || nodeList.SelectedIndex < 0)
				return;

			panningTime.Value = (decimal)nodes[nodeList.SelectedIndex].PanningTime;

			float reached = 0;
			for (int i = 0; i <= nodeList.SelectedIndex; i++)
				reached += nodes[i].PanningTime;
			float total = cameraSpline.TotalTime();
			playTimer.Stop();
			cameraSpline.Set(total > 0 ? reached / total : 0);
		}

		private void SetPanningTime()
		{
			List<CameraSpline.CameraNode> nodes = SelectedNodes;
			if (nodes == null || nodeList.SelectedIndex < 0)
				return;

			nodes[nodeList.SelectedIndex].PanningTime = (float)panningTime.Value;
			nodeList.Items[nodeList.SelectedIndex] = NodeText(nodes[nodeList.SelectedIndex]);
		}

		private void ListNodes(int selectedIndex)
		{
			nodeList.Items.Clear();
			List<CameraSpline.CameraNode> nodes = SelectedNodes;
			if (nodes == null)
				return;

			foreach (CameraSpline.CameraNode node in nodes)
				nodeList.Items.Add(NodeText(node));
			nodeList.SelectedIndex = selectedIndex;
		}

		private static string NodeText(CameraSpline.CameraNode node)
		{
			return node.PanningTime + " s: " + node.Position + ", fovy " + node.FOVy.ValueRadians;
		}

		private void AddShot()
		{
			string name = shotName.Text.Trim();
			if (name.Length == 0 || location.CameraShots.ContainsKey(name))
				return;

			location.CameraShots.Add(name, new List<CameraSpline.CameraNode>());
			shotList.SelectedIndex = shotList.Items.Add(name);
		}

		private void RemoveShot()
		{
			if (shotList.SelectedItem == null)
				return;

			location.CameraShots.Remove((string)shotList.SelectedItem);
			shotList.Items.RemoveAt(shotList.SelectedIndex);
		}

		private void RemoveNode()
		{
			List<CameraSpline.CameraNode> nodes = SelectedNodes;
			if (nodes == null || nodeList.SelectedIndex < 0)
				return;

			nodes.RemoveAt(nodeList.SelectedIndex);
			ListNodes(-1);
		}

		private void Play()
		{
			if (cameraSpline == null)
				return;

			cameraSpline.Set(0);
			playTimer.Start();
		}

		/// <summary>
		/// Appends a node with the given camera pose and the panning time shown in the window to
		/// the selected shot; without a selected shot nothing happens.
		/// </summary>
		public void InsertCameraNode(Vector3 position, Quaternion orientation, float fovy)
		{
			List<CameraSpline.CameraNode> nodes = SelectedNodes;
			if (nodes == null)
				return;

			CameraSpline.CameraNode node = new CameraSpline.CameraNode();
			node.PanningTime = (float)panningTime.Value;
			node.Position = position;
			node.Orientation = orientation;
			node.FOVy = new Radian(fovy);
			nodes.Add(node);
			ListNodes(nodes.Count - 1);
		}
	}
}
