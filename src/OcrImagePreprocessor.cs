/*
 * Produces a grayscale, contrast-stretched, sharpened 24bpp copy of a bitmap for OCR, or null when
 * the input is null. The source pixels are copied into a managed array. One pass over that array
 * computes gray values and a 256-bin histogram. The histogram sets the clip points for a lookup
 * table that combines a linear stretch with gamma. A 4-neighbour sharpen then writes BGR triples
 * into a second buffer, which is copied back in one call. The returned bitmap is newly created, so
 * the caller must dispose it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace prisara
{
    /// <summary>
    /// OCR認識精度を底上げするための画像前処理。
    /// ① グレースケール化
    /// ② コントラスト補正（ヒストグラム端の外れ値を除去して線形ストレッチ＋ガンマ補正）
    /// ③ アンシャープマスクによるエッジ強調
    /// </summary>
    public static class OcrImagePreprocessor
    {
        // GetPixel による全ピクセル走査の代わりに、LockBits で取得したバイト配列を走査する。
        public static Bitmap PreprocessForOcr(Bitmap src)
        {
            if (src == null) return null;

            int srcW = src.Width;
            int srcH = src.Height;

            // 出力は24bppRGB。
            var dst = new Bitmap(srcW, srcH, PixelFormat.Format24bppRgb);
            // This sets only the DPI metadata; pixel dimensions stay equal to the source.
            dst.SetResolution(300, 300); // OCR向け 300dpi

            BitmapData srcData = null;
            BitmapData dstData = null;
            try
            {
                // Locking as Format32bppArgb makes GDI+ deliver every source format as 4 bytes per
                // pixel, which the x * 4 offsets below rely on.
                srcData = src.LockBits(new Rectangle(0, 0, srcW, srcH),
                                       ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                dstData = dst.LockBits(new Rectangle(0, 0, srcW, srcH),
                                       ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

                int srcStride = srcData.Stride;
                // The destination stride is padded to a multiple of 4 bytes, so row offsets must
                // use it rather than srcW * 3. For example, width 5 gives 15 data bytes but a
                // stride of 16.
                int dstStride = dstData.Stride;
                // The buffer size includes row padding, so whole rows copy with a single
                // Marshal.Copy.
                int srcSize = Math.Abs(srcStride) * srcH;
                int dstSize = Math.Abs(dstStride) * srcH;
                byte[] srcPixels = new byte[srcSize];
                byte[] outPixels = new byte[dstSize];

                Marshal.Copy(srcData.Scan0, srcPixels, 0, srcSize);

                // 1) 連続メモリ上のバイト配列を1パスで走査してグレースケールとヒストグラムを作る
                byte[] gray = new byte[srcW * srcH];

                int[] histogram = new int[256];
                int total = srcW * srcH;

                for (int y = 0; y < srcH; y++)
                {
                    int rowFrom = y * srcStride;
                    int rowTo = y * srcW;
                    for (int x = 0; x < srcW; x++)
                    {
                        // Format32bppArgb のメモリ上の並びは B, G, R, A。
                        int offset = rowFrom + x * 4;
                        byte b = srcPixels[offset];
                        byte g = srcPixels[offset + 1];
                        byte r = srcPixels[offset + 2];

                        // These are integer luma weights that sum to 1000, so the result never
                        // exceeds 255. For example, white gives 255 * 1000 / 1000 = 255.
                        byte gy = (byte)((r * 299 + g * 587 + b * 114) / 1000);
                        gray[rowTo + x] = gy;
                        histogram[gy]++;
                    }
                }

                // 2) ヒストグラムの端1%カットでコントラスト最大化（線形ストレッチ）
                int clip = total / 100;
                int lower = 0;
                int upper = 255;
                int cnt = 0;

                // The lower bound is the first level at which the cumulative count reaches clip.
                // For a 100x100 image, clip is 100. With fewer than 100 pixels, clip is 0, so
                // lower stays 0 and upper stays 255.
                for (int i = 0; i < 256; i++)
                {
                    cnt += histogram[i];
                    if (cnt >= clip)
                    {
                        lower = i;
                        break;
                    }
                }

                cnt = 0;
                for (int i = 255; i >= 0; i--)
                {
                    cnt += histogram[i];
                    if (cnt >= clip)
                    {
                        upper = i;
                        break;
                    }
                }

                // 範囲が求まらない場合（均一な画像等）は 0～255 全体を対象とする。
                if (upper <= lower)
                {
                    // This reset also guarantees that range below is positive, so the division
                    // cannot be by zero.
                    lower = 0;
                    upper = 255;
                }

                // 3) 線形コントラスト＋ガンマ曲線 (Gamma=0.9) のルックアップテーブル
                byte[] gammaLut = new byte[256];
                float range = upper - lower;
                for (int i = 0; i < 256; i++)
                {
                    if (i <= lower)
                    {
                        gammaLut[i] = 0;
                    }
                    else if (i >= upper)
                    {
                        gammaLut[i] = 255;
                    }
                    else
                    {
                        // For example, with lower=20, upper=220 and i=120: (100 / 200) * 255 =
                        // 127.5. Gamma 0.9 turns this into 0.5^0.9 * 255 ≈ 136, which brightens
                        // the midtones slightly.
                        float v = (i - lower) / range * 255.0f;
                        // ガンマ曲線 (Gamma = 0.9) をかける
                        v = (float)(Math.Pow(v / 255.0, 0.9) * 255.0);
                        gammaLut[i] = (byte)Math.Max(0, Math.Min(255, (int)v));
                    }
                }

                // 4) エッジ強調、結果を連続したバッファに溜める
                for (int y = 0; y < srcH; y++)
                {
                    int dstRow = y * dstStride;
                    int srcRow = y * srcW;
                    // At the top and bottom rows, the missing neighbour is replaced by the pixel's
                    // own row. xLeft and xRight do the same at the side edges.
                    int srcRowUp = (y > 0 ? y - 1 : y) * srcW;
                    int srcRowDown = (y < srcH - 1 ? y + 1 : y) * srcW;

                    for (int x = 0; x < srcW; x++)
                    {
                        int xLeft = x > 0 ? x - 1 : x;
                        int xRight = x < srcW - 1 ? x + 1 : x;

                        int g = gammaLut[gray[srcRow + x]];
                        int gUp = gammaLut[gray[srcRowUp + x]];
                        int gDown = gammaLut[gray[srcRowDown + x]];
                        int gLeft = gammaLut[gray[srcRow + xLeft]];
                        int gRight = gammaLut[gray[srcRow + xRight]];

                        // アンシャープマスク相当（center*5 - 周囲4近傍）
                        int sharpened = g * 5 - (gUp + gDown + gLeft + gRight);
                        // In a flat area the result is 5g − 4g = g, so nothing changes. With g=100
                        // and four neighbours at 120, the result is 500 − 480 = 20, which darkens
                        // the dark side of an edge. The raw value can range from −1020 to 1275, so
                        // it is clamped.
                        byte final = (byte)Math.Max(0, Math.Min(255, sharpened));

                        // 結果を BGR 配列に書き出す
                        int outOffset = dstRow + x * 3;
                        // Writing the same value to B, G and R keeps the 24bpp output gray.
                        outPixels[outOffset + 0] = final; // Blue
                        outPixels[outOffset + 1] = final; // Green
                        outPixels[outOffset + 2] = final; // Red
                    }
                }

                // 5) 一括でコピー
                Marshal.Copy(outPixels, 0, dstData.Scan0, dstSize);
            }
            finally
            {
                // Unlocking happens in finally, so both bitmaps are released even if a step above
                // throws.
                if (srcData != null) src.UnlockBits(srcData);
                if (dstData != null) dst.UnlockBits(dstData);
            }

            return dst;
        }
    }
}
