/*
 * Turns a GIF stream into Unity textures plus a per-frame lookup of texture, cell rectangle and
 * delay. LoadInternal parses the stream with Loader and chooses a layout: one texture per frame,
 * or atlases of bordered cells, optionally shrunk so the frames fit a texture count. It then
 * composes the frames in order into pixel buffers and queues one buffer per texture.
 * createTextures turns the queued buffers into Texture2D objects. Load runs both steps on the
 * caller's thread; LoadAsync runs LoadInternal on a worker thread and relies on repeated
 * GetCurrentLoadingState calls to create the textures.
 */
using System;
using System.Threading;
using System.IO;
using UnityEngine;
using System.Collections.Generic;

namespace Gif2Textures
{
	public class GifFrames : IDisposable
	{
		public enum LoadingState
		{
			FAILED = 0,
			SUCCEED,
			IDLE,
			IN_PROGRESS
		}

		/// <summary>
		/// LoadInternal reads these once per load. MaxTextureSize caps an atlas side, or a frame
		/// side when shrinking without an atlas. MaxTextureCount matters only when both EnableAtlas
		/// and ShrinkFrameToFitTexture are on.
		/// </summary>
		public class Config
		{
			public bool EnableAtlas = true;
			public int MaxTextureSize = 2048;
			public bool ShrinkFrameToFitTexture = false;
			public int MaxTextureCount = int.MaxValue;
			public bool ExcludeFirstFrameFromAtlas = true;
		}

		/// <summary>
		/// textureIdx stays -1 until the frame is placed; offsetY counts from the cell's bottom row
		/// in Unity's bottom-up texture rows; delay is in seconds.
		/// </summary>
		struct Frame
		{
			public int textureIdx;
			public int offsetX;
			public int offsetY;
			public int width;
			public int height;
			public float delay;
		}

		struct TextureColors
		{
			public int width;
			public int height;
			public Color32[] colors;
		}

		int m_NextIndex = 0;
		LoadingState m_CurrentLoadingState = LoadingState.IDLE;
		List<Texture2D> m_Textures = new List<Texture2D>();
		Frame[] m_Frames;
		/// <summary>
		/// Written by LoadInternal, possibly on a worker thread, and drained by createTextures;
		/// both enqueue and dequeue lock the queue itself.
		/// </summary>
		Queue<TextureColors> m_ColorList = new Queue<TextureColors>();


		int[,] m_TextureSizes;
		int m_FrameWidth;
		int m_FrameHeight;

		Stream m_Stream;
		Config m_Config;
		Thread m_Thread;

		public GifFrames()
		{
		}

		/// <summary>
		/// Play mode needs Destroy and edit mode needs DestroyImmediate; frame records and texture
		/// sizes stay until the next load.
		/// </summary>
		public void Dispose()
		{
			foreach (var tex in m_Textures)
			{
				if (Application.isPlaying)
					UnityEngine.Object.Destroy(tex);
				else
					UnityEngine.Object.DestroyImmediate(tex);
			}
			m_Textures.Clear();
		}

		/// <summary>
		/// A maxAtlasSize of 0 or less turns the atlas off; ExcludeFirstFrameFromAtlas keeps its
		/// default of true.
		/// </summary>
		public LoadingState Load(Stream stream, int maxAtlasSize = 2048)
		{
			var config = new Config();
			config.EnableAtlas = maxAtlasSize > 0;
			config.MaxTextureSize = maxAtlasSize;
			config.ShrinkFrameToFitTexture = false;
			config.MaxTextureCount = int.MaxValue;

			return Load(stream, config);
		}

