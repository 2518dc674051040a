using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Microsoft.DirectX.AudioVideoPlayback;

using Ceville.Sound;

namespace Ceville
{
	/// <summary>
	/// Fullscreen render window. 
	/// </summary>
	internal class MainForm : Form
	{
		/// <summary>
		/// Win32 key-up message and the Print Screen virtual-key code, matched in WndProc.
		/// </summary>
		const int WM_KEYUP = 0x0101;
		const int VK_SNAPSHOT = 0x2C;
		
		#region Windows forms designer content
		Microsoft.DirectX.AudioVideoPlayback.Video video;
		Panel panel;
		Panel backgroundPanel;
		
		internal MainForm()
		{
			// InitWindow resumes this layout, so it has to be called after construction.
			this.SuspendLayout();
			this.ClientSize = new Size(Data.Config.Int["graphic", "width", 1024], Data.Config.Int["graphic", "height", 768]);
			this.StartPosition = FormStartPosition.CenterScreen;
			this.FormBorderStyle = FormBorderStyle.None;
			this.BackColor = Color.Black;
			KeyPreview = true;
			
			// Black background for video playback, to avoid a noticed 
			// flickering between the 3D images and the video (otherwise 
			// caused by the lack of a proper video playback surface)
			backgroundPanel = new Panel();
			backgroundPanel.BackColor = Color.Black;
			// A click on the black area skips the video, the same as a click on the video panel.
			backgroundPanel.MouseDown += MouseDownHandlerPanel;
			backgroundPanel.GotFocus += FocusForm;
			backgroundPanel.Dock = DockStyle.Fill;
			
			//Window Icon
			try
			{
				// Read as an embedded resource named relative to this type's namespace. On failure
				// the error is only logged and the window still opens.
				this.Icon = new Icon(this.GetType(), "ceville.ico");
			}
			catch (Exception e)
			{
				Console.WriteLine("Could not set window icon: " + e);
			}
			
			//Capturing mouse, for a smooth moving experience
			Capture = true;
		}

		void FocusForm(object sender, EventArgs e)
		{
			this.Focus();
		}
		
		internal void InitWindow()
		{
			if (Data.Config.Bool["graphic", "full_screen", true])
			{
				ClientSize = new Size(Data.Config.Int["graphic", "width", 1024], 
				                      Data.Config.Int["graphic", "height", 768]);
				FormBorderStyle = FormBorderStyle.None;
			}
			else
			{
				// Windowed size falls back to the fullscreen width and height when window_width or
				// window_height is not set.
				ClientSize = new Size(Data.Config.Int["graphic", "window_width", Data.Config.Int["graphic", "width", 1024]], Data.Config.Int["graphic", "window_height", Data.Config.Int["graphic", "height", 768]]);
				FormBorderStyle = FormBorderStyle.Fixed3D;
				WindowState = FormWindowState.Normal;
			}
				
			this.Name = "Ceville";
			this.Text = Data.Lang("window_title");
			this.ResumeLayout(false);
		}
		#endregion
		#region Window Overrides
		// hack sound problems, when you jump in from another window/application, the sound/music is often not turned on, this re-pauses after re-enabling from pauses...
		protected override void OnActivated(EventArgs e)
		{
			// some sleeps ensure its not called twice, which triggers the last pause, maybe
			// due to the continue order being delayed in the sound system queue ...
			Thread.Sleep(50);
			base.OnActivated(e);
			if (SoundManager.Initialized)
			{
				SongManager.Pause = false;
				AmbientManager.Pause = false;
				EffectManager.Pause = false;
				SoundManager.engine.SetAllSoundsPaused(false);
			}
		}
		
		protected override void OnDeactivate(EventArgs e)
		{
			if (SoundManager.Initialized)
			{
				EffectManager.Pause = true;
				AmbientManager.Pause = true;
				SongManager.Pause = true;
				SoundManager.engine.SetAllSoundsPaused(true);
			}
			// In fullscreen, losing activation also minimises the window.
			if (Data.Config.Bool["graphic", "full_screen", true])
				WindowState = FormWindowState.Minimized;
			base.OnDeactivate(e);
		}
			
		/// <summary>
		/// The base is not called, so handlers of the Resize event never run.
		/// </summary>
		protected override void OnResize(EventArgs e)
		{
		}
		
		protected override void OnMouseLeave(EventArgs e)
		{
			base.OnMouseLeave(e);
		}
		
		protected override void OnMouseEnter(EventArgs e)
		{
			base.OnMouseEnter(e);
		}
		
		protected override void OnClosing(CancelEventArgs e)
		{
			Console.WriteLine("MainForm.Onclosing called");
			MainClass.Close();
			base.OnClosing(e);
		}
		
