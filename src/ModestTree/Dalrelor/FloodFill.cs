/*
 * Flood-fills a row-major Color32 buffer with a scanline algorithm and returns the bounding
 * rectangle of the filled area. ScanlineFill puts the start pixel into a shared static queue. For
 * each queued pixel, Scanline paints that row's run first westward and then eastward, and queues
 * one seed for each unfilled run it passes in the rows on either side. A pixel counts as filled
 * when its alpha equals the fill colour's alpha, so the fill spreads through every connected pixel
 * with any other alpha, whatever its RGB.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ModestTree.Util;

namespace ModestTree.Dalrelor
{
    internal static class FloodFill
    {
        /// <summary>
        /// size is width then height, and pixels must hold at least size.x * size.y entries in y *
        /// width + x order; a start outside the size throws ArgumentException.
        /// </summary>
        public static RectInt ScanlineFill(Color32[] pixels, IntVector2 location, IntVector2 size, Color32 fill)
        {
            if (location.x >= size.x || location.y >= size.y || location.x < 0 || location.y < 0)
            {
                throw new System.ArgumentException(string.Format("Invalid argument (x : {0},y : {1}) when (width: {2}, height: {3})",location.x,location.y,size.x,size.y));
            }
            IntVector2 min = location, max = location;
            locationQueue.Enqueue(new IntVector2(location.x,location.y));
            // Example: filling a 5x1 transparent row from (2,0) with an opaque colour, the west
            // scan paints x 2, 1, 0 and returns 0, and the east scan paints 3 and 4 and returns 4,
            // giving xMin 0, yMin 0, xMax 5, yMax 1.
            while(locationQueue.Count > 0)
            {
                var step = locationQueue.Dequeue();
                var west = Scanline(pixels, step, size, fill, -1);
                min.x = System.Math.Min(min.x, west.x);
                min.y = System.Math.Min(min.y, step.y);
                // The east scan starts one column right, so only the west scan handles the seed
                // pixel itself.
                step.x++;
                var east = Scanline(pixels, step, size, fill, 1);
                // The max values are kept one past the last filled pixel, matching RectInt's
                // exclusive xMax and yMax.
                max.x = System.Math.Max(max.x, east.x + 1);
                max.y = System.Math.Max(max.y, step.y + 1);
            }

            return new RectInt()
            {
                xMin = min.x,
                yMin = min.y,
                xMax = max.x,
                yMax = max.y
            };
        }

        /// <summary>
        /// Shared by all calls; ScanlineFill empties it before returning normally.
        /// </summary>
        private static Queue<IntVector2> locationQueue = new Queue<IntVector2>();

        /// <summary>
        /// Paints from position in the direction of step (-1 or 1) until it reaches the buffer edge
        /// or a filled pixel, and returns the last pixel painted; if nothing was painted, it
        /// returns the pixel one step behind the start.
        /// </summary>
        private static IntVector2 Scanline(Color32[] pixels, IntVector2 position, IntVector2 size, Color32 fill, int step)
        {
            // scanUp and scanDown record that an unfilled run in row y-1 or row y+1 is open beside
            // the pixels painted so far.
            bool scanUp = false, scanDown = false;
            while (position.x >= 0 && position.x < size.x && !ColorEquals(GetColor(pixels,position, size.x),fill))
            {
                SetColor(pixels, position, size.x, fill);
                if (position.y - 1 >= 0)
                {
                    bool isUnfilled = !ColorEquals(GetColor(pixels, position.x, position.y - 1, size.x), fill);
                    // When a run in the neighbouring row closes, its last unfilled pixel (the
                    // previous column) is queued as its seed, so each run gets one seed rather
                    // than one per pixel.
                    if (scanUp && !isUnfilled)
                    {
                        locationQueue.Enqueue(new IntVector2(position.x- step, position.y - 1));
                        scanUp = false;
                    }
                    else if(isUnfilled)
                    {
                        scanUp = true;
                    }
                }
                if (position.y + 1 < size.y)
                {
                    bool isUnfilled = !ColorEquals(GetColor(pixels, position.x, position.y + 1, size.x), fill);
                    if (scanDown && !isUnfilled)
                    {

                        locationQueue.Enqueue(new IntVector2(position.x- step, position.y + 1));
                        scanDown = false;
                    }
                    else if (isUnfilled)
                    {
                        scanDown = true;
                    }
                }
                position.x += step;
            }

            // Runs that are still open when the line stops are seeded from the last painted
            // column.
            if (scanUp)
            {
                locationQueue.Enqueue(new IntVector2(position.x - step, position.y - 1));
            }
            if (scanDown)
            {
                locationQueue.Enqueue(new IntVector2(position.x - step, position.y + 1));
            }
            // Steps back from the stopping point to the last painted pixel.
            position.x -= step;

            return position;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void SetColor(Color32[] pixels, IntVector2 position, int width, Color32 fill)
        {
            pixels[position.y * width + position.x] = fill;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Color32 GetColor(Color32[] pixels, IntVector2 position, int width)
        {
            return pixels[position.y * width + position.x];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Color32 GetColor(Color32[] pixels, int x, int y, int width)
        {
            return pixels[y * width + x];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool ColorEquals(Color32 a, Color32 b)
        {
            // Only alpha is compared, so colours that differ only in RGB count as equal.
            return a.a == b.a;
        }
    }
}
