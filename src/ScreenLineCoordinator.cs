/*
 * Chooses vertical positions for screen boxes so that boxes reserved in the same band of
 * lineHeight pixels do not overlap in x. Each band is a Line holding reserved [x1, x2] intervals.
 * Coordinate tries the box's own bands first, usually reserving one spare band beside them;
 * otherwise CoordinateConstricted searches bands on both sides. Reservations stay until Clear
 * drops them all.
 */
using System;
using System.Collections.Generic;
using Mogre;

namespace Ceville
{
    internal class ScreenLineCoordinator
    {
        private int lineHeight;
        private int screenHeight;
        private int screenWidth;
        private Line[] lineIndexer;

        class Line
        {
            private bool ordered = true;
            
            public List<int[]> usedIntervals;

            public Line()
            {
                usedIntervals = new List<int[]>();
            }

            public void Reserve(int x1, int x2)
            {
                usedIntervals.Add(new int[] { x1, x2 });
                ordered = false;
            }

            public void Order()
            {
                if (ordered)
                    return;

                usedIntervals.Sort(
                    delegate(int[] a, int[] b) { return a[0].CompareTo(b[0]); } 
                );
                ordered = true;
            }

            /// <summary>
            /// For intervals with start ≤ end this reduces to e &gt;= x1 &amp;&amp; s &lt;= x2, so
            /// touching counts as overlap: with [100, 200] reserved, [200, 300] does not fit but
            /// [201, 300] does.
            /// </summary>
            public bool Fits(int x1, int x2)
            {
                foreach (int[] range in usedIntervals)
                {
                    int s = range[0];
                    int e = range[1];
                    if ((s >= x1 || e >= x1) &&
                        (s <= x2 || e <= x2))
                        return false;
                }

                return true;
            }
        }

        internal ScreenLineCoordinator(int lineHeight, int screenWidth, int screenHeight)
        {
            this.lineHeight = lineHeight;
            this.screenHeight = screenHeight;
            this.screenWidth = screenWidth;

            // One band per lineHeight pixels plus one for a partial bottom band: lineHeight 30 and
            // height 768 give 26 bands.
            this.lineIndexer = new Line[screenHeight / lineHeight + 1];
        }

        internal Vector2 Coordinate(int x1, int y, int x2, int h, bool details)
        {
            try
            {
                // No width given?, not on screen?
                if (x1 == x2 || x1 > screenWidth || x2 < 0 || y > screenHeight || y + h < 0)
                {
                    if (details)
                        Console.Write("outside screenspace");
                    return new Vector2(x1, y);
                }

                int middleIndex = y / lineHeight; //round down
                // Counts the bands covered, rounded up: h 45 with lineHeight 30 gives 44 / 30 + 1
                // = 2. Max keeps at least one band for zero or negative heights.
                int lines = System.Math.Max(1, (h - 1) / lineHeight + 1);

                for (int i = middleIndex; i < middleIndex + lines; i++)
				{
					if (i >= this.lineIndexer.Length || (this.lineIndexer[i] != null && !this.lineIndexer[i].Fits(x1, x2)))
					{
						return CoordinateConstricted(x1, y, x2, h, middleIndex, lines, details);
					}
				}

                // The box's own bands are free, so the bands just above and below decide. With
                // lineHeight 30, y 95 and h 40 (bands 3-4): if band 5 is free, bands 3-5 are
                // reserved and y stays 95; if band 5 is taken but band 2 is free, bands 2-4 are
                // reserved with y 60; if both are taken, the outward search starts. Band 0 counts
                // as taken above.
                if (middleIndex == 0 || (this.lineIndexer[middleIndex - 1] != null && !this.lineIndexer[middleIndex - 1].Fits(x1, x2)))
                {
                    if (middleIndex + lines >= this.lineIndexer.Length ||
                        (this.lineIndexer[middleIndex + lines] != null && !this.lineIndexer[middleIndex + lines].Fits(x1, x2)))
                    {
                        return CoordinateConstricted(x1, y, x2, h, middleIndex, lines, details);
                    }
                    return CoordinateUnconstricted(x1, x2, middleIndex, lines, y, details);
                }
                else
                {
                    if (middleIndex + lines >= this.lineIndexer.Length ||
                        (this.lineIndexer[middleIndex + lines] != null && !this.lineIndexer[middleIndex + lines].Fits(x1, x2)))
                    {
                        // Display above anyway
                        return CoordinateUnconstricted(x1, x2, middleIndex - 1, lines, (middleIndex - 1) * lineHeight, details);
                    }
                    return CoordinateUnconstricted(x1, x2, middleIndex, lines, y, details);
                }
            }
            catch (Exception e)
            {
                if (details)
                    Console.Write("exception: "+e.ToString());
                return new Vector2(x1, y);
            }
        }