		protected override void WndProc(ref Message m)
		{
			// Print screen key released: take a screenshot
			if (m.Msg == WM_KEYUP && m.WParam == (IntPtr)VK_SNAPSHOT)
			{
				try
				{
					if (Ogre.Instance != null && Ogre.Instance.RenderWindowManager != null)
						Ogre.Instance.RenderWindowManager.ScreenShot();
				}
				catch(Exception) {}
				// The Print Screen key-up is consumed here and never reaches the base. Screenshot
				// errors are swallowed so the key cannot stop the game.
				m.Result = IntPtr.Zero;
				return;
			}
			base.WndProc(ref m);
		}
		#endregion
		
		#region Video playback
		/// <summary>Plays a video file</summary>
		/// <param name="touchFromOutside">If true, will touch the borders of the render image from outside (i.e. will have 'wide' video). Otherwise, will expand the video beyond the border of the render image.</param>
		public void Play(string filename, bool touchFromOutside)
		{
			// Blocks until the video ends, is skipped, the window is hidden or shutdown starts.
			// Meanwhile it runs its own loop that keeps sound and MainClass.Pump going.
			if(Data.Config.Bool["generic", "no_videos", false]) return;

			backgroundPanel.Cursor = Cursor;
			panel = new Panel();
			panel.BackColor = Color.Black;
			panel.MouseDown += MouseDownHandlerPanel;
			panel.GotFocus += FocusForm;
			backgroundPanel.Controls.Add(panel);
			panel.Cursor = Cursor;
			backgroundPanel.Controls.Add(panel);
			Controls.Add(backgroundPanel);
			backgroundPanel.Show();
			
			try
			{
				Timer timer = new Timer();
				// Restored after the try, so input comes back even when playback throws.
				MainClass.AcceptInput = false;
				
				// Load speech synchronisation (audiomarkers)
				string music;
				List<KeyValuePair<float,string> > audiomarkers = LoadAudioMarkers(filename, out music);
				if(music != null)
					SongManager.PlayRepeat(music, true);
				AmbientManager.Pause = true;

				Focus();
				int clientWidth = Data.Config.Int["graphic", "width", 1024];
				int clientHeight = Data.Config.Int["graphic", "height", 768];
				video = new Microsoft.DirectX.AudioVideoPlayback.Video(filename);
				// Ending stops the video, which makes video.Playing false and ends the loop below.
				video.Ending += StopVideo;  //stop video when finished
				video.Owner = panel;
				video.Play();
				Size vidsize = video.Size; 
				// Example with touchFromOutside for a 640x480 video (1.333) on 1280x720 (1.778):
				// width 1280, height 720*1.778/1.333 = 960, Top = (720-960)/2 - 1 = -121, so the
				// top and bottom are cropped.
				float asp_vid = ((float)vidsize.Width) / vidsize.Height;
				float asp_client = ((float)clientWidth) / clientHeight;
				if(touchFromOutside)
				{
					if(asp_vid < asp_client )
					{	// images don't fill whole width -> enlarge to fill width (that means scale outside area not filling), video is 'wide'
						panel.Width = clientWidth;
						panel.Height = (int)(clientHeight * asp_client / asp_vid);
						panel.Left = 0;
						panel.Top = (this.ClientSize.Height - panel.Height) / 2 - 1;
					}
					else
					{	// images don't fill whole height -> enlarge to fill height (that means scaling outside area and filling width), video is wide
						panel.Width = (int)(clientWidth * asp_vid / asp_client);
						panel.Height = clientHeight;
						panel.Top = -1;
						panel.Left = (this.ClientSize.Width - panel.Width) / 2;
					}
				}
				else
				{
					// Example for a 1920x800 video (2.4) on 1280x720 (1.778): width 1280, height
					// 720*1.778/2.4 = 533, Top = (720-533)/2 = 93, leaving black bars.
					if(asp_vid > asp_client )
					{	// images don't fill whole width -> enlarge to fill width (that means scale outside area not filling), video wide
						panel.Width = clientWidth;
						panel.Height = (int)(clientHeight * asp_client / asp_vid);
						panel.Left = 0;
						panel.Top = (this.ClientSize.Height - panel.Height) / 2;
					}
					else
					{	// images don't fill whole height -> enlarge to fill height (that means scaling outside area and filling width), video is 'tall'
						panel.Width = (int)(clientWidth * asp_vid / asp_client);
						panel.Height = clientHeight;
						panel.Top = 0;
						panel.Left = (this.ClientSize.Width - panel.Width) / 2;
					}
				}
				
				// Discards the time spent loading markers and opening the video, so marker times
				// count from playback start.
				timer.GetElapsed();
				
				float totalElapsed = 0.0f;
				int nextAudioMarker = 0;
				EffectManager.EffectWrapper.EffectWrapperHandle line_handle = null;
				Ogre.Instance.SwapBuffers(false);

				while(Visible && !MainClass.Shutdown && video.Playing)
				{
					int sleepMs = Data.Config.Int["generic", "sleep_ms", 0];
					
					if (sleepMs > 0)
					{
						// Give more CPU usage time to other apps
						System.Threading.Thread.Sleep(sleepMs);
					}
					
					float elapsed = timer.GetElapsed();
					totalElapsed += elapsed;
					
					// At most one marker fires per pass and markers are taken in file order, so
					// the sync file must list times in ascending order.
					if (nextAudioMarker < audiomarkers.Count)
					{
						if (totalElapsed > audiomarkers[nextAudioMarker].Key)
						{
							// This is a new line to play. Stop previous line.
							if (line_handle != null)
								line_handle.Dispose();
								
							// If the next line starts soon, queue it for no pause
							KeyValuePair<float,string> current_line = audiomarkers[nextAudioMarker];
							float? length = (current_line.Key - totalElapsed);
							if (length < 0.5f && length != null)
								length = null;
							
							line_handle = EffectManager.PlaySpeech(audiomarkers[nextAudioMarker].Value, 1.0f, length);
							nextAudioMarker++;
						}
					}
					
					SongManager.Update(elapsed);
					EffectManager.Update(elapsed);
					
					try
					{
						MainClass.Pump();
					}
					catch(Exception)
					{
					}
				}

				Focus();
				// Setting video to null is what tells the key and mouse handlers that no video is
				// playing.
				video.Stop();
				video.Dispose();
				video = null;
				EffectManager.StopLineEffects();

				if (music != null)
				{
					// Music is only faded back when the sync file chose its own track.
					SongManager.ForceFadeDefault();
				}
				
				AmbientManager.Pause = false;
			}
			catch (Exception e)
			{
				Console.WriteLine("Error during video playback: " + e);
			}

			MainClass.AcceptInput = true;
			// Stops the game loop from seeing the whole video duration as one frame step.
			MainClass.ClearElapsedTime();
			
			backgroundPanel.Hide();
			this.Controls.Remove(backgroundPanel);
			// Each Play call creates a fresh video panel, so the old one is removed here.
			backgroundPanel.Controls.Clear();
		}
		
