// Stand-in for the WinRT imaging the app calls (Windows.Graphics.Imaging, Windows.Storage.Streams and
// the .NET stream bridge): decoding and JPEG encoding are handed on to SkiaSharp. Only the members called.
using System.Runtime.InteropServices;
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        Stream Stream { get; }
        void Seek(ulong position);
    }

    public class InMemoryRandomAccessStream : IRandomAccessStream
    {
        public InMemoryRandomAccessStream() : this(new MemoryStream()) { }
        internal InMemoryRandomAccessStream(Stream stream) => Stream = stream;
        public Stream Stream { get; }
        public void Seek(ulong position) => Stream.Position = (long)position;
        public void Dispose() => Stream.Dispose();
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        public static IRandomAccessStream AsRandomAccessStream(this Stream stream) => new InMemoryRandomAccessStream(stream);
        public static Stream AsStreamForRead(this IRandomAccessStream stream) => stream.Stream;
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Straight, Ignore }
    public enum ExifOrientationMode { RespectExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }

    public sealed class BitmapTransform;

    public sealed class PixelDataProvider(byte[] pixels)
    {
        public byte[] DetachPixelData() => pixels;
    }

    public sealed class BitmapDecoder
    {
        private readonly SKBitmap bitmap;
        private BitmapDecoder(SKBitmap bitmap) => this.bitmap = bitmap;

        /// <summary>
        /// These are the stored sizes, because SKBitmap.Decode applies no EXIF orientation; WinRT's
        /// oriented sizes follow the EXIF rotation.
        /// </summary>
        public uint OrientedPixelWidth => (uint)bitmap.Width;
        public uint OrientedPixelHeight => (uint)bitmap.Height;

        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream) =>
            Task.FromResult(new BitmapDecoder(SKBitmap.Decode(stream.Stream)
                ?? throw new InvalidOperationException("Formato de imagem não reconhecido.")));

        /// <summary>
        /// The transform, EXIF mode and colour mode are ignored, so the pixels are never rotated,
        /// scaled or cropped as WinRT would do with them.
        /// </summary>
        public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat format, BitmapAlphaMode alphaMode,
            BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            var info = new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, AlphaType(alphaMode));
            var pixels = new byte[info.BytesSize];
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                bitmap.PeekPixels().ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes);
            }
            finally
            {
                handle.Free();
            }
            return Task.FromResult(new PixelDataProvider(pixels));
        }

        internal static SKAlphaType AlphaType(BitmapAlphaMode mode) => mode switch
        {
            BitmapAlphaMode.Straight => SKAlphaType.Unpremul,
            _ => SKAlphaType.Opaque
        };
    }

    public sealed class BitmapEncoder
    {
        public static Guid JpegEncoderId { get; } = new("1a34f5c1-4a5a-46dc-b644-1f4567e7a676");

        private readonly IRandomAccessStream stream;
        private SKImageInfo info;
        private byte[] pixels = [];
        private BitmapEncoder(IRandomAccessStream stream) => this.stream = stream;

        /// <summary>
        /// Only the JPEG id is accepted here; WinRT's BitmapEncoder also has encoders for PNG, BMP,
        /// GIF, TIFF and others.
        /// </summary>
        public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) =>
            encoderId == JpegEncoderId
                ? Task.FromResult(new BitmapEncoder(stream))
                : throw new NotSupportedException("Só o codificador JPEG está disponível.");

        public void SetPixelData(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, uint width, uint height,
            double dpiX, double dpiY, byte[] pixels)
        {
            info = new SKImageInfo((int)width, (int)height, SKColorType.Bgra8888, BitmapDecoder.AlphaType(alphaMode));
            this.pixels = pixels;
        }

        public Task FlushAsync()
        {
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                using var image = SKImage.FromPixels(info, handle.AddrOfPinnedObject(), info.RowBytes);
                using var data = image.Encode(SKEncodedImageFormat.Jpeg, 90);
                data.SaveTo(stream.Stream);
            }
            finally
            {
                handle.Free();
            }
            return Task.CompletedTask;
        }
    }
}
