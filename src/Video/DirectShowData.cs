namespace Ceville.Video
{
	/// <summary>
	/// The DirectShow objects of one loaded movie and its size in pixels. All interfaces are
	/// views of the same filter graph, except the two grabber fields, which are its Sample Grabber.
	/// </summary>
	internal class DirectShowData
	{
		public DShowNET.IGraphBuilder pGraph;
		public DShowNET.IMediaControl pControl;
		public DShowNET.IMediaEvent pEvent;
		public DShowNET.IMediaSeeking pSeeking;
		public DShowNET.IMediaPosition pPosition;
		public DShowNET.IBaseFilter pGrabberF;
		public DShowNET.ISampleGrabber pGrabber;
		public DShowNET.IVideoWindow pWindow;
		public int videoWidth, videoHeight;
	}
}
