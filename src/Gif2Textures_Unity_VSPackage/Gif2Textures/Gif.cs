using System.Runtime.CompilerServices;
using UnityEngine;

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
	public byte[] ColorMap;
	public byte[] ImageData;
}
