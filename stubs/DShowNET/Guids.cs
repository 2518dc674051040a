// Stand-in for DirectShow.NET (namespace DShowNET): the class, media type and format GUIDs the
// movie texture uses.
using System;

namespace DShowNET
{
	public class Clsid
	{
		public static readonly Guid FilterGraph = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");
		public static readonly Guid SampleGrabber = new Guid("c1f400a0-3f08-11d3-9f0b-006008039e37");
	}

	public class MediaType
	{
		public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
	}

	public class MediaSubType
	{
		public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
	}

	public class FormatType
	{
		public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
	}
}
