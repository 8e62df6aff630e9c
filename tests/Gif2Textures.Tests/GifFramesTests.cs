using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Gif2Textures;
using UnityEngine;
using Xunit;

public class GifFramesTests
{
	// frames.gif: 5 frames of 10 x 6, delays 0.1 s to 0.5 s, frame i's top three rows in Colors[i] and the rest black
	const string Black = "000000ff", Red = "ff0000ff", Green = "00ff00ff", Blue = "0000ffff", Yellow = "ffff00ff", Clear = "00000000";
	static readonly string[] Colors = { Red, Green, Blue, Yellow, "ff00ffff" };

	/// <summary>
	/// Only ReadByte waits on the gate.
	/// </summary>
	class GatedStream : MemoryStream
	{
		/// <summary>
		/// The event starts unset, and once Set it stays set, so every later read goes through.
		/// </summary>
		public ManualResetEventSlim Gate = new ManualResetEventSlim();

		public GatedStream(byte[] bytes) : base(bytes)
		{
		}

		public override int ReadByte()
		{
			Gate.Wait();
			return base.ReadByte();
		}
	}

	static byte[] Read(string name)
	{
		return File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name));
	}

	static Stream Open(string name)
	{
		return new MemoryStream(Read(name));
	}

	static GifFrames.LoadingState Wait(GifFrames gif)
	{
		// This polls every millisecond with no timeout, so a load that stays IN_PROGRESS hangs the
		// test.
		while (gif.GetCurrentLoadingState() == GifFrames.LoadingState.IN_PROGRESS)
			Thread.Sleep(1);
		return gif.GetCurrentLoadingState();
	}

	// checks frame i's rectangle in its texture against expected(x, y), y = 0 being the GIF's top row
	static Texture2D AssertFrame(GifFrames gif, int i, int width, int height, Func<int, int, string> expected)
	{
		Texture2D texture;
		int offsetX, offsetY, frameWidth, frameHeight;
		Assert.True(gif.GetFrameTexture(i, out texture, out offsetX, out offsetY, out frameWidth, out frameHeight));
		Assert.Equal((width, height), (frameWidth, frameHeight));
		// The texture's width is the row stride, taken from column 0 of its row in
		// GetTextureSizes.
		var textureWidth = gif.GetTextureSizes()[Array.IndexOf(gif.GetLoadedTextures(), texture), 0];
		var pixels = texture.GetPixels32();
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				// The rectangle's rows are flipped. For a 10 x 6 frame at offsetY 1 in a 24-wide
				// texture, y = 0 reads row 1 + 6 - 1 - 0 = 6, at index 6 * 24 + offsetX + x.
				var c = pixels[(offsetY + height - 1 - y) * textureWidth + offsetX + x];
				Assert.Equal(expected(x, y), $"{c.r:x2}{c.g:x2}{c.b:x2}{c.a:x2}");
			}
		}
		return texture;
	}

	static void AssertFramesGif(GifFrames gif, int width, int height)
	{
		Assert.Equal(5, gif.GetFrameCount());
		for (int i = 0; i < 5; i++)
			AssertFrame(gif, i, width, height, (x, y) => y * 6 / height < 3 ? Colors[i] : Black);
	}

	[Fact]
	public void LoadsIntoAtlases()
	{
		var gif = new GifFrames();
		Assert.Equal(GifFrames.LoadingState.SUCCEED, gif.Load(Open("frames.gif")));
		AssertFramesGif(gif, 10, 6);
		for (int i = 1; i < 5; i++)
		{
			Texture2D texture;
			int offsetX, offsetY, width, height;
			gif.GetFrameTexture(i, out texture, out offsetX, out offsetY, out width, out height);
			// Texture 0 holds frame 0 alone, and frames 1 to 4 share texture 1.
			Assert.Same(gif.GetLoadedTextures()[1], texture);
			// Each frame sits one pixel inside a 12 x 8 cell, which is 10 x 6 plus a margin. The
			// 24 x 16 atlas seen in InspectsALoad holds a 2 x 2 grid of them.
			Assert.Equal((1, 1), (offsetX % 12, offsetY % 8));
		}
	}

	[Fact]
	public void LoadsOneTexturePerFrame()
	{
		var gif = new GifFrames();
		// A size of 0 gives every frame its own texture.
		Assert.Equal(GifFrames.LoadingState.SUCCEED, gif.Load(Open("frames.gif"), 0));
		AssertFramesGif(gif, 10, 6);
		Assert.Equal(5, gif.GetLoadedTextures().Length);
	}

	[Fact]
	public void LoadsWithConfig()
	{
		var gif = new GifFrames();
		gif.Load(Open("frames.gif"), new GifFrames.Config { ExcludeFirstFrameFromAtlas = false });
		AssertFramesGif(gif, 10, 6);
		Assert.Equal(1, gif.GetTextureCount());

		// Fitting five frames into one 16 x 16 texture leaves them at 5 x 3.
		gif.Load(Open("frames.gif"), new GifFrames.Config { MaxTextureSize = 16, ShrinkFrameToFitTexture = true, MaxTextureCount = 1, ExcludeFirstFrameFromAtlas = false });
		AssertFramesGif(gif, 5, 3);
		Assert.Equal(1, gif.GetTextureCount());

		// Without an atlas, a 5-pixel limit shrinks each 10 x 6 frame to 5 x 3, keeping its aspect
		// ratio.
		gif.Load(Open("frames.gif"), new GifFrames.Config { EnableAtlas = false, MaxTextureSize = 5, ShrinkFrameToFitTexture = true });
		AssertFramesGif(gif, 5, 3);
		Assert.Equal(5, gif.GetTextureCount());
	}

	[Fact]
	public void LoadsOnAThread()
	{
		var gif = new GifFrames();
		var stream = new GatedStream(Read("frames.gif"));
		// LoadAsync returns at once, and the gate keeps the loader blocked, so nothing has loaded
		// yet.
		gif.LoadAsync(stream, new GifFrames.Config());
		Assert.Equal(GifFrames.LoadingState.IN_PROGRESS, gif.GetCurrentLoadingState());
		Assert.Equal(0, gif.GetLoadedFrameCount());
		stream.Gate.Set();
		Assert.Equal(GifFrames.LoadingState.SUCCEED, Wait(gif));
		Assert.Equal(5, gif.GetLoadedFrameCount());
		AssertFramesGif(gif, 10, 6);
	}

	[Fact]
	public void PlaysFramesInOrderWithDelays()
	{
		var gif = new GifFrames();
		gif.Load(Open("frames.gif"));
		Texture2D texture, frameTexture;
		int offsetX, offsetY, width, height, frameOffsetX, frameOffsetY, frameWidth, frameHeight;
		float delay;
		// Seven calls over five frames check the wrap: calls 5 and 6 give frames 0 and 1, so call
		// 6 gets delay (6 % 5 + 1) / 10 = 0.2.
		for (int i = 0; i < 7; i++)
		{
			Assert.True(gif.GetNextFrame(out texture, out offsetX, out offsetY, out width, out height, out delay));
			gif.GetFrameTexture(i % 5, out frameTexture, out frameOffsetX, out frameOffsetY, out frameWidth, out frameHeight);
			Assert.Equal((frameTexture, frameOffsetX, frameOffsetY, frameWidth, frameHeight), (texture, offsetX, offsetY, width, height));
			Assert.Equal((i % 5 + 1) / 10f, delay);
		}
		// After Restart, playback begins again at frame 0, whose delay is 0.1.
		gif.Restart();
		gif.GetNextFrame(out texture, out offsetX, out offsetY, out width, out height, out delay);
		Assert.Equal(0.1f, delay);
		// GetFrameDelay reads by index without moving playback.
		Assert.True(gif.GetFrameDelay(3, out delay));
		Assert.Equal(0.4f, delay);
	}

	[Fact]
	public void InspectsALoad()
	{
		var gif = new GifFrames();
		var config = new GifFrames.Config();
		gif.Load(Open("frames.gif"), config);
		Assert.Equal((5, 10, 6), (gif.GetFrameCount(), gif.GetFrameWidth(), gif.GetFrameHeight()));
		// Frame 0 gets a 10 x 6 texture of its own, and the 24 x 16 texture is the atlas.
		Assert.Equal(new[,] { { 10, 6 }, { 24, 16 } }, gif.GetTextureSizes());
		Assert.Equal(2, gif.GetTextureCount());
		Assert.Equal(2, gif.GetLoadedTextures().Length);
		Assert.Same(config, gif.GetCurrentLoadingCongif());
	}

	[Fact]
	public void DisposeDestroysTextures()
	{
		var gif = new GifFrames();
		gif.Load(Open("frames.gif"));
		var textures = gif.GetLoadedTextures();
		gif.Dispose();
		Assert.Empty(gif.GetLoadedTextures());
		Assert.All(textures, texture => Assert.True(texture == null));
	}

	[Fact]
	public void RefusesWhatItCannotLoad()
	{
		var gif = new GifFrames();
		var notGif = Encoding.ASCII.GetBytes("GIF? not at all");
		Assert.Equal(GifFrames.LoadingState.FAILED, gif.Load(new MemoryStream(notGif)));
		gif.LoadAsync(new MemoryStream(notGif), new GifFrames.Config());
		Assert.Equal(GifFrames.LoadingState.FAILED, Wait(gif));

		var stream = new GatedStream(Read("frames.gif"));
		var log = new StringWriter();
		var error = Console.Error;
		Console.SetError(log);
		gif.LoadAsync(stream, new GifFrames.Config());
		// While the gated load runs, a synchronous Load returns IN_PROGRESS, and the LoadAsync
		// after it changes nothing either. Each one logs a warning counted below.
		Assert.Equal(GifFrames.LoadingState.IN_PROGRESS, gif.Load(Open("compose.gif")));
		gif.LoadAsync(Open("compose.gif"), new GifFrames.Config());
		Console.SetError(error);
		stream.Gate.Set();
		Assert.Equal(GifFrames.LoadingState.SUCCEED, Wait(gif));
		// The frames.gif result shows that neither compose.gif load replaced the running one.
		AssertFramesGif(gif, 10, 6);
		// Split yields one more piece than there are matches, so two warnings give three pieces.
		Assert.Equal(2, log.ToString().Split("still in progress").Length - 1);
	}

	// compose.gif, 8 x 8: red all over and kept; a blue square at 0,0 restored after; a green one at 4,4 cleared after;
	// then yellow at 3,3 and 3,4 beside transparent pixels at 4,3 and 4,4. Every frame after the first has its own colour table.
	[Fact]
	public void ComposesFramesByDisposalAndTransparency()
	{
		var gif = new GifFrames();
		// One texture per frame, so each composed frame can be checked whole.
		gif.Load(Open("compose.gif"), 0);
		AssertFrame(gif, 0, 8, 8, (x, y) => Red);
		AssertFrame(gif, 1, 8, 8, (x, y) => x < 4 && y < 4 ? Blue : Red);
		AssertFrame(gif, 2, 8, 8, (x, y) => x >= 4 && y >= 4 ? Green : Red);
		// The transparent pixel at 4,3 shows the red that is kept, and the one at 4,4 shows frame
		// 2's cleared area.
		AssertFrame(gif, 3, 8, 8, (x, y) => x == 3 && (y == 3 || y == 4) ? Yellow : x >= 4 && y >= 4 ? Clear : Red);
	}

	// noise.gif: 96 x 96, interlaced, 256 colours, so its LZW codes reach 12 bits and the table is cleared
	[Fact]
	public void DecodesInterlacedImage()
	{
		var gif = new GifFrames();
		gif.Load(Open("noise.gif"), 0);
		AssertFrame(gif, 0, 96, 96, (x, y) =>
		{
			// For example, x = 1 and y = 1 give v = 151, so the expected colour is 97f368ff.
			int v = (x * 37 + y * 101 + x * y * 13) & 255;
			return $"{v:x2}{(v * 5) & 255:x2}{255 - v:x2}ff";
		});
	}

	// each frame of frames17.gif (100 x 60) and wide.gif (2100 x 100) is one colour
	static void AssertEveryFrameHasATexture(GifFrames gif, int frameCount, int width, int height)
	{
		Assert.Equal(frameCount, gif.GetFrameCount());
		var used = new HashSet<Texture>();
		for (int i = 0; i < frameCount; i++)
			used.Add(AssertFrame(gif, i, width, height, (x, y) => $"{i * 15:x2}80{255 - i * 15:x2}ff"));
		// Every texture holds at least one frame, so none is empty.
		Assert.Equal(gif.GetTextureCount(), used.Count);
		Assert.Equal(gif.GetTextureCount(), gif.GetLoadedTextures().Length);
	}

	[Fact]
	public void ShrinksToMaxTextureCountWithoutEmptyTextures()
	{
		var gif = new GifFrames();
		Assert.Equal(GifFrames.LoadingState.SUCCEED, gif.Load(Open("frames17.gif"), new GifFrames.Config { MaxTextureSize = 128, ShrinkFrameToFitTexture = true, MaxTextureCount = 4, ExcludeFirstFrameFromAtlas = false }));
		// Seventeen 100 x 60 frames end up at 62 x 37 within four 128-pixel textures.
		AssertEveryFrameHasATexture(gif, 17, 62, 37);
	}

	[Fact]
	public void PacksFrameWiderThanAtlas()
	{
		var gif = new GifFrames();
		Assert.Equal(GifFrames.LoadingState.SUCCEED, gif.Load(Open("wide.gif")));
		// A 2100-wide frame exceeds the 2048 default, yet it keeps its full size.
		AssertEveryFrameHasATexture(gif, 2, 2100, 100);
	}
}
