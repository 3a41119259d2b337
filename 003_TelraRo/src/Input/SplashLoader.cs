namespace Input
{
	using System;
	using System.Linq;
	using System.IO;
	using System.IO.Compression;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;
	using global::App.Strings;
	using TelraRo.App.Overlay;

	/// <summary>
	/// Decodes the bundled splash animation on a background thread: a header, a delta-coded sample grid and, per
	/// frame, a JPEG colour image and a PNG alpha image that are merged into one frozen bitmap ahead of playback.
	/// </summary>
	internal sealed class SplashLoader : IDisposable
	{
		private const string res = "pack://application:,,,/Assets/splash_r6.bin";
		// How many frames past the latest requested one to keep decoded.
		private const int ahead = 30;

		private readonly TaskCompletionSource<bool> _loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
		private readonly SemaphoreSlim _wake = new(0);
		private volatile bool _dispose;
		private volatile int _latest;
		private BitmapSource[] _atlas = [];

		public int FrameRate { get; private set; } = 60;
		public int FrameCount { get; private set; }
		public Rect Viewport { get; private set; }
		public ushort[] SampleData { get; private set; } = [];
		public int GridWidth { get; private set; }
		public int GridHeight { get; private set; }
		public bool Failed { get; private set; }
		public Task<bool> LoadCompletion => _loaded.Task;

		/// <summary>
		/// Fire and forget: decodes the bundled stream on a background thread.
		/// </summary>
		public void StartLoading()
		{
			new Thread(Load) { IsBackground = true, Name = StringTable.StringAt319() }.Start();
		}

		public void Dispose()
		{
			_dispose = true;
			_atlas = [];
			SampleData = [];
			try
			{
				_wake.Release(); // wakes a decoder waiting for playback to catch up
			}
			catch
			{
			}
		}

		/// <summary>
		/// Frame <paramref name="i"/> for playback, or the nearest decoded one before it while it is still being
		/// decoded; null before any. Asking for a frame lets the decoder run up to ahead frames past it.
		/// </summary>
		public ImageSource GetFrame(int i)
		{
			if (i > _latest)
			{
				_latest = i;
				_wake.Release();
			}

			BitmapSource[] atlas = _atlas;
			for (int k = Math.Min(i, atlas.Length - 1); k >= 0; k--)
			{
				if (Volatile.Read(ref atlas[k]) is { } frame)
				{
					return frame;
				}
			}

			return null;
		}

		private void Load()
		{
			try
			{
				byte[] data;
				using (Stream s = System.Windows.Application.GetResourceStream(new(res)).Stream)
				using (MemoryStream ms = new())
				{
					s.CopyTo(ms);
					data = ms.ToArray();
				}

				using BinaryReader reader = new(new MemoryStream(data, false));
				// Magic and format version 2 are checked before any field is trusted.
				if (new string(reader.ReadChars(4)) != StringTable.StringAt321() || reader.ReadInt32() != 2)
				{
					throw new InvalidDataException(StringTable.StringAt322());
				}

				int rate = reader.ReadInt32();
				int frames = reader.ReadInt32();
				int viewX = reader.ReadInt32();
				int viewY = reader.ReadInt32();
				int viewW = reader.ReadInt32();
				int viewH = reader.ReadInt32();
				int cw = reader.ReadInt32();
				int ch = reader.ReadInt32();
				int cprLen = reader.ReadInt32();
				// Fewer than two frames or grid cells per side is treated as corrupt.
				if (frames < 2 || cw < 2 || ch < 2)
				{
					throw new InvalidDataException(StringTable.StringAt323());
				}

				// One grid of ch rows per frame, three values per column.
				ushort[] cells = Decode(data, (int) reader.BaseStream.Position, cprLen, frames * ch, cw * 3);
				// Decode used its own stream, so the reader is moved past the compressed block by
				// hand.
				reader.BaseStream.Position += cprLen;

				(int, int, int, int)[] tiers = new (int, int, int, int)[frames];
				// Only offsets are recorded here; images are decoded later, which lets the index
				// finish before any bitmap work.
				for (int k = 0; k < frames; k++)
				{
					int mapLen = reader.ReadInt32();
					int mapAt = (int) reader.BaseStream.Position;
					reader.BaseStream.Position += mapLen;
					int depthLen = reader.ReadInt32();
					tiers[k] = (mapAt, mapLen, (int) reader.BaseStream.Position, depthLen);
					reader.BaseStream.Position += depthLen;
				}

				// Published only once every field above is known good; any earlier exit leaves them at their
				// declared defaults.
				FrameRate = rate;
				FrameCount = frames;
				Viewport = new(viewX, viewY, viewW, viewH);
				SampleData = cells;
				GridWidth = cw;
				GridHeight = ch;

				// Allocated up front and filled frame by frame.
				BitmapSource[] tierSources = new BitmapSource[frames];
				_atlas = tierSources;
				for (int k = 0; k < frames; k++)
				{
					if (_dispose)
					{
						break;
					}

					// Throttles decoding to at most ahead frames past _latest; the 50 ms timeout
					// rechecks _dispose even without a Release.
					while (!_dispose && k > _latest + ahead)
					{
						_wake.Wait(50);
					}

					if (_dispose)
					{
						break;
					}

					// The JPEG is the colour, the PNG the alpha.
					BitmapSource map = Blend(Bitmap(data, tiers[k].Item1, tiers[k].Item2, true), Bitmap(data, tiers[k].Item3, tiers[k].Item4, false));
					// Volatile write so a reader on another thread sees a fully built frozen
					// bitmap or null, never a partial slot.
					Volatile.Write(ref tierSources[k], map);
					// Completion is signalled once the first buffer of frames is ready (all of
					// them when there are fewer than ahead), not at the end.
					if (k == Math.Min(frames, ahead) - 1)
					{
						_loaded.TrySetResult(true);
					}
				}

				// No effect if already completed above; otherwise reports false when disposal
				// stopped decoding early.
				_loaded.TrySetResult(!_dispose);
			}
			catch (Exception e)
			{
				Failed = true;
				_atlas = [];
				Logger.WriteLog(StringTable.StringAt324() + e.Message);
				_loaded.TrySetResult(false);
			}
		}

		/// <summary>
		/// Inflates the sample grid into a buffer of exactly <paramref name="rows"/> × <paramref name="cols"/>
		/// values, undoing the per-row delta coding.
		/// </summary>
		private static ushort[] Decode(byte[] packed, int at, int len, int rows, int cols)
		{
			byte[] bytes = new byte[rows * cols * 2];
			using (ZLibStream z = new(new MemoryStream(packed, at, len, false), CompressionMode.Decompress))
			{
				// ReadExactly throws when the stream is shorter than the grid, which Load reports
				// as a failed load.
				z.ReadExactly(bytes);
			}

			ushort[] cells = new ushort[rows * cols];
			for (int r = 0, i = 0; r < rows; r++)
			{
				// Delta coding restarts on each row.
				int up = 0;
				for (int c = 0; c < cols; c++, i++)
				{
					// Each little-endian pair is a signed step added to the running value; the sum
					// is clamped to 0…4095 per cell.
					up += (short) (bytes[2 * i] | bytes[2 * i + 1] << 8);
					cells[i] = (ushort) Math.Clamp(up, 0, 4095);
				}
			}

			return cells;
		}

		private static BitmapSource Blend(BitmapSource map, BitmapSource depth)
		{
			int w = map.PixelWidth;
			int h = map.PixelHeight;
			if (depth.PixelWidth != w || depth.PixelHeight != h)
			{
				throw new InvalidDataException(StringTable.StringAt325());
			}

			byte[] rgb = new byte[w * h * 4];
			byte[] a = new byte[w * h];
			new FormatConvertedBitmap(map, PixelFormats.Bgra32, null, 0).CopyPixels(rgb, w * 4, 0);
			new FormatConvertedBitmap(depth, PixelFormats.Gray8, null, 0).CopyPixels(a, w, 0);
			for (int i = 0; i < a.Length; i++)
			{
				// Byte 3 of each Bgra32 pixel is alpha; the grey level of the PNG becomes it.
				rgb[4 * i + 3] = a[i];
			}

			// Frozen so the UI thread may read a bitmap made on the loader thread.
			BitmapSource s = BitmapSource.Create(w, h, map.DpiX, map.DpiY, PixelFormats.Bgra32, null, rgb, w * 4);
			s.Freeze();
			return s;
		}

		private static BitmapSource Bitmap(byte[] data, int at, int len, bool jpg)
		{
			using MemoryStream ms = new(data, at, len, false);
			BitmapDecoder d = jpg
				? new JpegBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
				: new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
			BitmapFrame f = d.Frames[0];
			f.Freeze(); // frozen so the frame can be used from other threads
			return f;
		}
	}
}
