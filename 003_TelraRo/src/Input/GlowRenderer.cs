/*
 * Scales one frame of a stacked RGB sample grid up to a device-pixel bitmap, using bilinear
 * filtering and per-pixel dithering. The constructor precomputes three things: a source sample
 * index and a 0–256 weight for each output column and row, and a fixed dither byte for each output
 * pixel. SeekFrame renders the frame into an int buffer and copies it into the bitmap. It then
 * starts a background render of the following frame into a second buffer, so a later seek to that
 * frame only swaps the two buffers.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Input;

internal sealed class GlowRenderer
{
	/// <summary>
	/// Three ushort channels per sample; frames follow one another, each sourceWidth × sourceHeight
	/// samples.
	/// </summary>
	private readonly ushort[] sourcePixels;

	private readonly int frameCount;

	private readonly int sourceWidth;

	private readonly int sourceHeight;

	private readonly int outputWidth;

	private readonly int outputHeight;

	/// <summary>
	/// Offsets into a row of interleaved channels (sample index × 3), so column + 3 is the next
	/// sample's first channel.
	/// </summary>
	private readonly int[] columnIndexes;

	private readonly int[] columnWeightValues;

	private readonly int[] rowIndexes;

	private readonly int[] rowWeightValues;

	/// <summary>
	/// One byte per output pixel, built once, so every frame gets the same dither pattern.
	/// </summary>
	private readonly byte[] blendFractions;

	private int[] frontBuffer;

	private int[] backBuffer;

	/// <summary>
	/// Starts at -1 so the first seek always renders.
	/// </summary>
	private int currentFrame = -1;

	/// <summary>
	/// Renders the next frame into the back buffer and yields that frame's number.
	/// </summary>
	private Task<int> prefetch;

	private readonly WriteableBitmap bitmap;

	public WriteableBitmap Bitmap() => this.bitmap;

	public GlowRenderer(ushort[] pixels, int frames, int width, int height, Size size, DpiScale dpi)
	{
		this.sourcePixels = pixels;
		this.frameCount = frames;
		this.sourceWidth = width;
		this.sourceHeight = height;
		// Output size in device pixels, at least 1 on each axis; for example, 640 wide at scale
		// 1.5 gives 960.
		this.outputWidth = Math.Max(1, (int)Math.Round(size.Width * dpi.DpiScaleX));
		this.outputHeight = Math.Max(1, (int)Math.Round(size.Height * dpi.DpiScaleY));
		(int[], int[]) tuple = BuildAxisMap(this.outputWidth, width);
		this.columnIndexes = tuple.Item1;
		this.columnWeightValues = tuple.Item2;
		for (int i = 0; i < this.outputWidth; i++)
		{
			this.columnIndexes[i] *= 3;
		}
		tuple = BuildAxisMap(this.outputHeight, height);
		this.rowIndexes = tuple.Item1;
		this.rowWeightValues = tuple.Item2;
		this.blendFractions = new byte[this.outputWidth * this.outputHeight];
		for (int j = 0; j < this.outputHeight; j++)
		{
			for (int k = 0; k < this.outputWidth; k++)
			{
				// Takes the fractional part of a linear function of position, scales it, and takes
				// the fraction again, giving a value in [0, 1) that becomes 0–255.
				double noise = 0.06711056 * k + 0.00583715 * j;
				noise = 52.9829189 * (noise - Math.Floor(noise));
				this.blendFractions[j * this.outputWidth + k] = (byte)((noise - Math.Floor(noise)) * 256.0);
			}
		}
		this.frontBuffer = new int[this.outputWidth * this.outputHeight];
		this.backBuffer = new int[this.outputWidth * this.outputHeight];
		// The bitmap's DPI matches the scale, so it lays out at the requested size in
		// device-independent units.
		this.bitmap = new WriteableBitmap(this.outputWidth, this.outputHeight, 96.0 * dpi.DpiScaleX, 96.0 * dpi.DpiScaleY, PixelFormats.Bgr32, null);
	}

	public void SeekFrame(int frame)
	{
		frame = Math.Clamp(frame, 0, this.frameCount - 1);
		if (frame == this.currentFrame)
		{
			return;
		}
		this.currentFrame = frame;
		int prefetched = -1;
		if (this.prefetch != null)
		{
			try
			{
				// This blocks until the prefetch finishes, so no background task is still writing
				// a buffer when the buffers are swapped or reused. A failed prefetch leaves prefetched at
				// -1, and the frame is then rendered here.
				prefetched = this.prefetch.Result;
			}
			catch
			{
			}
			this.prefetch = null;
		}
		// A prefetch can be reused only if it rendered exactly this frame; otherwise its buffer is
		// simply rendered over later.
		if (prefetched == frame)
		{
			int[] array = this.backBuffer;
			this.backBuffer = this.frontBuffer;
			this.frontBuffer = array;
		}
		else
		{
			this.RenderFrame(frame, this.frontBuffer);
		}
		// Stride is four bytes per Bgr32 pixel.
		this.Bitmap().WritePixels(new Int32Rect(0, 0, this.outputWidth, this.outputHeight), this.frontBuffer, this.outputWidth * 4, 0);
		if (frame + 1 < this.frameCount)
		{
			// The buffer is captured now, because the fields swap on later seeks.
			int[] target = this.backBuffer;
			this.prefetch = Task.Run(() =>
			{
				this.RenderFrame(frame + 1, target);
				return frame + 1;
			});
		}
	}

	private void RenderFrame(int frame, int[] destination)
	{
		int sourceStride = this.sourceWidth * 3;
		int sourceBase = frame * this.sourceHeight * sourceStride;
		int outputColumns = this.outputWidth;
		int outputRows = this.outputHeight;
		// At most one band per output row; for example, 10 rows in 4 bands split as 0–2, 2–5, 5–7,
		// 7–10.
		int workerCount = Math.Min(outputRows, Environment.ProcessorCount * 4);
		Parallel.For(0, workerCount, delegate(int band)
		{
			Span<int> rowBuffer = stackalloc int[sourceStride + 3];
			int firstRow = band * outputRows / workerCount;
			int endRow = (band + 1) * outputRows / workerCount;
			for (int i = firstRow; i < endRow; i++)
			{
				int upperRow = sourceBase + this.rowIndexes[i] * sourceStride;
				int lowerRow = upperRow + sourceStride;
				int rowWeight = this.rowWeightValues[i];
				for (int j = 0; j < sourceStride; j++)
				{
					// Vertical blend of two source rows; the values carry an extra factor of 256
					// from the weights.
					rowBuffer[j] = this.sourcePixels[upperRow + j] * (256 - rowWeight) + this.sourcePixels[lowerRow + j] * rowWeight;
				}
				Span<int> outputRow = destination.AsSpan(i * outputColumns, outputColumns);
				Span<byte> fractions = this.blendFractions.AsSpan(i * outputColumns, outputColumns);
				for (int k = 0; k < outputRow.Length; k++)
				{
					int column = this.columnIndexes[k];
					int columnWeight = this.columnWeightValues[k];
					// Dither of 0–4080, just under one output step of 4096, added before the
					// shift.
					int dither = fractions[k] << 4;
					int red = BlendChannel(rowBuffer[column], rowBuffer[column + 3], columnWeight, dither);
					int green = BlendChannel(rowBuffer[column + 1], rowBuffer[column + 4], columnWeight, dither);
					int blue = BlendChannel(rowBuffer[column + 2], rowBuffer[column + 5], columnWeight, dither);
					// Packed as 0x00RRGGBB, the byte order Bgr32 uses on little-endian; the first
					// channel of each sample becomes red.
					outputRow[k] = (red << 16) | (green << 8) | blue;
				}
			}
		});
	}

	private static int BlendChannel(int from, int to, int weight, int dither)
	{
		// The shift by 12 removes the 256 weight scale and divides by 16, so a sample of 4080 maps
		// to 255; brighter samples saturate at 255.
		return Math.Min(255, from + ((to - from) * weight >> 8) + dither >> 12);
	}

	private static (int[], int[]) BuildAxisMap(int length, int sourceLength)
	{
		int[] indexes = new int[length];
		int[] weights = new int[length];
		for (int i = 0; i < length; i++)
		{
			// Maps output pixel centres onto source sample centres; for example, 4 outputs over 2
			// samples give -0.25→0, 0.25, 0.75, 1.25→1.
			double position = Math.Clamp((i + 0.5) * sourceLength / length - 0.5, 0.0, sourceLength - 1);
			// Capped at sourceLength − 2 so that index + 1 is a neighbour within the row; the last
			// position in the example gets index 0.
			int index = Math.Min((int)position, sourceLength - 2);
			indexes[i] = index;
			// Share of the next sample on a 0–256 scale; the example gives 0, 64, 192 and 256.
			weights[i] = (int)Math.Round((position - index) * 256.0);
		}
		return (indexes, weights);
	}
}
