// Stand-in for Unity's Texture, Texture2D, TextureFormat, FilterMode and TextureWrapMode, written from the
// project's callers: a blank placeholder with a size, which keeps the image bytes it is given.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, ETC_RGB4 = 34, ETC2_RGBA8 = 47 }

	public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

	public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

	/// <summary>A texture: a name and a size; nothing is drawn.</summary>
	public class Texture : Object
	{
		internal int m_Width;
		internal int m_Height;
		FilterMode m_FilterMode = FilterMode.Bilinear;
		TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;

		public virtual int width
		{
			get { return m_Width; }
			set { m_Width = value; }
		}

		public virtual int height
		{
			get { return m_Height; }
			set { m_Height = value; }
		}

		public FilterMode filterMode
		{
			get { return m_FilterMode; }
			set { m_FilterMode = value; }
		}

		public TextureWrapMode wrapMode
		{
			get { return m_WrapMode; }
			set { m_WrapMode = value; }
		}
	}

	/// <summary>A 2D texture. LoadImage reads the size from a PNG or JPEG header and keeps the bytes.</summary>
	public class Texture2D : Texture
	{
		TextureFormat m_Format = TextureFormat.RGBA32;
		bool m_MipChain = true;
		byte[] m_ImageData;

		protected Texture2D() : this(2, 2) { }

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
		{
			m_Width = width;
			m_Height = height;
			m_Format = textureFormat;
			m_MipChain = mipChain;
		}

		public TextureFormat format { get { return m_Format; } }

		public int mipmapCount { get { return m_MipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(m_Width, m_Height)), 2)) : 1; } }

		/// <summary>The encoded image last given to LoadImage (null if none).</summary>
		public byte[] imageData { get { return m_ImageData; } }

		/// <summary>Takes the size of a PNG or JPEG image and keeps its bytes; false (and unchanged) for other data.</summary>
		public bool LoadImage(byte[] data) { return LoadImage(data, false); }

		public bool LoadImage(byte[] data, bool markNonReadable)
		{
			int w, h;
			if (data == null || !ReadImageSize(data, out w, out h))
				return false;
			m_Width = w;
			m_Height = h;
			m_ImageData = (byte[])data.Clone();
			return true;
		}

		public void Apply() { }

		public void Apply(bool updateMipmaps) { }

		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

		/// <summary>The PNG bytes last loaded, or a blank PNG of the texture's size.</summary>
		public byte[] EncodeToPNG()
		{
			if (m_ImageData != null && IsPng(m_ImageData))
				return (byte[])m_ImageData.Clone();
			return BlankPng(Math.Max(1, m_Width), Math.Max(1, m_Height));
		}

		// ---- Image headers ---------------------------------------------------------------------------

		static bool IsPng(byte[] d)
		{
			return d.Length >= 24 && d[0] == 0x89 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G';
		}

		internal static bool ReadImageSize(byte[] d, out int width, out int height)
		{
			width = height = 0;
			if (IsPng(d))
			{
				// The IHDR chunk comes first: width and height are big-endian at bytes 16 and 20.
				width = BigEndian(d, 16, 4);
				height = BigEndian(d, 20, 4);
				return width > 0 && height > 0;
			}
			if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8)
			{
				// JPEG: walk the segments to the first start-of-frame marker.
				int i = 2;
				while (i + 4 <= d.Length)
				{
					if (d[i] != 0xFF)
					{
						i++;
						continue;
					}
					int marker = d[i + 1];
					if (marker == 0xFF)
					{
						i++;
						continue;
					}
					if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7))
					{
						i += 2;
						continue;
					}
					int length = BigEndian(d, i + 2, 2);
					bool startOfFrame = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
					if (startOfFrame && i + 9 <= d.Length)
					{
						height = BigEndian(d, i + 5, 2);
						width = BigEndian(d, i + 7, 2);
						return width > 0 && height > 0;
					}
					if (marker == 0xD9 || marker == 0xDA || length < 2)
						return false;
					i += 2 + length;
				}
			}
			return false;
		}

		static int BigEndian(byte[] d, int at, int count)
		{
			int v = 0;
			for (int i = 0; i < count; i++)
				v = (v << 8) | d[at + i];
			return v;
		}

		static byte[] BlankPng(int width, int height)
		{
			var raw = new byte[height * (1 + width * 4)];
			byte[] compressed;
			using (var ms = new MemoryStream())
			{
				using (var z = new ZLibStream(ms, CompressionLevel.Fastest, true))
					z.Write(raw, 0, raw.Length);
				compressed = ms.ToArray();
			}
			using (var png = new MemoryStream())
			{
				png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
				var header = new byte[13];
				WriteBigEndian(header, 0, width);
				WriteBigEndian(header, 4, height);
				header[8] = 8;
				header[9] = 6;
				Chunk(png, "IHDR", header);
				Chunk(png, "IDAT", compressed);
				Chunk(png, "IEND", new byte[0]);
				return png.ToArray();
			}
		}

		static void WriteBigEndian(byte[] d, int at, int v)
		{
			d[at] = (byte)(v >> 24);
			d[at + 1] = (byte)(v >> 16);
			d[at + 2] = (byte)(v >> 8);
			d[at + 3] = (byte)v;
		}

		static void Chunk(Stream s, string type, byte[] data)
		{
			var head = new byte[8];
			WriteBigEndian(head, 0, data.Length);
			for (int i = 0; i < 4; i++)
				head[4 + i] = (byte)type[i];
			s.Write(head, 0, 8);
			s.Write(data, 0, data.Length);
			uint crc = 0xFFFFFFFF;
			for (int i = 4; i < 8; i++)
				crc = Crc(crc, head[i]);
			foreach (var b in data)
				crc = Crc(crc, b);
			var tail = new byte[4];
			WriteBigEndian(tail, 0, (int)(crc ^ 0xFFFFFFFF));
			s.Write(tail, 0, 4);
		}

		static uint Crc(uint crc, byte b)
		{
			crc ^= b;
			for (int k = 0; k < 8; k++)
				crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
			return crc;
		}
	}
}
