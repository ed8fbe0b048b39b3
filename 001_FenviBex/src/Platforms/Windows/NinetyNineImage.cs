using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace FenviBex.Data;

/// <summary>
/// Sanitiza a foto pro formato da 99, que só aceita imagem JPG ou PNG: WebP é
/// reconvertido em JPEG via decoder nativo do Windows.
/// </summary>
public static class NinetyNineImage
{
    public static bool CanSend(string path)
        => NinetyNineMenuClient.ImageMime(path).Length > 0
           || (IsWebp(path) && OperatingSystem.IsWindows());

    /// <summary>Bytes + mime + nome prontos pro multipart, reconvertendo WebP em JPEG.</summary>
    public static async Task<(byte[] Bytes, string Mime, string FileName)> LoadAsync(string path, CancellationToken ct)
    {
        var bytes = await File.ReadAllBytesAsync(path, ct);

        var mime = NinetyNineMenuClient.ImageMime(path);
        if (mime.Length > 0)
            return (bytes, mime, Path.GetFileName(path));

        if (!IsWebp(path))
            throw new InvalidOperationException("a 99 só aceita foto JPG ou PNG.");

        return (await WebpToJpegAsync(bytes), "image/jpeg", Path.GetFileNameWithoutExtension(path) + ".jpg");
    }

    private static bool IsWebp(string path)
        => Path.GetExtension(path).Equals(".webp", StringComparison.OrdinalIgnoreCase);

    private static async Task<byte[]> WebpToJpegAsync(byte[] webp)
    {
        using var source = new MemoryStream(webp);

        BitmapDecoder decoder;
        try
        {
            decoder = await BitmapDecoder.CreateAsync(source.AsRandomAccessStream());
        }
        catch (Exception ex)
        {
            // o decoder do WebP é um pacote opcional da Store que nem todo Windows tem instalado.
            throw new InvalidOperationException("não foi possível ler a foto WebP neste Windows (instale a Extensão de Imagem WebP da Microsoft Store).", ex);
        }

        // transparência não existe no JPEG: compõe sobre branco antes de gravar.
        var pixels = (await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
            new BitmapTransform(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage))
            .DetachPixelData();

        for (var i = 0; i < pixels.Length; i += 4)
        {
            var alpha = pixels[i + 3];
            if (alpha == 255) continue;

            for (var c = 0; c < 3; c++)
                pixels[i + c] = (byte)((pixels[i + c] * alpha + 255 * (255 - alpha)) / 255);
            pixels[i + 3] = 255;
        }

        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, output);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            decoder.OrientedPixelWidth, decoder.OrientedPixelHeight, 96, 96, pixels);
        await encoder.FlushAsync();

        output.Seek(0);
        using var result = new MemoryStream();
        await output.AsStreamForRead().CopyToAsync(result);
        return result.ToArray();
    }
}
