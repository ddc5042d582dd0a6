/*
 * Decides which image pixels belong to a region of interest and counts them. ContainsPixel rejects
 * anything outside the ROI's bounding rectangle, then tests the pixel center against the shape
 * chosen by the tool kind: the full rectangle, an inscribed ellipse, an even-odd polygon or a band
 * around a polyline. CountPixels clips the bounds to the image and applies that test to each
 * remaining pixel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lumetra_workspace;

internal static class RoiGeometry
{
    internal static int CountPixels(RoiDisplayData roi, int width, int height)
    {
        if (roi == null) return 0;
        var bounds = Rectangle.Intersect(roi.ImageBounds, new Rectangle(0, 0, Math.Max(0, width), Math.Max(0, height)));
        var count = 0;
        for (var y = bounds.Top; y < bounds.Bottom; y++)
            for (var x = bounds.Left; x < bounds.Right; x++)
                if (ContainsPixel(roi, x, y)) count++;
        return count;
    }

    internal static bool ContainsPixel(RoiDisplayData roi, int x, int y)
    {
        if (roi == null || !roi.ImageBounds.Contains(x, y)) return false;
        // Rectangle and None accept every pixel in the bounds; the shape tests below use pixel
        // centers.
        if (roi.Tool == RoiToolKind.Rectangle || roi.Tool == RoiToolKind.None) return true;
        var px = x + 0.5;
        var py = y + 0.5;
    // Inscribed ellipse: for bounds (0,0,4,4), pixel (0,0) gives 0.75²+0.75² = 1.125 and is
    // excluded, while pixel (1,0) gives 0.25²+0.75² = 0.625 and is kept. Radii of at least 0.5
    // avoid dividing by zero.
    if (roi.Tool == RoiToolKind.Circle)
    {
        var cx = roi.ImageBounds.Left + roi.ImageBounds.Width / 2.0;
        var cy = roi.ImageBounds.Top + roi.ImageBounds.Height / 2.0;
        var rx = Math.Max(0.5, roi.ImageBounds.Width / 2.0);
        var ry = Math.Max(0.5, roi.ImageBounds.Height / 2.0);
        var nx = (px - cx) / rx;
        var ny = (py - cy) / ry;
        return nx * nx + ny * ny <= 1.0;
    }
        var vertices = roi.Vertices;
        // A polygon, line or curve without vertices falls back to the whole bounding rectangle.
        if (vertices == null || vertices.Count == 0) return true;
        if (roi.Tool == RoiToolKind.Polygon) return IsInsidePolygon(vertices, px, py);
        // Keeps pixels whose center lies within 1.25 pixels of the polyline (1.5625 is that
        // distance squared).
        if (roi.Tool == RoiToolKind.Line || roi.Tool == RoiToolKind.Curve) return DistanceToPolylineSquared(vertices, px, py) <= 1.5625;
        return true;
    }

    /// <summary>
    /// Even-odd ray casting; the Y test skips horizontal edges, so the division never hits zero.
    /// </summary>
    private static bool IsInsidePolygon(IReadOnlyList<Point> vertices, double x, double y)
    {
        var inside = false;
        for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
        {
            var pi = vertices[i];
            var pj = vertices[j];
            if ((pi.Y > y) != (pj.Y > y) && x < (double)(pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Squared distance to the nearest segment, with the projection t clamped to [0, 1]; a
    /// zero-length segment measures to its start point.
    /// </summary>
    private static double DistanceToPolylineSquared(IReadOnlyList<Point> vertices, double x, double y)
    {
        if (vertices.Count == 1)
        {
            var dx0 = x - vertices[0].X;
            var dy0 = y - vertices[0].Y;
            return dx0 * dx0 + dy0 * dy0;
        }

        var result = double.MaxValue;
        for (var i = 1; i < vertices.Count; i++)
        {
            var a = vertices[i - 1];
            var b = vertices[i];
            double abX = b.X - a.X;
            double abY = b.Y - a.Y;
            var lengthSquared = abX * abX + abY * abY;
            var t = lengthSquared <= double.Epsilon
                ? 0
                : Math.Max(0, Math.Min(1, ((x - a.X) * abX + (y - a.Y) * abY) / lengthSquared));
            var dx = x - (a.X + t * abX);
            var dy = y - (a.Y + t * abY);
            result = Math.Min(result, dx * dx + dy * dy);
        }
        return result;
    }
}