		void LoadInternal()
		{
			Loader loader = new Loader();

			// The stream reference is dropped once parsing ends, whether it succeeded or failed.
			lock (m_Stream)
			{
				if (loader.Load(m_Stream) == false)
				{
					m_CurrentLoadingState = LoadingState.FAILED;
					m_Stream = null;
					return;
				}
				m_Stream = null;
			}

			var frameCount = loader.GetFrameCount();

			m_FrameWidth = loader.GetFrameWidth();
			m_FrameHeight = loader.GetFrameHeight();

			var frames = m_Frames = new Frame[frameCount];
			for (int i = 0; i < frameCount; ++i)
				frames[i].textureIdx = -1;

			bool enableAtlas;
			bool enableShrink;
			int maxTexSize;
			int maxTexCount;
			bool excludeFirstFrameFromAtlas;
			// The settings are copied here, so edits to the Config object after this point don't
			// change a load that is already running.
			lock (m_Config)
			{
				enableAtlas = m_Config.EnableAtlas;
				enableShrink = m_Config.ShrinkFrameToFitTexture;
				maxTexSize = m_Config.MaxTextureSize;
				maxTexCount = m_Config.MaxTextureCount;
				excludeFirstFrameFromAtlas = m_Config.ExcludeFirstFrameFromAtlas;
			}

			if (maxTexSize <= 0)
			{
				if (enableAtlas)
				{
					Debug.LogWarning("The maxAtlasSize is not greater than 0, so atlas is disabled.");
					enableAtlas = false;
				}
				if (enableShrink)
				{
					Debug.LogWarning("The maxAtlasSize is not greater than 0, so shrinkFrameToFitTexture is disabled.");
					enableShrink = false;
				}
			}

			int textureWidth = m_FrameWidth;
			int textureHeight = m_FrameHeight;
			int textureCount = frameCount;

			// Three sets of sizes: ...PerTexture for texture 0, ...InNextPow2 for the middle
			// textures and ...PerLastTexture for the final one; the defaults mean one frame per
			// texture at frame size.
			int columnsInNextPow2 = 1;
			int rowsInNextPow2 = 1;
			int widthInNextPow2 = textureWidth;
			int heightInNextPow2 = textureHeight;

			int columnsPerTexture = 1;
			int rowsPerTexture = 1;
			int widthPerTexture = textureWidth;
			int heightPerTexture = textureHeight;

			int framesPerLastTexture = 1;
			int rowsPerLastTexture = 1;
			int widthPerLastTexture = textureWidth;
			int heightPerLastTexture = textureHeight;

			// reset texture size
			if (enableAtlas)
			{
				textureWidth = m_FrameWidth + 2;			// consider the 1-pixel border
				textureHeight = m_FrameHeight + 2;

				// Cells per side that fit in maxTexSize, at least 1, so a frame larger than the
				// limit still gets one cell.
				columnsInNextPow2 = Mathf.Max(maxTexSize / textureWidth, 1);
				rowsInNextPow2 = Mathf.Max(maxTexSize / textureHeight, 1);

				int frameCountAsRectangle;
				// Excluding the first frame gives it a texture of its own; only the other frames
				// are packed into grids.
				if (excludeFirstFrameFromAtlas)
				{
					rowsPerTexture = 1;
					columnsPerTexture = 1;
					frameCountAsRectangle = frameCount-1;
				}
				else
				{
					rowsPerTexture = rowsInNextPow2;
					columnsPerTexture = columnsInNextPow2;
					frameCountAsRectangle = frameCount;
				}

				// calculate the texture count before shrink
				textureCount = (((((frameCountAsRectangle+columnsInNextPow2-1) / columnsInNextPow2) + rowsInNextPow2-1) / rowsInNextPow2));

				if (enableShrink && textureCount > maxTexCount)
				{
					// adpat to maxTexCount

					var maxColumnsPerTexture = Mathf.CeilToInt((float)frameCountAsRectangle / maxTexCount);
					float shrinkScaleMax = 0;
					for (int c = 1; c <= maxColumnsPerTexture; c++)
					{
						var r = Mathf.CeilToInt((float)maxColumnsPerTexture / c);
						float shrinkScale;
						if (textureWidth * c > textureHeight * r)
							shrinkScale = (float)(maxTexSize / c - 2) / m_FrameWidth;
						else
							shrinkScale = (float)(maxTexSize / r - 2) / m_FrameHeight;
						if (shrinkScale > shrinkScaleMax)
						{
							shrinkScaleMax = shrinkScale;
							columnsInNextPow2 = c;
							rowsInNextPow2 = r;
							if (!excludeFirstFrameFromAtlas)
							{
								rowsPerTexture = rowsInNextPow2;
								columnsPerTexture = columnsInNextPow2;
							}
						}
					}

					// The cell becomes the scaled frame plus the 2-pixel border.
					textureWidth = Mathf.RoundToInt(m_FrameWidth * shrinkScaleMax) + 2;
					textureHeight = Mathf.RoundToInt(m_FrameHeight * shrinkScaleMax) + 2;

					textureCount = (((((frameCountAsRectangle+columnsInNextPow2-1) / columnsInNextPow2) + rowsInNextPow2-1) / rowsInNextPow2));
				}

				if (excludeFirstFrameFromAtlas)
				{
					textureCount += 1;	// the first frame takes up 1 texture

					widthInNextPow2 = columnsInNextPow2 * textureWidth;
					heightInNextPow2 = rowsInNextPow2 * textureHeight;

					// The first frame fills its own texture exactly, with no border.
					widthPerTexture = textureWidth - 2;
					heightPerTexture = textureHeight - 2;
				}
				else
				{
					widthPerTexture = widthInNextPow2 = columnsInNextPow2 * textureWidth;
					heightPerTexture = heightInNextPow2 = rowsInNextPow2 * textureHeight;
				}

				framesPerLastTexture = columnsInNextPow2;
				rowsPerLastTexture = rowsInNextPow2;
				widthPerLastTexture = widthInNextPow2;
				heightPerLastTexture = heightInNextPow2;

				// The last texture is sized to fit the leftover frames. For each candidate column
				// count r, the loop takes the larger power-of-two side it would need and keeps the
				// smallest of these. Columns and rows are then balanced to fit it. Example: 3
				// leftover 102-pixel cells give 256 at r=2, so 2 columns, 2 rows and a 204×204
				// texture.
				if ((frameCountAsRectangle % (columnsInNextPow2 * rowsInNextPow2)) != 0)
				{
					// shrink the last texture to fit frames
					var residual = frameCountAsRectangle % (columnsInNextPow2 * rowsInNextPow2);
					var maxCols = maxTexSize;
					for (int r = 1; r <= residual; ++r)
					{
						maxCols = Mathf.Min(maxCols, Mathf.Max(Mathf.NextPowerOfTwo(r * textureWidth), Mathf.NextPowerOfTwo(textureHeight * (residual + r-1) / r)));
					}

					framesPerLastTexture = Mathf.Min(residual, Mathf.Max(maxCols / textureWidth, 1));
					rowsPerLastTexture = (residual + framesPerLastTexture-1) / framesPerLastTexture;
					framesPerLastTexture = (residual + rowsPerLastTexture-1) / rowsPerLastTexture;
					widthPerLastTexture = framesPerLastTexture * textureWidth;
					heightPerLastTexture = rowsPerLastTexture * textureHeight;
				}
			}
			else
			{
				if (enableShrink)
				{
					// shrink the width or height to fit maxTexSize
					int shrinkWidth, shrinkHeight;
					if (m_FrameWidth > m_FrameHeight)
					{
						shrinkWidth = maxTexSize;
						shrinkHeight = Mathf.RoundToInt((float)maxTexSize * m_FrameHeight / m_FrameWidth);
					}
					else
					{
						shrinkWidth = Mathf.RoundToInt((float)maxTexSize * m_FrameWidth / m_FrameHeight);
						shrinkHeight = maxTexSize;
					}
					// Only frames larger than maxTexSize are scaled, keeping their aspect ratio;
					// e.g. 4000×1000 at 2048 becomes 2048×512.
					if (m_FrameWidth > maxTexSize || m_FrameHeight > maxTexSize)
					{
						textureWidth = widthInNextPow2 = widthPerTexture = widthPerLastTexture = shrinkWidth;
						textureHeight = heightInNextPow2 = heightPerTexture = heightPerLastTexture = shrinkHeight;
					}
				}
			}

			// Row i holds the width and height of texture i: the first-texture size, then the full
			// grid for the middle textures, then the fitted last size; with one texture only the
			// last size applies.
			m_TextureSizes = new int[textureCount, 2];
			if (textureCount > 1)
			{
				m_TextureSizes[0, 0] = widthPerTexture;
				m_TextureSizes[0, 1] = heightPerTexture;
				for (int i = 1; i < textureCount-1; i++)
				{
					m_TextureSizes[i, 0] = widthInNextPow2;
					m_TextureSizes[i, 1] = heightInNextPow2;
				}
			}
			m_TextureSizes[textureCount-1, 0] = widthPerLastTexture;
			m_TextureSizes[textureCount-1, 1] = heightPerLastTexture;

			int frameIdx = 0;

			if (textureCount > 1)
			{
				// generate textures without last one
				var colors = new Color32[widthPerTexture * heightPerTexture];
				if (enableAtlas)
				{
					for (int i = 0; i < colors.Length; i++)
						colors[i].a = 0;
				}

				for (int r = 0; r < rowsPerTexture; ++r)
				{
					for (int c = 0; c < columnsPerTexture; ++c)
					{
						int offsetX = 0;
						int offsetY = 0;
						int width = textureWidth;
						int height = textureHeight;

						if (enableAtlas)
						{
							// A single-cell first texture puts the frame at the origin with no
							// border offset.
							if (rowsPerTexture != 1 || columnsPerTexture != 1)
							{
								offsetX = c * textureWidth + 1;		// 1-pixel border
								offsetY = r * textureHeight + 1;
							}
							width -= 2;
							height -= 2;
						}

						frames[frameIdx].textureIdx = 0;
						frames[frameIdx].offsetX = offsetX;
						frames[frameIdx].offsetY = offsetY;
						frames[frameIdx].width = width;
						frames[frameIdx].height = height;
						bool isFrameDiffersPrev;
						loader.GetNextFrame(colors, widthPerTexture, heightPerTexture, offsetX, offsetY, width, height, out frames[frameIdx].delay, out isFrameDiffersPrev);
						++frameIdx;
					}
				}

				// Each buffer is queued as soon as it is done, so under LoadAsync earlier textures
				// can be created while later ones are still being drawn.
				lock (m_ColorList)
				{
					TextureColors textureColors;
					textureColors.width = widthPerTexture;
					textureColors.height = heightPerTexture;
					textureColors.colors = colors;
					m_ColorList.Enqueue(textureColors);
				}
				// Middle textures are full grids of columnsInNextPow2×rowsInNextPow2 cells.
				for (int textureIdx = 1; textureIdx < textureCount-1; ++textureIdx)
				{
					colors = new Color32[widthInNextPow2 * heightInNextPow2];
					if (enableAtlas)
					{
						for (int i = 0; i < colors.Length; i++)
							colors[i].a = 0;
					}

					for (int r = 0; r < rowsInNextPow2; ++r)
					{
						for (int c = 0; c < columnsInNextPow2; ++c)
						{
							int offsetX = 0;
							int offsetY = 0;
							int width = textureWidth;
							int height = textureHeight;

							if (enableAtlas)
							{
								offsetX = c * textureWidth + 1;
								offsetY = r * textureHeight + 1;
								width -= 2;
								height -= 2;
							}

							frames[frameIdx].textureIdx = textureIdx;
							frames[frameIdx].offsetX = offsetX;
							frames[frameIdx].offsetY = offsetY;
							frames[frameIdx].width = width;
							frames[frameIdx].height = height;
							bool isFrameDiffersPrev;
							loader.GetNextFrame(colors, widthInNextPow2, heightInNextPow2, offsetX, offsetY, width, height, out frames[frameIdx].delay, out isFrameDiffersPrev);
							++frameIdx;
						}
					}

					lock (m_ColorList)
					{
						TextureColors textureColors;
						textureColors.width = widthInNextPow2;
						textureColors.height = heightInNextPow2;
						textureColors.colors = colors;
						m_ColorList.Enqueue(textureColors);
					}
				}
			}

			// generate last texture
			{
				var colors = new Color32[widthPerLastTexture * heightPerLastTexture];
				if (enableAtlas)
				{
					for (int i = 0; i < colors.Length; i++)
						colors[i].a = 0;
				}

				// Set if any frame placed in this last texture differs from the frame before it;
				// it decides the alpha of the unused cells below.
				bool isFrameDiffersPrev = false;
				for (int r = 0; r < rowsPerLastTexture; ++r)
				{
					int c = 0;
					for (; c < framesPerLastTexture; ++c, ++frameIdx)
					{
						if (frameIdx >= frameCount)
							break;

						int offsetX = 0;
						int offsetY = 0;
						int width = textureWidth;
						int height = textureHeight;

						if (enableAtlas)
						{
							offsetX = c * textureWidth + 1;
							offsetY = r * textureHeight + 1;
							width -= 2;
							height -= 2;
						}

						frames[frameIdx].textureIdx = textureCount-1;
						frames[frameIdx].offsetX = offsetX;
						frames[frameIdx].offsetY = offsetY;
						frames[frameIdx].width = width;
						frames[frameIdx].height = height;
						bool frameDiffersPrev;
						loader.GetNextFrame(colors, widthPerLastTexture, heightPerLastTexture, offsetX, offsetY, width, height, out frames[frameIdx].delay, out frameDiffersPrev);
						isFrameDiffersPrev |= frameDiffersPrev;
					}

					// Once frames run out, cells from column c to the end of this row band, and
					// the whole bands of later rows, get alpha 0 if the picture changed within
					// this texture, or 255 if it didn't.
					if (frameIdx >= frameCount)
					{
						// it will cause visible unused cells in texture, so fill the unused cells with something to prevent border-stretching
						var topRow = r * textureHeight;
						for (int y = topRow; y < topRow + textureHeight; ++y)
						{
							var start = y * widthPerLastTexture;
							for (int x = start + c * textureWidth; x < start + widthPerLastTexture; ++x)
							{
								colors[x].a = (byte)(isFrameDiffersPrev ? 0 : 255);
							}
						}
					}
				}

				lock (m_ColorList)
				{
					TextureColors textureColors;
					textureColors.width = widthPerLastTexture;
					textureColors.height = heightPerLastTexture;
					textureColors.colors = colors;
					m_ColorList.Enqueue(textureColors);
				}
			}

			m_CurrentLoadingState = LoadingState.SUCCEED;
		}