		void StopVideo(object sender, EventArgs e)
		{
			if(video != null)
				video.Stop();
		}
		
		List<KeyValuePair<float,string> > LoadAudioMarkers(string filename, out string music)
		{
			music = null;
			List<KeyValuePair<float,string> > audiomarkers = new List<KeyValuePair<float, string>>();
			string fileSync = Path.Combine(Path.GetDirectoryName(filename), 
			                               Path.GetFileNameWithoutExtension(filename)
			                               + ".cfg");
			if (!File.Exists(fileSync))
			{	//not required if file is language-neutral
				fileSync = Path.Combine(Path.GetDirectoryName(filename), 
				                        Path.GetFileNameWithoutExtension(filename) + "[@" + Data.Config["generic", "language", "en"] + "].cfg");
			}
			if (!File.Exists(fileSync))
				return audiomarkers;
			using(StreamReader srd = new StreamReader(fileSync, Encoding.ASCII))
			{
				string line;
				while( (line = srd.ReadLine()) != null)
				{
					line = line.Trim();
					// Skip comments
					if(line.StartsWith("#") || line.Length == 0) continue;
					string[] lineElements = line.Split(new char[] { ' ', '\t' }, 
				                                   StringSplitOptions.RemoveEmptyEntries);
					if (lineElements.Length ==2)
					{
						if (lineElements[0] == "music")
						{
							music = lineElements[1];
							continue;
						}
						
						float audiomarker;
						if (float.TryParse(lineElements[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out audiomarker) == true)
						{
							audiomarkers.Add(
							new KeyValuePair<float, string>(audiomarker, lineElements[1])
							                 );
						}
					}
				}
			}
			return audiomarkers;
		}
		
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
		}

		protected override void OnHandleDestroyed(EventArgs e)
		{
			base.OnHandleDestroyed(e);
		}
		
		#endregion
		
		#region Input events from Ogre
		internal void KeyUpHandler(KeyEventArgs e)
		{
			// These keys only act while a video is playing.
			if(video == null)
				return;
			
			try
			{
				//F11 to sync mouse and video
				if (e.KeyCode == Keys.F11)
		            Ogre.Instance.SwapBuffers(true);
					            
				//Esc, space, return
				else if(e.KeyCode == Keys.Escape || e.KeyCode == Keys.Space || e.KeyCode == Keys.Return)
					video.Stop();
			}
			catch(Exception) {}
		}
		
		void MouseDownHandlerPanel(object sender, MouseEventArgs e)
		{
			try
			{
				if(video != null)
					video.Stop();
				this.Focus();
			}
			catch(Exception) {} // Since the control sometimes is removed
		}
		
		internal void MouseUpHandler(MouseEventArgs e)
		{
			if(video == null)
				return;
		}

		internal void MouseDownHandler(MouseEventArgs e)
		{
			if(video == null)
				return;
			
			try
			{
				video.Stop();
			}
			catch(Exception) {} // Since the control sometimes is removed
		}
		#endregion
	}
}
