// Stand-in for DirectShow.NET (namespace DShowNET): the structures and enumerations of DirectShow
// and COM that the game uses. Fields it does not read are kept where the native layout needs them.
using System;
using System.Runtime.InteropServices;

namespace DShowNET
{
	/// <summary>
	/// The contexts CoCreateInstance may create an object in.
	/// </summary>
	[Flags]
	public enum CLSCTX
	{
		Inproc = 0x03
	}

	public enum PinDirection
	{
		Input,
		Output
	}

	/// <summary>
	/// AM_MEDIA_TYPE.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class AMMediaType
	{
		public Guid majorType;
		public Guid subType;
		[MarshalAs(UnmanagedType.Bool)]
		public bool fixedSizeSamples;
		[MarshalAs(UnmanagedType.Bool)]
		public bool temporalCompression;
		public int sampleSize;
		public Guid formatType;
		public IntPtr unkPtr;
		public int formatSize;
		public IntPtr formatPtr;
	}

	/// <summary>
	/// VIDEOINFOHEADER, the format block of FormatType.VideoInfo. A struct, since the game reads
	/// it through a pointer to the format block.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct VideoInfoHeader
	{
		public DsRECT SrcRect;
		public DsRECT TargetRect;
		public int BitRate;
		public int BitErrorRate;
		public long AvgTimePerFrame;
		public BitmapInfoHeader BmiHeader;
	}

	/// <summary>
	/// BITMAPINFOHEADER.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	public struct BitmapInfoHeader
	{
		public int Size;
		public int Width;
		public int Height;
		public short Planes;
		public short BitCount;
		public int Compression;
		public int ImageSize;
		public int XPelsPerMeter;
		public int YPelsPerMeter;
		public int ClrUsed;
		public int ClrImportant;
	}

	/// <summary>
	/// RECT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DsRECT
	{
		public int Left;
		public int Top;
		public int Right;
		public int Bottom;
	}
}