		/// <summary>
		/// Creates textures in queue order, so a texture's position in m_Textures equals the
		/// textureIdx given to its frames; only Load and GetCurrentLoadingState call this, on the
		/// caller's thread.
		/// </summary>
		void createTextures()
		{
			lock (m_ColorList)
			{
				while (m_ColorList.Count > 0)
				{
					var textureColors = m_ColorList.Dequeue();
					var newTexture = new Texture2D(textureColors.width, textureColors.height, TextureFormat.ARGB32, false);
					newTexture.SetPixels32(textureColors.colors);
					newTexture.Apply();
					m_Textures.Add(newTexture);
				}
			}
		}

		/// <summary>
		/// Destroys the earlier textures, then decodes, lays out and creates the textures before
		/// returning SUCCEED or FAILED; a call during a running load is refused.
		/// </summary>
		public LoadingState Load(Stream stream, Config config)
		{
			if (m_CurrentLoadingState == LoadingState.IN_PROGRESS)
			{
				Debug.LogWarning("Please don't call Load or LoadAsync again when the previous loading is still in progress.");
				return LoadingState.IN_PROGRESS;
			}

			m_CurrentLoadingState = LoadingState.IN_PROGRESS;

			Dispose();

			m_Stream = stream;
			m_Config = config;
			m_NextIndex = 0;
			LoadInternal();
			
			createTextures();

			return m_CurrentLoadingState;
		}