        private Vector2 CoordinateUnconstricted(int x1, int x2, int topIndex, int lines, int y, bool details)
        {
            // Reserves lines + 1 bands from topIndex, one more than the box covers; Coordinate has
            // checked that all of them exist and fit.
            for (int i = topIndex; i < topIndex + lines + 1; i++)
            {
                Line l = lineIndexer[i];
                if (l == null)
                    lineIndexer[i] = l = new Line();
                l.Reserve(x1, x2);
            }

            if (details)
                Console.Write("Lines " + topIndex + (lines >= 1 ? "-" + (topIndex + lines) : "") + " (unconstricted)");

            return new Vector2(x1, y);
        }

        private Vector2 CoordinateConstricted(int x1, int y, int x2, int h, int topIndex, int lines, bool details)
        {
            // j flips sign on each pass and (i + 1) / 2 gives distances 1, 1, 2, 2, and so on, so
            // twice the band count reaches every distance; topIndex itself is never retried.
            int j = 1;
            // Searches outward on alternating sides at growing distance. From band 5 it tries 4,
            // then 6, then 3, then 7, and so on.
            for (int i = 1; i < this.lineIndexer.Length * 2; i++)
            {
                j *= -1;

                int attempt = topIndex + j * ((i + 1) / 2);

                if (attempt < 0 || attempt >= this.lineIndexer.Length)
                    continue;

                // Upward attempts span attempt down to attempt - lines + 1, and downward ones span
                // attempt up to attempt + lines - 1; these checks keep the span inside the array.
                if (j == -1 && attempt < lines - 1) continue;
                if (j == 1 && attempt >= this.lineIndexer.Length - lines + 1) continue;

                bool blocked = false;
                for (int k = 0; k < lines; k++)
                {
                    Line l = this.lineIndexer[attempt + j * k];
                    if (l != null && !l.Fits(x1, x2))
                    {
                        blocked = true;
                        break;
                    }
                }

                if (!blocked)
                {
                    for (int k = 0; k < lines; k++)
                    {
                        Line l = this.lineIndexer[attempt + j * k];
                        if (l == null)
                            this.lineIndexer[attempt + j * k] = l = new Line();

                        l.Reserve(x1, x2);
                    }

                    if (details)
                        Console.Write(attempt + (lines > 1 ? "-" + (attempt + lines - 1) : "") + " (constricted)");

                    // y is the top of the span: two lines found upward at band 4 cover bands 3-4,
                    // giving y = 3 * lineHeight. No spare band is reserved here.
                    return new Vector2(x1, (j == -1 ? attempt - lines + 1 : attempt) * lineHeight);
                }
            }

            if (details)
                Console.Write("Attempted lines " + topIndex + "-" + (topIndex + lines) + " (constricted)");

            // With no free span, the box goes to the origin and nothing is reserved.
            return new Vector2(0, 0);
        }

        private static void Possibility(List<int[]> possibilites, int t1, int t2, int width)
        {
            if (t2 - t1 < width)
                return;

            possibilites.Add(new int[] { t1, t2 });
        }

        internal void Clear()
        {
            Array.Clear(lineIndexer, 0, lineIndexer.Length);
        }
    }
}
