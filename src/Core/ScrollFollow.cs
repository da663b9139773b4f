/*
 * Computes the scroll offset that brings a tile into view; this is a pure function over content
 * coordinates measured downward from the top.
 */
using System;

namespace AskaConfigForge.Core;

/// <summary>
/// Keeps a tile in a scrolled view: a tile above the visible edge scrolls until its top reaches it, one below scrolls
/// until its bottom does, the top winning when the tile is taller than the viewport; the result is clamped to the content.
/// </summary>
public static class ScrollFollow
{
    /// <summary>
    /// The offset (content coordinates measured from the top) the view should scroll to.
    /// </summary>
    public static float Offset(float offset, float viewport, float content, float top, float bottom, float margin)
    {
        var target = offset;

        if (top < offset + margin)
        {
            target = top - margin;
        }
        else if (bottom > offset + viewport - margin)
        {
            // The lower alignment, capped so the tile's own top still shows.
            target = Math.Min(bottom - viewport + margin, top - margin);
        }

        // Example: offset 0, viewport 100, content 500, tile 150 to 180, margin 10. The bottom 180
        // is past 90, so target = min(90, 140) = 90, which lies within [0, 400]. Content shorter
        // than the viewport always yields 0.
        return Math.Clamp(target, 0, Math.Max(0, content - viewport));
    }
}
