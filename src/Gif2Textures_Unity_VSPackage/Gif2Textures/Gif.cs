/*
 * Parses a GIF stream into a list of decoded images, then composes them one at a time onto a
 * full-screen canvas, the way an animation player shows them. Load reads the header and the global
 * palette, then walks the blocks. A graphic control extension fills a pending GifImageDesc. The
 * next image descriptor completes that record with its rectangle, its palette and its LZW-decoded
 * pixel indices, deinterlaced when flagged. GetNextFrame draws each stored image in order over the
 * shared canvas, scales the canvas into the caller's buffer, reports whether the picture changed,
 * and then applies the image's disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Load casts the 3-bit disposal field straight to this enum, so codes 4 to 7 become unnamed
/// values; GetNextFrame acts only on RESTORE and BACKGND and leaves the canvas as drawn for every
/// other value.
/// </summary>
internal enum DisposalMethod {
	NONE,
	LEAVE,	/* Leave image in place. */
	BACKGND,  /* Set area too background color. */
	RESTORE	/* Restore to previous, no picture */
};

internal struct GifImageDesc {
	public int Delay;
	public DisposalMethod Dispose;
	public int Transparent;  /* transparent color index, -1 if none */
	public int Left, Top, Width, Height;	/* Current image dimensions. */
	/// <summary>
	/// Always 768 bytes, and zero past the real table size, so any index byte in ImageData reads
	/// inside the array.
	/// </summary>
	public byte[] ColorMap;
	public byte[] ImageData;
}

// Decodes a GIF (87a or 89a) and composes its frames as viewers show them.
internal class Loader
{
	int m_Width, m_Height;
	List<GifImageDesc> m_Images = new List<GifImageDesc>();
	Color32[] m_Canvas, m_Prev;
	/// <summary>
	/// Only ever advances, so GetNextFrame must be called in image order, and at most GetFrameCount
	/// times.
	/// </summary>
	int m_NextIndex;

	public bool Load(Stream stream)
	{
		try
		{
			var header = Encoding.ASCII.GetString(ReadBytes(stream, 6));
			if (header != "GIF87a" && header != "GIF89a")
				return false;
			m_Width = ReadShort(stream);
			m_Height = ReadShort(stream);
			int flags = ReadByte(stream);
			ReadBytes(stream, 2);	// background color and aspect ratio
			var globalColorMap = (flags & 0x80) != 0 ? ReadColorMap(stream, flags) : new byte[768];
			// A control extension applies to the next image block only; Transparent starts at -1
			// so an image without an extension draws every pixel.
			var desc = new GifImageDesc { Transparent = -1 };
			for (int block = ReadByte(stream); block != 0x3B; block = ReadByte(stream))
			{
				if (block == 0x21)
				{
					int label = ReadByte(stream);
					var data = ReadSubBlocks(stream);
					if (label == 0xF9 && data.Length >= 4)
					{
						// graphic control extension
						desc.Dispose = (DisposalMethod)((data[0] >> 2) & 7);
						desc.Delay = data[1] | (data[2] << 8);
						desc.Transparent = (data[0] & 1) != 0 ? data[3] : -1;
					}
				}
				else if (block == 0x2C)
				{
					desc.Left = ReadShort(stream);
					desc.Top = ReadShort(stream);
					desc.Width = ReadShort(stream);
					desc.Height = ReadShort(stream);
					flags = ReadByte(stream);
					desc.ColorMap = (flags & 0x80) != 0 ? ReadColorMap(stream, flags) : globalColorMap;
					int codeSize = ReadByte(stream);
					// The byte before the sub-blocks is the LZW minimum code size; Decode returns
					// exactly Width*Height bytes, left zero where the data runs short.
					desc.ImageData = Decode(ReadSubBlocks(stream), codeSize, desc.Width * desc.Height);
					if ((flags & 0x40) != 0)
						desc.ImageData = Deinterlace(desc.ImageData, desc.Width, desc.Height);
					m_Images.Add(desc);
					desc = new GifImageDesc { Transparent = -1 };
				}
				else
					break;
			}
		}
		catch (EndOfStreamException)
		{
			// a truncated GIF keeps the images read whole
		}
		m_Canvas = new Color32[m_Width * m_Height];
		m_Prev = new Color32[m_Width * m_Height];
		return m_Images.Count > 0;
	}

	public int GetFrameCount()
	{
		return m_Images.Count;
	}

	public int GetFrameWidth()
	{
		return m_Width;
	}

	public int GetFrameHeight()
	{
		return m_Height;
	}

