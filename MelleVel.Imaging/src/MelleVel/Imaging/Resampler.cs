/*
 * Scales an RGBA byte image to a new width and height in two separable passes. Weights builds, for
 * each target column and each target row, the run of source pixels it blends and their weights.
 * Premultiply turns the bytes into floats with colour scaled by alpha. The horizontal pass blends
 * whole rows into a buffer of the new width and source height, and the vertical pass blends that
 * buffer's rows and divides the colour back by alpha. A same-size request skips all of this.
 */
using System;

namespace MelleVel.Imaging
{
    /// <summary>
    /// Resizes straight-alpha RGBA images: it averages the covered source area when shrinking and
    /// interpolates linearly when enlarging, both on premultiplied colour so transparent pixels
    /// leave no dark fringe. Every caller asks for high quality, the only quality there is.
    /// </summary>
    public static class Resampler
    {
        /// <summary>
        /// Throws for a null source or a non-positive size. A request equal to the source size
        /// returns a new image over a cloned pixel array, so the result never shares the source
        /// buffer.
        /// </summary>
        public static RgbaImage Resize(RgbaImage source, int width, int height, bool highQuality)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (width <= 0)
            {
                throw new ArgumentOutOfRangeException("width");
            }
            if (height <= 0)
            {
                throw new ArgumentOutOfRangeException("height");
            }

            if (width == source.Width && height == source.Height)
            {
                return new RgbaImage(width, height, (byte[])source.Pixels.Clone());
            }

            // Each axis gets its own weight table. An axis whose size doesn't change gets scale 1,
            // so each target pixel takes exactly its own source pixel at weight 1.
            Contribution[] columns = Weights(source.Width, width);
            Contribution[] rows = Weights(source.Height, height);
            float[] premultiplied = Premultiply(source.Pixels);

            // Horizontal pass: source rows at the new width.
            float[] horizontal = new float[(long)width * source.Height * 4];
            // The intermediate array starts at zero, which the += sums rely on; each entry ends as
            // the weighted sum of source pixels from the same row.
            for (int y = 0; y < source.Height; y++)
            {
                int sourceRow = y * source.Width * 4;
                int targetRow = y * width * 4;
                for (int x = 0; x < width; x++)
                {
                    Contribution c = columns[x];
                    int target = targetRow + x * 4;
                    for (int k = 0; k < c.Weights.Length; k++)
                    {
                        float w = c.Weights[k];
                        int from = sourceRow + (c.First + k) * 4;
                        horizontal[target] += premultiplied[from] * w;
                        horizontal[target + 1] += premultiplied[from + 1] * w;
                        horizontal[target + 2] += premultiplied[from + 2] * w;
                        horizontal[target + 3] += premultiplied[from + 3] * w;
                    }
                }
            }

            // Vertical pass, then back to straight alpha.
            byte[] pixels = new byte[checked(width * height * 4)];
            for (int y = 0; y < height; y++)
            {
                Contribution c = rows[y];
                for (int x = 0; x < width; x++)
                {
                    float r = 0, g = 0, b = 0, a = 0;
                    for (int k = 0; k < c.Weights.Length; k++)
                    {
                        float w = c.Weights[k];
                        // Reads intermediate row First + k, whose rows already have the new width,
                        // at the same column x.
                        int from = ((c.First + k) * width + x) * 4;
                        r += horizontal[from] * w;
                        g += horizontal[from + 1] * w;
                        b += horizontal[from + 2] * w;
                        a += horizontal[from + 3] * w;
                    }

                    int target = (y * width + x) * 4;
                    byte alpha = ToByte(a);
                    // A summed alpha below 0.5 rounds to zero. The pixel keeps the array's zero
                    // bytes (transparent black), and the colour is not divided by a near-zero sum.
                    if (alpha == 0)
                    {
                        continue;
                    }

                    // Dividing by the summed alpha undoes premultiplication. Take red
                    // (200,0,0,128) blended half and half with a fully transparent pixel: it gives
                    // r ≈ 50.2 and a = 64, and 50.2 × 255 / 64 ≈ 200. The red keeps its strength
                    // instead of darkening.
                    pixels[target] = ToByte(r * 255f / a);
                    pixels[target + 1] = ToByte(g * 255f / a);
                    pixels[target + 2] = ToByte(b * 255f / a);
                    pixels[target + 3] = alpha;
                }
            }