		/// <summary>
		/// Returns at once; textures appear only as the caller polls GetCurrentLoadingState.
		/// </summary>
		public void LoadAsync(Stream stream, Config config)
		{
			if (m_CurrentLoadingState == LoadingState.IN_PROGRESS)
			{
				Debug.LogWarning("Please don't call Load or LoadAsync again when the previous loading is still in progress.");
				return;
			}

			m_CurrentLoadingState = LoadingState.IN_PROGRESS;

			Dispose();

			m_Stream = stream;
			m_Config = config;
			m_NextIndex = 0;
			m_Thread = new Thread(LoadInternal);
			m_Thread.Start();
		}

		/// <summary>
		/// The worker sets SUCCEED only after queuing its last buffer, so a SUCCEED poll still
		/// drains whatever remains in the queue.
		/// </summary>
		public LoadingState GetCurrentLoadingState()
		{
			switch (m_CurrentLoadingState)
			{
			case LoadingState.SUCCEED:
				if (m_Thread != null)
					m_Thread = null;
				if (m_ColorList.Count > 0)
					createTextures();
				break;
			case LoadingState.IN_PROGRESS:
				createTextures();
				break;
			case LoadingState.FAILED:
				break;
			}
			return m_CurrentLoadingState;
		}

		public Config GetCurrentLoadingCongif()
		{
			return m_Config;
		}

