// Stand-in for DirectShow.NET (namespace DShowNET): the DirectShow COM interfaces the movie texture
// uses. Only the methods the game calls are declared, so their vtable slots are not those of the
// real interfaces: these declarations let the game compile; there is no DirectShow here to call.
using System;
using System.Runtime.InteropServices;

namespace DShowNET
{
	[ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGraphBuilder
	{
		[PreserveSig]
		int AddFilter([In] IBaseFilter pFilter, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);

		[PreserveSig]
		int Connect([In] IPin ppinOut, [In] IPin ppinIn);

		[PreserveSig]
		int RenderFile([In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile, [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);
	}

	[ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IMediaControl
	{
		[PreserveSig]
		int Run();

		[PreserveSig]
		int Pause();

		[PreserveSig]
		int Stop();
	}

	/// <summary>
	/// Empty here, whereas the real IMediaEvent declares GetEvent, WaitForCompletion and other
	/// event methods.
	/// </summary>
	[ComImport, Guid("56a868b6-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IMediaEvent
	{
	}

	/// <summary>
	/// Empty here, whereas the real IMediaSeeking declares GetDuration, SetPositions and other
	/// seeking methods.
	/// </summary>
	[ComImport, Guid("36b73880-c2c8-11cf-8b46-00805f6cef60"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMediaSeeking
	{
	}

	/// <summary>
	/// Positions and durations in seconds.
	/// </summary>
	[ComImport, Guid("56a868b2-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IMediaPosition
	{
		[PreserveSig]
		int get_Duration(out double pLength);

		[PreserveSig]
		int put_CurrentPosition(double llTime);

		[PreserveSig]
		int get_CurrentPosition(out double pllTime);
	}

	[ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IBaseFilter
	{
		[PreserveSig]
		int EnumPins(out IEnumPins ppEnum);
	}

	[ComImport, Guid("6b652fff-11fe-4fce-92ad-0266b5d7c78f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISampleGrabber
	{
		[PreserveSig]
		int SetOneShot([In, MarshalAs(UnmanagedType.Bool)] bool OneShot);

		[PreserveSig]
		int SetMediaType([In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pmt);

		[PreserveSig]
		int GetConnectedMediaType([Out, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pmt);

		[PreserveSig]
		int SetBufferSamples([In, MarshalAs(UnmanagedType.Bool)] bool BufferThem);
	}

	[ComImport, Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IVideoWindow
	{
		[PreserveSig]
		int put_AutoShow(int AutoShow);
	}

	[ComImport, Guid("56a86891-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IPin
	{
		[PreserveSig]
		int QueryDirection(out PinDirection pPinDir);
	}

	[ComImport, Guid("56a86892-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IEnumPins
	{
		[PreserveSig]
		int Next([In] int cPins, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] ppPins, out int pcFetched);
	}
}