	public void GetNextFrame(Color32[] colors, int textureWidth, int textureHeight, int offsetX, int offsetY, int width, int height, out float delay, out bool isFrameDiffersPrev)
	{
		var image = m_Images[m_NextIndex++];
		// RESTORE needs the canvas as it was before this image; the copy is put back after the
		// frame has been written out.
		var before = image.Dispose == DisposalMethod.RESTORE ? (Color32[])m_Canvas.Clone() : null;
		int right = Math.Min(image.Left + image.Width, m_Width), bottom = Math.Min(image.Top + image.Height, m_Height);
		for (int y = image.Top; y < bottom; ++y)
		{
			for (int x = image.Left; x < right; ++x)
			{
				int index = image.ImageData[(y - image.Top) * image.Width + x - image.Left];
				if (index != image.Transparent)
					m_Canvas[y * m_Width + x] = new Color32(image.ColorMap[index * 3], image.ColorMap[index * 3 + 1], image.ColorMap[index * 3 + 2], 255);
			}
		}

		// Unity's textures count rows from the bottom
		for (int y = 0; y < height; ++y)
		{
			// Nearest-neighbour scaling: output row y reads canvas row y*m_Height/height, e.g. a
			// 100-row canvas into 50 rows reads rows 0, 2, 4 and so on; columns are picked the
			// same way.
			int row = (y * m_Height / height) * m_Width;
			// Canvas row 0 lands on buffer row offsetY+height-1, so colors must hold at least
			// (offsetY+height)*textureWidth entries.
			int start = (offsetY + height - 1 - y) * textureWidth + offsetX;
			for (int x = 0; x < width; ++x)
				colors[start + x] = m_Canvas[row + x * m_Width / width];
		}

		isFrameDiffersPrev = false;
		// Stops at the first differing pixel; m_Prev starts all zero, so on the first call any
		// opaque pixel counts as a change.
		for (int i = 0; i < m_Canvas.Length && !isFrameDiffersPrev; ++i)
			isFrameDiffersPrev = m_Canvas[i].r != m_Prev[i].r || m_Canvas[i].g != m_Prev[i].g || m_Canvas[i].b != m_Prev[i].b || m_Canvas[i].a != m_Prev[i].a;
		Array.Copy(m_Canvas, m_Prev, m_Canvas.Length);
		delay = image.Delay / 100f;

		if (image.Dispose == DisposalMethod.RESTORE)
			m_Canvas = before;
		else if (image.Dispose == DisposalMethod.BACKGND)
		{
			// Clears the clipped rectangle to Color32 zero, which is transparent black.
			for (int y = image.Top; y < bottom; ++y)
				Array.Clear(m_Canvas, y * m_Width + image.Left, Math.Max(right - image.Left, 0));
		}
	}

	/// <summary>
	/// Codes are read least-significant bit first across byte boundaries; dictionary strings are
	/// stored as prefix chains plus a last byte, and they are unwound onto a stack in reverse.
	/// </summary>
	static byte[] Decode(byte[] data, int minCodeSize, int pixelCount)
	{
		var pixels = new byte[pixelCount];
		var prefix = new int[4096];
		var suffix = new byte[4096];
		var stack = new byte[4097];
		// With minCodeSize 8, clear is 256, end-of-information is 257, the first free code is 258,
		// and codes start 9 bits wide.
		int clear = 1 << minCodeSize, codeSize = minCodeSize + 1, next = clear + 2;
		int prev = -1, bits = 0, buffer = 0, pos = 0, count = 0;
		byte first = 0;
		for (int i = 0; i < clear; ++i)
			suffix[i] = (byte)i;
		while (count < pixelCount)
		{
			// Running out of data ends decoding and keeps the pixels produced so far.
			for (; bits < codeSize; bits += 8)
			{
				if (pos >= data.Length)
					return pixels;
				buffer |= data[pos++] << bits;
			}
			int code = buffer & ((1 << codeSize) - 1), c = code, top = 0;
			buffer >>= codeSize;
			bits -= codeSize;
			if (code == clear)
			{
				codeSize = minCodeSize + 1;
				next = clear + 2;
				prev = -1;
				continue;
			}
			if (code == clear + 1)
				break;
			// The encoder has just started defining this code; first is pushed before the chain
			// because the stack empties in reverse.
			if (code >= next && prev >= 0)
			{
				// the code being defined: previous string and its first byte
				stack[top++] = first;
				c = prev;
			}
			for (; c >= clear; c = prefix[c])
				stack[top++] = suffix[c];
			first = suffix[c];
			stack[top++] = first;
			if (prev >= 0 && next < 4096)
			{
				prefix[next] = prev;
				suffix[next] = first;
				// Width grows as next reaches a power of two, e.g. 9 to 10 bits at 512, and never
				// beyond 12; at 4096 entries the table stops growing until a clear code.
				if (++next == 1 << codeSize && codeSize < 12)
					++codeSize;
			}
			prev = code;
			while (top > 0 && count < pixelCount)
				pixels[count++] = stack[--top];
		}
		return pixels;
	}

	/// <summary>
	/// Stored rows arrive in four passes: every 8th row from 0, every 8th from 4, every 4th from 2,
	/// then every 2nd from 1.
	/// </summary>
	static byte[] Deinterlace(byte[] pixels, int width, int height)
	{
		var rows = new byte[pixels.Length];
		int row = 0;
		for (int pass = 0; pass < 4; ++pass)
		{
			for (int y = pass == 0 ? 0 : 8 >> pass; y < height; y += pass == 0 ? 8 : 16 >> pass)
				Array.Copy(pixels, width * row++, rows, width * y, width);
		}
		return rows;
	}

	static byte[] ReadColorMap(Stream stream, int flags)
	{
		var colorMap = new byte[768];	// room for every index
		// The table has 2^(size+1) RGB entries, e.g. a size field of 1 gives 12 bytes for 4
		// colours and 7 gives all 768.
		var table = ReadBytes(stream, 3 << ((flags & 7) + 1));
		Array.Copy(table, colorMap, table.Length);
		return colorMap;
	}

	static byte[] ReadSubBlocks(Stream stream)
	{
		var data = new MemoryStream();
		for (int size = ReadByte(stream); size > 0; size = ReadByte(stream))
			data.Write(ReadBytes(stream, size), 0, size);
		return data.ToArray();
	}

	static int ReadShort(Stream stream)
	{
		return ReadByte(stream) | (ReadByte(stream) << 8);
	}

	static int ReadByte(Stream stream)
	{
		int value = stream.ReadByte();
		if (value < 0)
			throw new EndOfStreamException();
		return value;
	}

	static byte[] ReadBytes(Stream stream, int count)
	{
		var bytes = new byte[count];
		for (int i = 0; i < count; ++i)
			bytes[i] = (byte)ReadByte(stream);
		return bytes;
	}
}
