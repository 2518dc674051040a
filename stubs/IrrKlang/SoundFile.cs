// Stand-in for irrKlang.NET (namespace IrrKlang): reads how long a sound file plays, which is all
// the stand-in takes from the file.
using System;
using System.IO;
using System.Text;

namespace IrrKlang
{
	internal static class SoundFile
	{
		/// <summary>
		/// The length in milliseconds of a WAV file (from its format and data chunks) or of an Ogg
		/// Vorbis file (its sample rate and the granule position of its last page). False for any
		/// other file.
		/// </summary>
		internal static bool TryReadLength(string path, out uint milliseconds)
		{
			milliseconds = 0;
			using (FileStream stream = File.OpenRead(path))
			using (BinaryReader reader = new BinaryReader(stream))
			{
				string magic = Tag(reader);
				stream.Position = 0;
				if (magic == "RIFF")
					return TryReadWav(reader, out milliseconds);
				if (magic == "OggS")
					return TryReadOgg(reader, out milliseconds);
				return false;
			}
		}

		private static bool TryReadWav(BinaryReader reader, out uint milliseconds)
		{
			milliseconds = 0;
			Stream stream = reader.BaseStream;
			if (stream.Length < 12)
				return false;
			reader.ReadBytes(8);
			if (Tag(reader) != "WAVE")
				return false;

			uint bytesPerSecond = 0;
			long dataSize = -1;
			while (stream.Length - stream.Position >= 8)
			{
				string id = Tag(reader);
				long size = reader.ReadUInt32();
				long next = stream.Position + size + (size & 1);
				if (id == "fmt " && size >= 12)
				{
					reader.ReadBytes(8);
					bytesPerSecond = reader.ReadUInt32();
				}
				else if (id == "data")
				{
					// A writer that could not seek back leaves the size too large.
					dataSize = Math.Min(size, stream.Length - stream.Position);
				}
				stream.Position = next;
			}
			if (bytesPerSecond == 0 || dataSize < 0)
				return false;
			milliseconds = ToMilliseconds(dataSize, bytesPerSecond);
			return true;
		}

		private static bool TryReadOgg(BinaryReader reader, out uint milliseconds)
		{
			milliseconds = 0;
			Stream stream = reader.BaseStream;
			uint sampleRate = 0;
			int serial = 0;
			long lastGranule = -1;
			bool first = true;
			// Walks the pages: each has a 27-byte header, a segment table and a body.
			while (stream.Length - stream.Position >= 27)
			{
				if (Tag(reader) != "OggS")
					break;
				reader.ReadBytes(2);
				long granule = reader.ReadInt64();
				int pageSerial = reader.ReadInt32();
				reader.ReadBytes(8);
				byte[] segments = reader.ReadBytes(reader.ReadByte());
				int bodySize = 0;
				foreach (byte segment in segments)
					bodySize += segment;

				if (first)
				{
					// The first page holds the identification header: packet type 1, "vorbis",
					// version (4 bytes), channels (1 byte), sample rate (4 bytes).
					byte[] body = reader.ReadBytes(bodySize);
					if (body.Length < 16 || body[0] != 1 || Encoding.ASCII.GetString(body, 1, 6) != "vorbis")
						return false;
					sampleRate = BitConverter.ToUInt32(body, 12);
					serial = pageSerial;
					first = false;
				}
				else
					stream.Position += bodySize;

				// -1 marks a page on which no packet ends.
				if (pageSerial == serial && granule != -1)
					lastGranule = granule;
			}
			if (sampleRate == 0 || lastGranule < 0)
				return false;
			milliseconds = ToMilliseconds(lastGranule, sampleRate);
			return true;
		}

		/// <summary>
		/// uint.MaxValue is irrKlang's "unknown", so a length never reaches it.
		/// </summary>
		private static uint ToMilliseconds(long units, uint unitsPerSecond)
		{
			return (uint)Math.Min(units * 1000 / unitsPerSecond, uint.MaxValue - 1L);
		}

		private static string Tag(BinaryReader reader)
		{
			return Encoding.ASCII.GetString(reader.ReadBytes(4));
		}
	}
}
