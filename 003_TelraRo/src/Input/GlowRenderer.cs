using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Input;

/// <summary>
/// Upscales a low-resolution glow clip to the window's device-pixel size with bilinear filtering
/// and a fixed dither pattern. Source samples are three ushort channels per pixel, and the channel
/// values are scaled so that a shift by 12 brings them down to one byte.
/// </summary>
internal sealed class GlowRenderer
{
	private readonly ushort[] sourcePixels;

	private readonly int frameCount;

	private readonly int sourceWidth;

	private readonly int sourceHeight;

	private readonly int outputWidth;

	private readonly int outputHeight;

	private readonly int[] columnIndexes;

	private readonly int[] columnWeightValues;

	private readonly int[] rowIndexes;

	private readonly int[] rowWeightValues;

	private readonly byte[] blendFractions;

	private int[] frontBuffer;

	private int[] backBuffer;

	private int currentFrame = -1;

	private Task<int> prefetch;

	private readonly WriteableBitmap bitmap;

	public WriteableBitmap Bitmap() => this.bitmap;

	public GlowRenderer(ushort[] pixels, int frames, int width, int height, Size size, DpiScale dpi)
	{
		this.sourcePixels = pixels;
		this.frameCount = frames;
		this.sourceWidth = width;
		this.sourceHeight = height;
		// The output size is in device pixels, so the glow stays sharp at high DPI. For example,
		// 640 at a 1.5 scale gives 960. Each side is at least 1.
		this.outputWidth = Math.Max(1, (int)Math.Round(size.Width * dpi.DpiScaleX));
		this.outputHeight = Math.Max(1, (int)Math.Round(size.Height * dpi.DpiScaleY));
		(int[], int[]) tuple = BuildAxisMap(this.outputWidth, width);
		this.columnIndexes = tuple.Item1;
		this.columnWeightValues = tuple.Item2;
		for (int i = 0; i < this.outputWidth; i++)
		{
			// Turns column numbers into element offsets in a row of three-channel pixels, so
			// render code can index directly.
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
				// Sets a fixed per-pixel fraction from 0 to 255, which later becomes the dither
				// added below one output step. Because it never changes between frames, the dither
				// does not flicker.
				double num = 0.06711056 * (double)k + 0.00583715 * (double)j;
				num = 52.9829189 * (num - Math.Floor(num));
				this.blendFractions[j * this.outputWidth + k] = (byte)((num - Math.Floor(num)) * 256.0);
			}
		}
		this.frontBuffer = new int[this.outputWidth * this.outputHeight];
		this.backBuffer = new int[this.outputWidth * this.outputHeight];
		// Bgr32 matches the packing in RenderFrame, with red in bits 16 to 23 and blue in the low
		// byte.
		this.bitmap = new WriteableBitmap(this.outputWidth, this.outputHeight, 96.0 * dpi.DpiScaleX, 96.0 * dpi.DpiScaleY, PixelFormats.Bgr32, null);
	}

	public void SeekFrame(int frame)
	{
		// Out-of-range frame numbers are clamped. Seeking the frame already shown does nothing.
		frame = Math.Clamp(frame, 0, this.frameCount - 1);
		if (frame == this.currentFrame)
		{
			return;
		}
		this.currentFrame = frame;
		int num = -1;
		if (this.prefetch != null)
		{
			try
			{
				// This blocks until the prefetch finishes, so no background task is still writing
				// a buffer when the buffers are swapped or reused. A failed prefetch leaves num at
				// -1, and the frame is then rendered here.
				num = this.prefetch.Result;
			}
			catch
			{
			}
			this.prefetch = null;
		}
		if (num == frame)
		{
			// The prefetch has already rendered this frame into the back buffer, so swapping is
			// enough.
			int[] array = this.backBuffer;
			this.backBuffer = this.frontBuffer;
			this.frontBuffer = array;
		}
		else
		{
			this.RenderFrame(frame, this.frontBuffer);
		}
		this.Bitmap().WritePixels(new Int32Rect(0, 0, this.outputWidth, this.outputHeight), this.frontBuffer, this.outputWidth * 4, 0);
		if (frame + 1 < this.frameCount)
		{
			// The target is captured before the task starts. The next seek waits for this task
			// before touching either buffer.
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
		// Splits the rows into bands, with at most one band per row. Band edges come from integer
		// division, so every row is covered exactly once.
		int workerCount = Math.Min(outputRows, Environment.ProcessorCount * 4);
		Parallel.For(0, workerCount, delegate(int band)
		{
			Span<int> span = stackalloc int[sourceStride + 3];
			int num3 = band * outputRows / workerCount;
			int num4 = (band + 1) * outputRows / workerCount;
			for (int i = num3; i < num4; i++)
			{
				int num5 = sourceBase + this.rowIndexes[i] * sourceStride;
				int num6 = num5 + sourceStride;
				int num7 = this.rowWeightValues[i];
				for (int j = 0; j < sourceStride; j++)
				{
					// First pass interpolates between two source rows into a row buffer scaled by
					// 256. The weight ranges from 0 to 256.
					span[j] = this.sourcePixels[num5 + j] * (256 - num7) + this.sourcePixels[num6 + j] * num7;
				}
				Span<int> span2 = destination.AsSpan(i * outputColumns, outputColumns);
				Span<byte> span3 = this.blendFractions.AsSpan(i * outputColumns, outputColumns);
				for (int k = 0; k < span2.Length; k++)
				{
					int num8 = this.columnIndexes[k];
					int num9 = this.columnWeightValues[k];
					// The dither is shifted left by 4, so it ranges up to 4080 and stays below one
					// step of the final shift by 12.
					int num10 = span3[k] << 4;
					int num11 = BlendChannel(span[num8], span[num8 + 3], num9, num10);
					int num12 = BlendChannel(span[num8 + 1], span[num8 + 4], num9, num10);
					int num13 = BlendChannel(span[num8 + 2], span[num8 + 5], num9, num10);
					span2[k] = (num11 << 16) | (num12 << 8) | num13;
				}
			}
		});
	}

	/// <summary>
	/// The whole sum is shifted, because + binds tighter than &gt;&gt;. The result is capped at 255
	/// in case the dither rounds a full-scale value up.
	/// </summary>
	private static int BlendChannel(int from, int to, int weight, int dither)
	{
		return Math.Min(255, from + ((to - from) * weight >> 8) + dither >> 12);
	}

	/// <summary>
	/// Maps output samples to source samples with centres aligned. It returns the left index and a
	/// weight from 0 to 256. For example, with 4 outputs over 2 sources the weights are 0, 64, 192
	/// and 256, all on index 0.
	/// </summary>
	private static (int[], int[]) BuildAxisMap(int length, int sourceLength)
	{
		int[] array = new int[length];
		int[] item = new int[length];
		for (int i = 0; i < length; i++)
		{
			double num = Math.Clamp(((double)i + 0.5) * (double)sourceLength / (double)length - 0.5, 0.0, sourceLength - 1);
			// The index is capped so that index + 1 always exists. This requires sourceLength to
			// be at least 2.
			int num2 = Math.Min((int)num, sourceLength - 2);
			array[i] = num2;
			item[i] = (int)Math.Round((num - (double)num2) * 256.0);
		}
		return (array, item);
	}
}
