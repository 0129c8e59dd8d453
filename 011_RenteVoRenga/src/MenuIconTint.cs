using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace RenteVo.Renga;

/// <summary>
/// Перекрашивает «чернильные» пиксели PNG‑иконки меню в акцентный цвет, чтобы иконки
/// совпадали с выбранной пользователем темой. Работает как с файлом на диске, так и с сырыми байтами.
/// </summary>
/// <remarks>
/// Пиксель считается «чернилами», если его альфа ≥ 8. Без принудительного режима иконка
/// перекрашивается, только если все такие пиксели нейтральные (серые) и либо почти чёрные, либо светлые.
/// </remarks>
internal static class MenuIconTint
{
    /// <summary>
    /// Перекрашивает «чернила» иконки в акцент (путь к файлу на диске). При ошибке возвращает null.
    /// </summary>
    public static byte[] TryAccentPng(string? path, Color accent, bool force = false)
    {
        // Any I/O failure is swallowed and reported as null, so the caller keeps the original icon
        // instead of failing the menu build.
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            return TryAccentPng(File.ReadAllBytes(path), accent, force);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Перекрашивает «чернила» иконки в акцент. При ошибке / нераспознанной иконке возвращает null
    /// (вызывающий оставляет оригинальную иконку). Форматы, отличные от 32bppArgb, клонируются в 32bppArgb.
    /// <paramref name="force"/> = true — принудительно перекрасить все непрозрачные пиксели.
    /// </summary>
    public static byte[] TryAccentPng(byte[] png, Color accent, bool force = false)
    {
        try
        {
            if (png == null || png.Length == 0)
                return null;
            using var ms = new MemoryStream(png);
            using var bmp = new Bitmap(ms);
            // bmp32 aliases bmp when no conversion is needed; disposeBmp32 ensures only a clone
            // made here is disposed, since bmp is owned by its using.
            Bitmap bmp32 = bmp;
            bool disposeBmp32 = false;
            if (bmp.PixelFormat != PixelFormat.Format32bppArgb)
            {
                // TintInk indexes pixels as 4 bytes each in B,G,R,A order, so any other format
                // (indexed, 24bpp) must be converted first.
                bmp32 = bmp.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), PixelFormat.Format32bppArgb);
                disposeBmp32 = true;
            }

            try
            {
                // A false result means the icon was not recognised as monochrome or has no visible
                // pixels; null tells the caller to leave the icon unchanged.
                if (!TintInk(bmp32, accent, force))
                    return null;
                using var outMs = new MemoryStream();
                bmp32.Save(outMs, ImageFormat.Png);
                return outMs.ToArray();
            }
            finally
            {
                if (disposeBmp32)
                    bmp32.Dispose();
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Перекрашивает «чернильные» пиксели bitmap'а в акцент. Возвращает false, если иконка не распознана.</summary>
    private static bool TintInk(Bitmap bmp, Color accent, bool force)
    {
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        var data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            var stride = data.Stride;
            // The copy covers stride * height bytes, so row padding is kept and written back
            // untouched; pixel offsets must use stride, not width * 4.
            var pixels = new byte[stride * bmp.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);

            bool anyInk = false;
            if (!force)
            {
                // Автоопределение — полноцветные изображения остаются как есть:
                // все «чернильные» пиксели должны быть нейтральными, без цветных пикселей.
                for (int y = 0; y < bmp.Height; y++)
                {
                    var rowOff = y * stride;
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        var i = rowOff + 4 * x;
                        // Alpha below 8 counts as background, so anti-aliasing halos this faint
                        // are neither checked nor recoloured.
                        if (pixels[i + 3] < 8)
                            continue; // почти невидимый — не чернила
                        anyInk = true;
                        int b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
                        int maxC = Math.Max(b, Math.Max(g, r));
                        int minC = Math.Min(b, Math.Min(g, r));
                        // Example: B=30, G=35, R=45 gives a spread of 15 (neutral) with a max of
                        // 45, which is above 40, so it is neither dark nor light and the icon is
                        // rejected.
                        bool neutral = maxC - minC <= 18;
                        bool isDark = maxC <= 40; // почти чёрные
                        bool isLight = minC >= 200; // светлые
                        if (!(neutral && (isDark || isLight)))
                            return false; // есть цветные пиксели — иконка полноцветная, не трогаем
                    }
                }

                // A fully transparent icon is reported as unrecognised rather than returned as an
                // unchanged copy.
                if (!anyInk)
                    return false;
            }
            else
            {
                // Принудительная перекраска: нужен хотя бы один непрозрачный пиксель — иначе слой не тронут.
                for (int y = 0; y < bmp.Height && !anyInk; y++)
                {
                    var rowOff = y * stride;
                    for (int x = 0; x < bmp.Width; x++)
                    {
                        if (pixels[rowOff + 4 * x + 3] >= 8)
                        {
                            anyInk = true;
                            break;
                        }
                    }
                }

                if (!anyInk)
                    return false;
            }

            // Only RGB is replaced and alpha is kept, so edge anti-aliasing survives as partial
            // transparency in the accent colour.
            for (int y = 0; y < bmp.Height; y++)
            {
                var rowOff = y * stride;
                for (int x = 0; x < bmp.Width; x++)
                {
                    var i = rowOff + 4 * x;
                    if (pixels[i + 3] < 8)
                        continue; // фон / почти невидимое — не трогаем
                    // Memory order in 32bppArgb is B,G,R,A, hence accent.B goes to offset 0.
                    pixels[i] = accent.B;
                    pixels[i + 1] = accent.G;
                    pixels[i + 2] = accent.R;
                }
            }

            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            return true;
        }
        finally
        {
            // UnlockBits runs even if the scan throws, so the bitmap is never left locked for the
            // later Save.
            bmp.UnlockBits(data);
        }
    }
}