		public int GetFrameCount()
		{
			if (m_Frames == null)
				return 0;
			return m_Frames.Length;
		}

		public int GetFrameWidth()
		{
			return m_FrameWidth;
		}

		public int GetFrameHeight()
		{
			return m_FrameHeight;
		}

		public bool GetFrameTexture(int frameIndex, out Texture2D texture, out int offsetX, out int offsetY, out int width, out int height)
		{
			if (m_Frames != null && 0 <= frameIndex && frameIndex < m_Frames.Length && m_Textures != null && m_Frames[frameIndex].textureIdx >= 0 && m_Frames[frameIndex].textureIdx < m_Textures.Count)
			{
				texture = m_Textures[m_Frames[frameIndex].textureIdx];
				offsetX = m_Frames[frameIndex].offsetX;
				offsetY = m_Frames[frameIndex].offsetY;
				width = m_Frames[frameIndex].width;
				height = m_Frames[frameIndex].height;
				return true;
			}
			texture = null;
			offsetX = 0;
			offsetY = 0;
			width = 0;
			height = 0;
			return false;
		}

		public bool GetFrameDelay(int frameIndex, out float delay)
		{
			if (m_Frames != null && 0 <= frameIndex && frameIndex < m_Frames.Length)
			{
				delay = m_Frames[frameIndex].delay;
				return true;
			}
			delay = float.MaxValue;
			return false;
		}

