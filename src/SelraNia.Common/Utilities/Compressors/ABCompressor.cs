/*
 * A single shared GZip compressor: Compress and Decompress turn whole byte arrays into GZip data
 * and back, and IsCompressed inspects the leading bytes.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace SelraNia.Common.Utilities.Compressors
{
	/// <summary>Compresses stored data (attachments) with GZip; IsCompressed tells by the GZip header.</summary>
	public sealed class ABCompressor
	{
		private static readonly ABCompressor instance = new ABCompressor();

		private ABCompressor()
		{
		}

		public static ABCompressor Instance
		{
			get { return instance; }
		}

		public bool IsCompressed(byte[] data)
		{
			// Checks the GZip magic bytes 1F 8B and the deflate method byte 08; arrays shorter
			// than three bytes count as not compressed.
			return data != null && data.Length > 2 && data[0] == 0x1F && data[1] == 0x8B && data[2] == 0x08;
		}

		public byte[] Compress(byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			using (MemoryStream output = new MemoryStream())
			{
				// With leaveOpen true, output stays usable after the GZip stream is disposed, and
				// that disposal writes the GZip footer, so ToArray must come after this inner
				// block.
				using (GZipStream zip = new GZipStream(output, CompressionMode.Compress, true))
				{
					zip.Write(data, 0, data.Length);
				}
				return output.ToArray();
			}
		}

		public byte[] Decompress(byte[] data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			using (MemoryStream input = new MemoryStream(data))
			using (GZipStream zip = new GZipStream(input, CompressionMode.Decompress))
			using (MemoryStream output = new MemoryStream())
			{
				zip.CopyTo(output);
				return output.ToArray();
			}
		}
	}
}
