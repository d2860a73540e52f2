using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ForeverScout.Core;

namespace ForeverScout;

/// <summary>
/// Windows shot encoder backed by GDI+. Downscale is high-quality bicubic;
/// quality maps to the JPEG encoder parameter. Images GDI+ cannot read are
/// handed to <see cref="DecodeTga"/>.
/// </summary>
internal sealed class GdiShotEncoder : IShotEncoder
{
    public byte[]? Encode(byte[] original, int maxWidth, int quality)
    {
        try
        {
            using var ms = new MemoryStream(original, writable: false);
            using var bmp = Decode(ms, original);
            if (bmp is null || bmp.Width <= 0 || bmp.Height <= 0)
                return null;

            // Crop to 62% of the height at a 1.45 aspect, centred horizontally
            // and placed 30% down the remaining height, then downscale
            // uniformly to maxWidth (never upscale).
            int cropH = Math.Max(1, (int)Math.Round(bmp.Height * 0.62));
            // Example: 1920x1080 gives cropH 670 and cropW 972, so cropX 474 and cropY 123. Narrow
            // images clamp cropW to the full width.
            int cropW = Math.Min(bmp.Width, Math.Max(1, (int)Math.Round(cropH * 1.45)));
            int cropX = (bmp.Width - cropW) / 2;
            int cropY = (int)Math.Round((bmp.Height - cropH) * 0.3);
            int w = Math.Min(cropW, Math.Max(1, maxWidth));
            // Height keeps the crop's aspect; with maxWidth 640 the 972x670 crop becomes 640x441.
            int h = Math.Max(1, (int)Math.Round(cropH * (double)w / cropW));

            using var dst = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(dst))
            using (var attrs = new ImageAttributes())
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.CompositingQuality = CompositingQuality.HighQuality;
                // Mirror samples at the edges so no border bleeds in.
                attrs.SetWrapMode(WrapMode.TileFlipXY);
                g.DrawImage(bmp,
                    new Rectangle(0, 0, w, h),
                    cropX, cropY, cropW, cropH,
                    GraphicsUnit.Pixel, attrs);
            }

            var jpeg = ImageCodecInfo.GetImageEncoders()
                .FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
            if (jpeg is null)
                return null;

            using var p = new EncoderParameters(1);
            // Quality is clamped to 1..100 and must be a long for the GDI+ quality parameter.
            p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Clamp(quality, 1, 100));
            using var outMs = new MemoryStream();
            dst.Save(outMs, jpeg, p);
            return outMs.ToArray();
        }
        catch (Exception e) when (e is ArgumentException or ExternalException or OutOfMemoryException or InvalidOperationException or NotSupportedException)
        {
            // Any decode, draw or encode failure of these kinds yields null instead of
            // propagating.
            return null;
        }
    }

    /// <summary>The codec path, with <see cref="DecodeTga"/> as the second try:
    /// Bitmap's built-in decoders reject TGA.</summary>
    private static Bitmap? Decode(MemoryStream ms, byte[] original)
    {
        try
        {
            var bmp = new Bitmap(ms);
            // libgdiplus (Mono) takes an uncompressed TGA's header for a cursor's and only fails
            // once the image is used, so the size is read here to reach the TGA path.
            _ = bmp.Width;
            return bmp;
        }
        catch (ArgumentException)
        {
            // Only ArgumentException, which is what GDI+ raises for unrecognised data, falls back
            // to TGA; null from DecodeTga makes Encode return null.
            return DecodeTga(original);
        }
    }

    /// <summary>
    /// Decodes an uncompressed or RLE true-color TGA at 24 or 32 bpp into a
    /// bitmap of the file's native depth. Top-origin rows (descriptor bit 5)
    /// are honoured so the result keeps the file's orientation.
    /// </summary>
    internal static Bitmap? DecodeTga(byte[] d)
    {
        const int headerSize = 18; // sizeof(TGAHeader)
        if (d.Length < headerSize)
            return null;
        int imageType = d[2];
        int width = d[12] | (d[13] << 8);
        int height = d[14] | (d[15] << 8);
        int depth = d[16];
        // Only uncompressed true-color (2) / RLE true-color (10) at 24 or
        // 32 bpp without a color map, within sane dimensions.
        if (d[1] != 0 || (imageType != 2 && imageType != 10) ||
            (depth != 24 && depth != 32) ||
            width <= 0 || width > 16384 || height <= 0 || height > 16384)
            return null;
        int bpp = depth / 8;
        int stride = width * bpp;
        // Computed in long so an oversized width times height fails the check instead of wrapping;
        // 16384 x 16384 x 4 is 1,073,741,824 bytes, which still fits.
        long dataLen = (long)stride * height;
        if (dataLen > int.MaxValue)
            return null;
        // Pixel data follows the header and the image ID field.
        int pos = headerSize + d[0];
        byte[] px;
        if (imageType == 2) // uncompressed true-color
        {
            if (d.Length - pos < dataLen)
                return null;
            // No copy is made; rows are read straight from the file buffer at offset pos.
            px = d;
        }
        else
        {
            // RLE true-color (10): packet headers with bit 7 = a run of one
            // repeated pixel, else raw pixels; count is the low 7 bits + 1.
            px = new byte[dataLen];
            int o = 0;
            while (o < dataLen)
            {
                if (pos >= d.Length)
                    return null;
                int packet = d[pos++];
                int cnt = (packet & 0x7f) + 1;
                if ((packet & 0x80) != 0) // run: emit the same pixel cnt times
                {
                    if (pos + bpp > d.Length)
                        return null;
                    // The o < dataLen guard drops any part of a run that would overshoot the
                    // image; the run pixel is still consumed from the input afterwards.
                    for (int j = 0; j < cnt && o < dataLen; j++)
                    {
                        Buffer.BlockCopy(d, pos, px, o, bpp);
                        o += bpp;
                    }
                    pos += bpp;
                }
                else
                {
                    int n = cnt * bpp;
                    if (pos + n > d.Length)
                        return null;
                    // A raw packet may cross the end of the image; only the part that fits is
                    // copied, but pos advances past the whole packet.
                    int take = (int)Math.Min(n, dataLen - o);
                    Buffer.BlockCopy(d, pos, px, o, take);
                    o += take;
                    pos += n;
                }
            }
            // Decoded pixels start at index 0 of px, unlike the uncompressed case where px is the
            // whole file and pos still skips header and ID.
            pos = 0;
        }
        // Descriptor bit 5 set means row 0 is the top; otherwise the file stores rows bottom-up,
        // so the copy below reverses them into GDI+'s top-down order.
        bool topOrigin = (d[17] & 0x20) != 0; // descriptor bit 5
        var bmp = new Bitmap(width, height,
            bpp == 3 ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppRgb);
        var bd = bmp.LockBits(new Rectangle(0, 0, width, height),
            ImageLockMode.WriteOnly, bmp.PixelFormat);
        try
        {
            for (int y = 0; y < height; y++)
            {
                int srcRow = topOrigin ? y : height - 1 - y;
                // TGA true-color stores BGR(A) order, which matches GDI+'s 24 and 32 bpp layouts,
                // so rows copy without channel swapping. Destination rows use bd.Stride because
                // GDI+ pads rows to 4 bytes while the source stride is unpadded.
                Marshal.Copy(px, pos + srcRow * stride,
                    bd.Scan0 + y * bd.Stride, stride);
            }
        }
        finally
        {
            bmp.UnlockBits(bd);
        }
        return bmp;
    }
}