            return new RgbaImage(width, height, pixels);
        }

        /// <summary>
        /// One target pixel's footprint along one axis: Weights[k] applies to source index First +
        /// k.
        /// </summary>
        private struct Contribution
        {
            public int First;
            public float[] Weights;
        }

        /// <summary>
        /// Colour is multiplied by alpha / 255, so it stays on the 0–255 scale. Alpha itself stays
        /// 0–255, which the division in Resize expects.
        /// </summary>
        private static float[] Premultiply(byte[] pixels)
        {
            float[] result = new float[pixels.Length];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                float alpha = pixels[i + 3] / 255f;
                result[i] = pixels[i] * alpha;
                result[i + 1] = pixels[i + 1] * alpha;
                result[i + 2] = pixels[i + 2] * alpha;
                result[i + 3] = pixels[i + 3];
            }

            return result;
        }

        /// <summary>
        /// For each target pixel, the run of source pixels it takes and their weights (summing to
        /// one) along one axis.
        /// </summary>
        private static Contribution[] Weights(int sourceSize, int targetSize)
        {
            Contribution[] result = new Contribution[targetSize];
            double scale = (double)sourceSize / targetSize;

            for (int i = 0; i < targetSize; i++)
            {
                if (scale >= 1.0)
                {
                    // Shrinking: the target pixel covers [start, end) of the source; each source
                    // pixel counts by the part of it that lies inside.
                    double start = i * scale;
                    double end = Math.Min(sourceSize, (i + 1) * scale);
                    // Example, 5 source pixels to 2 (scale 2.5): target 0 covers [0, 2.5) and
                    // takes pixels 0, 1, 2 at 0.4, 0.4, 0.2. Target 1 covers [2.5, 5) and takes 2,
                    // 3, 4 at 0.2, 0.4, 0.4.
                    int first = (int)Math.Floor(start);
                    int last = Math.Min(sourceSize - 1, (int)Math.Ceiling(end) - 1);
                    float[] weights = new float[last - first + 1];
                    for (int j = first; j <= last; j++)
                    {
                        double overlap = Math.Min(end, j + 1) - Math.Max(start, j);
                        weights[j - first] = (float)(overlap / (end - start));
                    }

                    result[i] = new Contribution { First = first, Weights = weights };
                }
                else
                {
                    // Enlarging: linear between the two source pixels around the target centre.
                    double centre = (i + 0.5) * scale - 0.5;
                    // Example, 2 source pixels to 4 (scale 0.5): the centres fall at −0.25, 0.25,
                    // 0.75 and 1.25. They give pixel 0 alone, 0.75/0.25 of pixels 0 and 1, then
                    // 0.25/0.75, then pixel 1 alone. The ends take the edge pixel instead of
                    // reading outside.
                    int left = (int)Math.Floor(centre);
                    float fraction = (float)(centre - left);
                    if (left < 0)
                    {
                        result[i] = new Contribution { First = 0, Weights = new[] { 1f } };
                    }
                    else if (left >= sourceSize - 1)
                    {
                        result[i] = new Contribution { First = sourceSize - 1, Weights = new[] { 1f } };
                    }
                    else
                    {
                        result[i] = new Contribution { First = left, Weights = new[] { 1f - fraction, fraction } };
                    }
                }
            }

            return result;
        }

        private static byte ToByte(float value)
        {
            if (value <= 0f)
            {
                return 0;
            }

            // Clamps to 0–255 and rounds halves up, so 127.5 becomes 128 and 300 becomes 255.
            return value >= 255f ? (byte)255 : (byte)(value + 0.5f);
        }
    }
}
