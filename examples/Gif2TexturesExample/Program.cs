// Loads the GIF named on the command line into textures and prints where each frame lies.
// Usage: Gif2TexturesExample FILE.gif [maxAtlasSize]
using System;
using System.IO;
using Gif2Textures;
using UnityEngine;

class Program
{
	/// <summary>
	/// Prints each frame's texture and rectangle; args[0] is the GIF path and the optional args[1]
	/// is parsed as the size passed to Load, 2048 when absent.
	/// </summary>
	static int Main(string[] args)
	{
		var gif = new GifFrames();
		using (var stream = File.OpenRead(args[0]))
		{
			// Any state but SUCCEED is reported as not a GIF, including IN_PROGRESS.
			if (gif.Load(stream, args.Length > 1 ? int.Parse(args[1]) : 2048) != GifFrames.LoadingState.SUCCEED)
			{
				Console.WriteLine("Not a GIF: " + args[0]);
				return 1;
			}
		}

		Console.WriteLine($"{gif.GetFrameCount()} frames of {gif.GetFrameWidth()} x {gif.GetFrameHeight()}");
		// The array has one row per texture: column 0 is the width and column 1 the height.
		var sizes = gif.GetTextureSizes();
		for (int i = 0; i < gif.GetTextureCount(); i++)
			Console.WriteLine($"texture {i}: {sizes[i, 0]} x {sizes[i, 1]}");

		var textures = gif.GetLoadedTextures();
		Texture2D texture;
		int offsetX, offsetY, width, height;
		float delay;
		for (int i = 0; i < gif.GetFrameCount(); i++)
		{
			// GetNextFrame steps through the frames in order from frame 0, so this loop prints
			// each frame once.
			gif.GetNextFrame(out texture, out offsetX, out offsetY, out width, out height, out delay);
			// IndexOf maps the frame's texture back to its row in the sizes printed above.
			Console.WriteLine($"frame {i}: texture {Array.IndexOf(textures, texture)}, at {offsetX}, {offsetY}, {width} x {height}, delay {delay} s");
		}
		gif.Dispose();
		return 0;
	}
}
