namespace AskaConfigForge.Core;

using System;

// How a scrolled view follows a row: it scrolls just far enough to show the row with the
// margin around it; a row taller than the view is aligned at its top.
public static class ScrollFollow
{
    public static float Offset(float offset, float viewport, float content, float top, float bottom, float margin)
    {
        float follow = offset;
        if (top < offset + margin)
            follow = top - margin;
        else if (bottom > offset + viewport - margin)
            follow = Math.Min(bottom - viewport + margin, top - margin);

        return Math.Clamp(follow, 0f, Math.Max(0f, content - viewport));
    }
}
