/*
 * Plays a video file through a DirectShow filter graph and owns a manual Ogre texture meant to
 * show its frames. The constructor creates the texture, sized to powers of two unless told
 * otherwise. LoadMovie builds the graph around a sample grabber set to buffer RGB24 frames, reads
 * the video size and clears the texture. Play, pause and stop drive the graph's media control and
 * do nothing until LoadMovie has run. UnloadMovie releases the COM objects, and Dispose also
 * removes the texture.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Mogre;

namespace Ceville.Video
{
	public class DirectShowMovieTexture : IDisposable
	{
		/// Is a boolean value FALSE?
		private static int OAFALSE = 0x00000000;
		private static int VFW_E_NOT_CONNECTED = unchecked((int)0x80040217); 
		private static int VFW_E_WRONG_STATE = unchecked((int)0x80040237);
		private static int E_INVALIDARG  = unchecked((int)0x80070057);
		private static int E_ABORT = unchecked((int)0x80004004);
		private static int STATE_RUNNING = 1;
		private static int S_OK = 0;
		private static int E_FAIL = unchecked((int)0x80004005);
		
		private Mogre.TexturePtr mTexture;
		private uint mTexWidth, mTexHeight;
		private DirectShowData dsdata;
		private bool mHorizontalMirroring;
		
		public DirectShowMovieTexture(uint width, uint height, bool dontModifyDimensions)
		{
			dsdata = new DirectShowData();
			mTexWidth = 0;
			mTexHeight = 0;
			
			// Finds the smallest power of two, starting at 2, that is at least each dimension; for
			// example 640x480 gives 1024x512 and 1x1 gives 2x2.
			uint power = 2;
			while (mTexWidth == 0 || mTexHeight == 0) {
				if (mTexWidth == 0 && power >= width)
					mTexWidth = power;
				if (mTexHeight == 0 && power >= height)
					mTexHeight = power;
				
				power *= 2;
			}
			
			// When requested, the exact dimensions replace the rounded ones.
			if (dontModifyDimensions) {
				mTexWidth = width;
				mTexHeight = height;
			}
			
			Mogre.LogManager.Singleton.LogMessage("[DSHOW] Creating texture with dimensions " + mTexWidth + "x" + mTexHeight + ".");
			// The texture has a fixed name, which Dispose uses to remove it from the texture
			// manager.
			mTexture = TextureManager.Singleton.CreateManual(
					"DirectShowManualTexture",
					ResourceGroupManager.DEFAULT_RESOURCE_GROUP_NAME,
					TextureType.TEX_TYPE_2D,
					mTexWidth, mTexHeight, 0, PixelFormat.PF_A8B8G8R8, (int)TextureUsage.TU_DYNAMIC_WRITE_ONLY_DISCARDABLE);
			
			dsdata.pGraph = null;
			dsdata.pControl = null;
			dsdata.pEvent = null;
			dsdata.pGrabberF = null;
			dsdata.pGrabber = null;
			dsdata.pSeeking = null;
			dsdata.pPosition = null;
			dsdata.pWindow = null;
		}
		
		private bool FAILED(int hr)
		{
			// COM convention: a negative HRESULT means failure, and any other value means success.
			return hr < 0;
		}
		
		#region IDisposable Members

		public void Dispose()
		{
			UnloadMovie();
			Mogre.TextureManager.Singleton.Remove(mTexture.Name);
			mTexture.Dispose();
		}

		#endregion
		
		public unsafe void LoadMovie(String moviePath, bool horizontalMirroring)
		{
			Mogre.LogManager.Singleton.LogMessage("[DSHOW] Loading movie named '" + moviePath + "'.");
			UnloadMovie();
			
			// Control, event, seeking and position are all casts of the same graph object, so
			// releasing the graph in UnloadMovie covers them.
			dsdata.pGraph = (DShowNET.IGraphBuilder)GetCom(DShowNET.Clsid.FilterGraph);
			dsdata.pControl = (DShowNET.IMediaControl)dsdata.pGraph;
			dsdata.pEvent = (DShowNET.IMediaEvent)dsdata.pGraph;
			dsdata.pSeeking = (DShowNET.IMediaSeeking)dsdata.pGraph;
			dsdata.pPosition = (DShowNET.IMediaPosition)dsdata.pGraph;
			
			dsdata.pGrabberF = (DShowNET.IBaseFilter)GetCom(DShowNET.Clsid.SampleGrabber);
			dsdata.pGraph.AddFilter(dsdata.pGrabberF, "Sample Grabber");
			dsdata.pGrabber = (DShowNET.ISampleGrabber)dsdata.pGrabberF;
			int hr;
			
			DShowNET.AMMediaType pmt = new DShowNET.AMMediaType();
			pmt.majorType = DShowNET.MediaType.Video;
			pmt.subType = DShowNET.MediaSubType.RGB24;
			pmt.formatType = DShowNET.FormatType.VideoInfo;
			// The grabber accepts only RGB24 video, so RenderFile has to build a chain that
			// delivers that format to it.
			hr = dsdata.pGrabber.SetMediaType(pmt);
			if (FAILED(hr))
				throw new Exception("[DSHOW] Error in setting sample grabber media type");
			
			hr = dsdata.pGraph.RenderFile(moviePath, null);
			if (FAILED(hr))
				throw new Exception("[DSHOW] Error opening video file!");
			
			dsdata.pWindow = (DShowNET.IVideoWindow)dsdata.pGraph;
			// Keeps the graph's video window from showing itself on its own.
			dsdata.pWindow.put_AutoShow(OAFALSE);
			
			DShowNET.AMMediaType pmtg = new DShowNET.AMMediaType();
			hr = dsdata.pGrabber.GetConnectedMediaType(pmtg);
			if (FAILED(hr))
				throw new Exception("[DSHOW] Error getting connected media type info");
			
			// The connected format block is read as a VideoInfoHeader to get the frame width and
			// height.
			DShowNET.VideoInfoHeader* videoInfoHeader = (DShowNET.VideoInfoHeader*)pmtg.formatPtr;
			dsdata.videoWidth = videoInfoHeader->BmiHeader.Width;
			dsdata.videoHeight = videoInfoHeader->BmiHeader.Height;
			
			if (pmtg.formatSize != 0) {
				pmtg.formatSize = 0;
				pmtg.formatPtr = IntPtr.Zero;
			}
			if (pmtg.unkPtr != IntPtr.Zero) {
				pmtg.unkPtr = IntPtr.Zero;
			}
			
			Mogre.LogManager.Singleton.LogMessage("[DSHOW] -> This movie has dimensions: " + dsdata.videoWidth + "x" + dsdata.videoHeight + ".");
			
			// Continuous, buffered grabbing keeps the latest sample available instead of stopping
			// after the first one.
			dsdata.pGrabber.SetOneShot(false);
			dsdata.pGrabber.SetBufferSamples(true);
			
			mHorizontalMirroring = horizontalMirroring;
			
			// Every loaded movie starts on a cleared texture.
			CleanTextureContents();
		}
		
		private Object GetCom(Guid guid)
		{
			Type t = Type.GetTypeFromCLSID(guid);
			if (t == null)
				throw new System.NotSupportedException("DirectX (8.1 or higher) not installed?");
			
			return Activator.CreateInstance(t);
		}
		
		public Mogre.Vector2 GetMovieDimensions()
		{
			return new Mogre.Vector2(dsdata.videoWidth, dsdata.videoHeight);
		}
		
		public void UnloadMovie()
		{
			// Can be called on an instance with nothing loaded: the null checks skip what is
			// absent, and every field is nulled afterwards.
			if (dsdata.pControl != null)
				dsdata.pControl.Stop();
			if (dsdata.pGrabberF != null)
				Marshal.ReleaseComObject(dsdata.pGrabberF);
			if (dsdata.pGraph != null)
				Marshal.ReleaseComObject(dsdata.pGraph);
			dsdata.pGrabber = null;
			dsdata.pGrabberF = null;
			dsdata.pWindow = null;
			dsdata.pSeeking = null;
			dsdata.pPosition = null;
			dsdata.pControl = null;
			dsdata.pEvent = null;
			dsdata.pGraph = null;
		}
		
		public void PauseMovie()
		{
			if (dsdata.pControl != null)
				dsdata.pControl.Pause();
		}
		
		public void PlayMovie()
		{
			if (dsdata.pControl != null)
				dsdata.pControl.Run();
		}
		
		public void StopMovie()
		{
			if (dsdata.pControl != null) {
				double pos;
				
				int hr;
				// After stopping, the position is moved to the duration, or to +infinity if it
				// cannot be read, so Playing reports false afterwards.
				hr = dsdata.pPosition.get_Duration(out pos);
				if (FAILED(hr))
					pos = double.PositiveInfinity;
				
				dsdata.pControl.Stop();
				
				hr = dsdata.pPosition.put_CurrentPosition(pos);
				if (FAILED(hr))
				    Console.WriteLine("StopMovie failed");
			}
		}
		
		public Mogre.TexturePtr GetMovieTexture()
		{
			return mTexture;
		}
		
		public unsafe void CleanTextureContents()
		{
			uint x, y, pos;
			uint width = mTexture.Width;
			uint height = mTexture.Height;
			
			HardwarePixelBufferSharedPtr pixelBuffer = mTexture.GetBuffer();
			// HBL_DISCARD lets the old contents be thrown away because every pixel is overwritten;
			// the finally block unlocks even if writing throws.
			pixelBuffer.Lock(HardwareBuffer.LockOptions.HBL_DISCARD);
			
			try
			{
				// Get target pixel box
				PixelBox pixelBox = pixelBuffer.CurrentLock;
				byte* pDest = (byte*)pixelBox.data;

				/// Fill in the image data
				x = 0; y = 0;
				while (y<height) {
					// Each pixel is 4 bytes and rowPitch counts pixels, so pos is a byte offset;
					// the first three bytes are set to 0 and the fourth to 255.
					pos = x*4 + y*pixelBox.rowPitch*4;
					pDest[pos+0] = 0;
					pDest[pos+1] = 0;
					pDest[pos+2] = 0;
					pDest[pos+3] = 255;

					x++;
					if( x >= width ) {
						x = 0;
						y++;
					}
				}
			}
			finally
			{
				// Unlock the pixel buffer
				pixelBuffer.Unlock();
			}
		}
		
		public bool Playing
		{
			get
			{
				int hr;
				double pos;
				
				hr = dsdata.pPosition.get_CurrentPosition(out pos);
				if (FAILED(hr))
					return false;
				
				double duration;
				hr = dsdata.pPosition.get_Duration(out duration);
				if (FAILED(hr))
					return false;
				
				// Counts as playing while more than 0.01 seconds remain; a failed query reads as
				// not playing.
				return  pos < duration - 0.01;
			}
		}
		
		int ConnectFilters(DShowNET.IGraphBuilder pGraph, DShowNET.IBaseFilter pFirst, DShowNET.IBaseFilter pSecond)
		{
			DShowNET.IPin pIn;
			// Gets an input pin of the second filter, then tries the first filter's output pins in
			// turn and stops at the first that connects. The last HRESULT is returned, so a
			// failure means the last output pin tried did not connect.
			int hr = DShowNET.DsUtils.GetPin(pSecond, DShowNET.PinDirection.Input, 1, out pIn);
			if (FAILED(hr)) {
				return hr;
			}
			
			DShowNET.IEnumPins pinEnum;
			DShowNET.IPin[] pin = new DShowNET.IPin[1];
			pFirst.EnumPins(out pinEnum);
			int fetched;
			while (pinEnum.Next(1, pin, out fetched) == S_OK) {
				DShowNET.PinDirection dir;
				pin[0].QueryDirection(out dir);
				if (DShowNET.PinDirection.Output == dir) {
					hr = pGraph.Connect(pin[0], pIn);
					if (!FAILED(hr))
						break;
				}
			}
			return hr;
		}
	}
}
