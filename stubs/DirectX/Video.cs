// Stand-in for Managed DirectX's Microsoft.DirectX.AudioVideoPlayback.Video: a video device that
// opens an existing file and shows nothing. It plays from Play() until Stop().
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.DirectX.AudioVideoPlayback
{
	public class Video : IDisposable
	{
		/// <summary>
		/// The picture size given for every file, since no frame is decoded.
		/// </summary>
		private static readonly Size FrameSize = new Size(640, 480);

		private bool playing;

		/// <summary>
		/// Throws for a missing file, as the real one does.
		/// </summary>
		public Video(string fileName)
		{
			if (!File.Exists(fileName))
				throw new FileNotFoundException("Video file not found.", fileName);
		}

		/// <summary>
		/// Raised by the real device when the video reaches its end; this one plays until it is
		/// stopped, so it never raises it.
		/// </summary>
		public event EventHandler Ending;

		/// <summary>
		/// The control the video would be shown in.
		/// </summary>
		public Control Owner { get; set; }

		public Size Size
		{
			get { return FrameSize; }
		}

		public bool Playing
		{
			get { return playing; }
		}

		public void Play()
		{
			playing = true;
		}

		public void Stop()
		{
			playing = false;
		}

		public void Dispose()
		{
			playing = false;
		}
	}
}
