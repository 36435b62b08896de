using System;
using System.Collections.Generic;

namespace WELLEVIK
{
  /// <summary>
  /// Turns a curve's points into a table by hue, one entry a degree. The hue wraps, so the curve
  /// runs on from the last point to the first across 359 and 0; between two points it follows a
  /// cosine, flat at each point. One point gives a flat curve at its value, none a flat zero.
  /// </summary>
  public static class ResamplingService
  {
    public static void Resample(List<PointLCH> points, float[] table)
    {
      int length = table.Length;
      if (points == null || points.Count == 0)
      {
        Array.Clear(table, 0, length);
        return;
      }

      var sorted = new List<PointLCH>(points);
      sorted.Sort((p1, p2) => p1.X.CompareTo(p2.X));

      for (int x = 0; x < length; x++)
      {
        // The last point at or before x, and the one after it, both round the circle.
        int next = sorted.FindIndex(p => p.X > x);
        if (next < 0) next = 0;
        int previous = (next + sorted.Count - 1) % sorted.Count;

        PointLCH p0 = sorted[previous], p1 = sorted[next];
        int span = (p1.X - p0.X + length) % length;
        if (span == 0)
        {
          table[x] = p0.Y;
          continue;
        }
        float t = (float)((x - p0.X + length) % length) / span;
        float w = (1 - (float)Math.Cos(t * Math.PI)) / 2;
        table[x] = p0.Y + (p1.Y - p0.Y) * w;
      }
    }
  }
}