		/// <summary>
		/// Counts the leading frames whose texture exists; frames get textures in increasing order,
		/// so this tracks progress during an asynchronous load.
		/// </summary>
		public int GetLoadedFrameCount()
		{
			int index = 0;
			if (m_Frames != null)
			{
				for (; index < m_Frames.Length; ++index)
				{
					if (m_Frames[index].textureIdx < 0 || m_Frames[index].textureIdx >= m_Textures.Count)
						break;
				}
			}
			return index;
		}

		/// <summary>
		/// Wraps to frame 0 after the last frame; if the texture for the current frame isn't
		/// created yet, it returns false without advancing.
		/// </summary>
		public bool GetNextFrame(out Texture2D texture, out int offsetX, out int offsetY, out int width, out int height, out float delay)
		{
			if (GetFrameTexture(m_NextIndex, out texture, out offsetX, out offsetY, out width, out height))
			{
				GetFrameDelay(m_NextIndex, out delay);
				m_NextIndex = (m_NextIndex + 1) % m_Frames.Length;
				return true;
			}

			delay = float.MaxValue;
			return false;
		}

		public void Restart()
		{
			m_NextIndex = 0;
		}

		public int GetTextureCount()
		{
			if (m_TextureSizes == null)
				return 0;
			return m_TextureSizes.GetLength(0);
		}

		public Texture[] GetLoadedTextures()
		{
			return m_Textures.ToArray();
		}

		public int[,] GetTextureSizes()
		{
			return m_TextureSizes;
		}
	}
}
