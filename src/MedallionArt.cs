/*
 * Builds and caches the sprites for the Mods tab's medallion: PNGs embedded in the assembly, a mod
 * folder's own PNG (checked for file size and header dimensions before decoding), a procedurally
 * drawn disc and chequer, and a glyph cut out of the tab tile by flood fill. Lazy properties and
 * per-GUID or per-path dictionaries make each sprite be built at most once per successful lookup,
 * and a cached null records a failed one. Greyscale variants are derived from the colour sprite
 * and cached apart from it. Every texture and sprite made here passes through Keep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AskaConfigForge.Core;
using UnityEngine;

namespace AskaConfigForge;

/// <summary>
/// The art for the Mods tab's medallion and its reload button: images embedded in the plugin, a mod
/// folder's own art, and sprites built at run time.
/// </summary>
internal static class MedallionArt
{
    /// <summary>
    /// Created on first access and then reused.
    /// </summary>
    public static Sprite Disc
    {
        get { return _disc ?? (_disc = CreateDisc()); }
    }

    public static Sprite Checker
    {
        get { return _checker ?? (_checker = CreateChecker()); }
    }

    /// <summary>
    /// If the resource is missing, the throw leaves the field null, so every later access tries
    /// again and throws again.
    /// </summary>
    public static Sprite ModsTab
    {
        get { return _modsTab ?? (_modsTab = LoadEmbedded("ModsTab.png") ?? throw new InvalidOperationException("The embedded tab tile 'ModsTab.png' is missing.")); }
    }

    public static Sprite Reload
    {
        get { return _reload ?? (_reload = LoadEmbedded("Reload.png") ?? throw new InvalidOperationException("The embedded reload plate art 'Reload.png' is missing.")); }
    }

    /// <summary>
    /// Reading this also loads ModsTab; a failure in CreateGlyph propagates and leaves the field
    /// unset.
    /// </summary>
    public static Sprite ModsTabGlyph
    {
        get { return _modsTabGlyph ?? (_modsTabGlyph = CreateGlyph(ModsTab.texture)); }
    }

    /// <summary>A mod folder's own art first, then art embedded for one of its plugin GUIDs.</summary>
    public static Sprite FindIcon(string folder, IEnumerable<string> pluginGuids, bool grayscale)
    {
        // Folder art is tried through FolderArt.First before any embedded art; only a non-null
        // result returns here.
        var own = FolderArt.First(folder, p => FolderIcon(p, grayscale));
        if (own != null)
        {
            return own;
        }

        // GUIDs are tried in the order given and the first one with embedded art wins; the prefix
        // match is ordinal, so case matters.
        foreach (var guid in pluginGuids)
        {
            if (!guid.StartsWith(OwnGuidPrefix, StringComparison.Ordinal))
            {
                continue;
            }

            var icon = grayscale ? LoadGrayIcon(guid) : LoadIcon(guid);
            if (icon != null)
            {
                return icon;
            }
        }

        return null;
    }

    /// <summary>A mod's own art, by its path, as sprites cached per path.</summary>
    private static Sprite FolderIcon(string path, bool grayscale)
    {
        // Colour and greyscale sprites for one path live in separate dictionaries, because the
        // greyscale one is a new texture.
        var cache = grayscale ? GrayFolderIcons : FolderIcons;
        if (cache.TryGetValue(path, out var cached))
        {
            return cached;
        }

        // A missing file is not cached, so it is found if it appears before a later call.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var icon = LoadFolderIcon(path);
            // In greyscale mode the colour sprite is still cached in FolderIcons by
            // LoadFolderIcon, and the grey copy is built from its texture.
            cache[path] = grayscale && icon != null ? Grayscale(icon.texture) : icon;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"The medallion art '{path}' is not used: {e.Message}");
            // TryAdd keeps a colour sprite already cached for this path and only fills the slot
            // when there is none, so the path is not tried again.
            FolderIcons.TryAdd(path, null);
            cache[path] = null;
        }

        return cache[path];
    }

    /// <summary>A mod's own art, kept as Unity read it. Cached per path.</summary>
    private static Sprite LoadFolderIcon(string path)
    {
        if (FolderIcons.TryGetValue(path, out var cached))
        {
            return cached;
        }

        // A non-null reason means the sprite stays null; that null is cached too, so a rejected
        // file is logged once.
        var reason = ReadFolderIcon(path, out var sprite);
        if (reason != null)
        {
            Plugin.Log.LogWarning($"The medallion art '{path}' is not used: {reason}.");
        }

        FolderIcons[path] = sprite;
        return sprite;
    }

    /// <summary>
    /// Returns null on success or a reason to log; the cheap checks on file length and header size
    /// come before the costly decode.
    /// </summary>
    private static string ReadFolderIcon(string path, out Sprite sprite)
    {
        sprite = null;

        byte[] bytes;
        try
        {
            var file = new FileInfo(path);
            if (file.Length > MaxFolderIconBytes)
            {
                return $"it is {file.Length} bytes, more than the {MaxFolderIconBytes} allowed";
            }

            bytes = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"it could not be read ({e.Message})";
        }

        if (!PngHeader.TryRead(bytes, out var width, out var height))
        {
            return "it is not a PNG";
        }

        if (width > MaxFolderIconSide || height > MaxFolderIconSide)
        {
            return $"it is {width} x {height}, larger than {MaxFolderIconSide} x {MaxFolderIconSide}";
        }

        // The 2 x 2 size is a placeholder; LoadImage resizes the texture to the decoded image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
        if (!ImageConversion.LoadImage(texture, bytes))
        {
            // The failed texture is destroyed here, since it would not pass through Keep.
            UnityEngine.Object.Destroy(texture);
            return "it is not an image Unity can decode";
        }

        sprite = Keep(Sprite.Create(Keep(texture), new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
        return null;
    }

    private static Sprite LoadIcon(string guid)
    {
        if (Icons.TryGetValue(guid, out var cached))
        {
            return cached;
        }

        // LoadEmbedded prefixes the assembly name, so the resource looked up is the assembly name,
        // then '.Icons.', the GUID, and '.png'.
        var sprite = LoadEmbedded($"Icons.{guid}.png");
        // A missing resource caches null; an undecodable one throws out of LoadEmbedded and
        // nothing is cached.
        Icons[guid] = sprite;
        return sprite;
    }

    /// <summary>A plugin's embedded art, greyscaled. Cached per GUID.</summary>
    private static Sprite LoadGrayIcon(string guid)
    {
        if (GrayIcons.TryGetValue(guid, out var cached))
        {
            return cached;
        }

        var icon = LoadIcon(guid);
        var gray = icon == null ? null : Grayscale(icon.texture);
        GrayIcons[guid] = gray;
        return gray;
    }

    /// <summary>A greyscale copy of a texture, as a sprite.</summary>
    private static Sprite Grayscale(Texture2D source)
    {
        var pixels = source.GetPixels();
        for (var i = 0; i < pixels.Length; i++)
        {
            var c = pixels[i];
            // Rec. 601 luma weights; pure red (1, 0, 0) becomes 0.299 grey, and alpha is copied
            // unchanged.
            var luma = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
            pixels[i] = new Color(luma, luma, luma, c.a);
        }

        // A new texture, so the source sprite stays in colour.
        var gray = new Texture2D(source.width, source.height, TextureFormat.RGBA32, mipChain: false);
        gray.SetPixels(pixels);
        gray.Apply();
        return Keep(Sprite.Create(Keep(gray), new Rect(0, 0, gray.width, gray.height), new Vector2(0.5f, 0.5f)));
    }

    /// <summary>An image embedded in the plugin, as a sprite, by its name inside the namespace.</summary>
    private static Sprite LoadEmbedded(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resource = $"{assembly.GetName().Name}.{name}";
        using var stream = assembly.GetManifestResourceStream(resource);
        // A missing resource gives null, while a present but undecodable one throws below; callers
        // rely on that difference.
        if (stream == null)
        {
            return null;
        }

        // LoadImage takes a byte array, so the stream is copied out in full.
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var bytes = copy.ToArray();

        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
        if (!ImageConversion.LoadImage(texture, bytes))
        {
            throw new InvalidOperationException($"The embedded image '{resource}' is not a readable PNG.");
        }

        return Keep(Sprite.Create(Keep(texture), new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)));
    }

    /// <summary>A white filled circle with a soft edge.</summary>
    private static Sprite CreateDisc()
    {
        var size = DiscSize;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
        var pixels = new Color[size * size];
        // With DiscSize 128, centre is 63.5 and edge 63, so alpha is clamp01(63.5 - distance):
        // fully opaque up to 62.5 texels, clear from 63.5, with a one-texel ramp between.
        var centre = (size - 1) / 2f;
        var edge = centre - 0.5f;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var distance = Mathf.Sqrt((x - centre) * (x - centre) + (y - centre) * (y - centre));
                pixels[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(edge - distance + 0.5f));
            }
        }

        texture.SetPixels(pixels);
        texture.Apply();
        return Keep(Sprite.Create(Keep(texture), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f)));
    }

    /// <summary>A small chequer in a light and a dark grey.</summary>
    private static Sprite CreateChecker()
    {
        const int size = CheckerCells;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: false);
        // Point filtering and clamping keep the cells as hard-edged squares when the 4 x 4 texture
        // is stretched.
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Cells alternate on x + y, so texel (0, 0) is light and (1, 0) is dark.
                pixels[y * size + x] = (x + y) % 2 == 0 ? CheckerLight : CheckerDark;
            }
        }

        texture.SetPixels(pixels);
        texture.Apply();
        return Keep(Sprite.Create(Keep(texture), new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f)));
    }

    /// <summary>
    /// The largest bright piece inside the tab tile's inset border, as a greyscale sprite cropped to it.
    /// </summary>
    private static Sprite CreateGlyph(Texture2D tile)
    {
        var width = tile.width;
        var height = tile.height;
        // With an 18-texel inset each side needs more than 36 texels, or the search rectangle
        // would be empty.
        if (width <= 2 * GlyphInset || height <= 2 * GlyphInset)
        {
            throw new InvalidOperationException($"The tab tile is {width} x {height}, too small for its {GlyphInset}-texel border.");
        }

        var raw = tile.GetPixels();
        var luma = new float[width * height];
        for (var i = 0; i < luma.Length; i++)
        {
            var p = raw[i];
            luma[i] = 0.299f * p.r + 0.587f * p.g + 0.114f * p.b;
        }

        // Everything dark reachable from the inset edge is background.
        var background = new bool[width * height];
        var queue = new Queue<int>();
        // Seeds every texel on the inset rectangle's outline; corners are queued twice, and the
        // background check skips the repeat.
        for (var x = GlyphInset; x < width - GlyphInset; x++)
        {
            queue.Enqueue(GlyphInset * width + x);
            queue.Enqueue((height - GlyphInset - 1) * width + x);
        }

        for (var y = GlyphInset; y < height - GlyphInset; y++)
        {
            queue.Enqueue(y * width + GlyphInset);
            queue.Enqueue(y * width + width - GlyphInset - 1);
        }

        while (queue.Count > 0)
        {
            var i = queue.Dequeue();
            // Texels brighter than GlyphThreshold stop the fill, so the background is only the
            // dark texels joined to the outline through other dark texels.
            if (background[i] || luma[i] > GlyphThreshold)
            {
                continue;
            }

            background[i] = true;
            EnqueueNeighbors(queue, i, width, Inside);
        }

        // What is left are pieces not reachable from the background. Each is labelled and the largest kept.
        var labels = new int[width * height];
        var bestLabel = 0;
        var bestSize = 0;
        var regions = 0;
        // Every texel not marked background is grouped into 4-connected pieces, so dark holes
        // enclosed by bright texels join the piece around them.
        for (var start = 0; start < labels.Length; start++)
        {
            if (background[start] || labels[start] != 0 || !Inside(start % width, start / width))
            {
                continue;
            }

            regions++;
            var size = 0;
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var i = queue.Dequeue();
                if (background[i] || labels[i] != 0)
                {
                    continue;
                }

                // Labels start at 1, leaving 0 to mean unlabelled.
                labels[i] = regions;
                size++;
                EnqueueNeighbors(queue, i, width, Inside);
            }

            // The strict comparison keeps the first piece found on a tie, the one whose lowest
            // texel comes first in row order.
            if (size > bestSize)
            {
                bestLabel = regions;
                bestSize = size;
            }
        }

        // Reached when every texel inside the inset was flood-filled as background.
        if (bestSize == 0)
        {
            throw new InvalidOperationException("The tab tile holds no piece brighter than its stone.");
        }

        // Cropped to the piece's bounds; everything outside the piece is clear.
        var left = width;
        var right = 0;
        var bottom = height;
        var top = 0;
        // GetPixels order puts row 0 at the bottom, hence bottom is the smallest y and top the
        // largest.
        for (var i = 0; i < labels.Length; i++)
        {
            if (labels[i] != bestLabel)
            {
                continue;
            }

            var x = i % width;
            var y = i / width;
            left = Math.Min(left, x);
            right = Math.Max(right, x);
            bottom = Math.Min(bottom, y);
            top = Math.Max(top, y);
        }

        // A piece spanning x 20 to 40 and y 30 to 50 gives a 21 x 21 glyph.
        var croppedWidth = right - left + 1;
        var croppedHeight = top - bottom + 1;
        var pixels = new Color[croppedWidth * croppedHeight];
        for (var y = 0; y < croppedHeight; y++)
        {
            for (var x = 0; x < croppedWidth; x++)
            {
                var source = (bottom + y) * width + left + x;
                // GlyphGain brightens the piece: luma 0.5 becomes 0.7, and 0.8 would be 1.12 and
                // clamps to 1.
                var value = Mathf.Clamp01(luma[source] * GlyphGain);
                // Texels of other pieces inside the bounding box are cleared as well, so only the
                // chosen piece shows.
                pixels[y * croppedWidth + x] = labels[source] == bestLabel
                    ? new Color(value, value, value, 1f)
                    : Color.clear;
            }
        }

        var glyph = new Texture2D(croppedWidth, croppedHeight, TextureFormat.RGBA32, mipChain: false);
        glyph.SetPixels(pixels);
        glyph.Apply();
        return Keep(Sprite.Create(Keep(glyph), new Rect(0, 0, croppedWidth, croppedHeight), new Vector2(0.5f, 0.5f)));

        // Whether a texel lies inside the inset border.
        bool Inside(int x, int y)
        {
            // Captures the tile's width and height, so the same test bounds both fills.
            return x >= GlyphInset && y >= GlyphInset && x < width - GlyphInset && y < height - GlyphInset;
        }
    }

    /// <summary>
    /// Neighbours are checked by x and y before their index is queued, because index arithmetic
    /// alone would wrap: at the right edge, i + 1 is the first texel of the next row.
    /// </summary>
    private static void EnqueueNeighbors(Queue<int> queue, int i, int width, Func<int, int, bool> inside)
    {
        var x = i % width;
        var y = i / width;
        if (inside(x + 1, y))
        {
            queue.Enqueue(i + 1);
        }

        if (inside(x - 1, y))
        {
            queue.Enqueue(i - 1);
        }

        if (inside(x, y + 1))
        {
            queue.Enqueue(i + width);
        }

        if (inside(x, y - 1))
        {
            queue.Enqueue(i - width);
        }
    }

    /// <summary>Hides an asset and keeps it from being saved or unloaded as unused.</summary>
    private static T Keep<T>(T asset) where T : UnityEngine.Object
    {
        asset.hideFlags = HideFlags.HideAndDontSave;
        return asset;
    }

    /// <summary>Only plugins whose GUID starts with this have art embedded here.</summary>
    private const string OwnGuidPrefix = "ixretro.";

    /// <summary>The largest file a folder's own medallion art may be, checked before it is read.</summary>
    private const long MaxFolderIconBytes = 2 * 1024 * 1024;

    /// <summary>The largest side a folder's own medallion art may have, checked before it is decoded.</summary>
    private const int MaxFolderIconSide = 512;

    /// <summary>
    /// Side of the square disc texture, in texels.
    /// </summary>
    private const int DiscSize = 128;
    /// <summary>
    /// Side of the chequer texture; each cell is one texel.
    /// </summary>
    private const int CheckerCells = 4;

    private static readonly Color CheckerLight = new Color(0.6f, 0.6f, 0.6f, 1f);
    private static readonly Color CheckerDark = new Color(0.3f, 0.3f, 0.3f, 1f);

    /// <summary>
    /// Keyed by GUID with the default, case-sensitive comparer; a null value records a GUID with no
    /// embedded art.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Icons = new();
    private static readonly Dictionary<string, Sprite> GrayIcons = new();
    /// <summary>
    /// Keyed by file path, ignoring case; a null value records a file that was rejected or failed
    /// to load.
    /// </summary>
    private static readonly Dictionary<string, Sprite> FolderIcons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Sprite> GrayFolderIcons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Filled by the matching property on its first successful access.
    /// </summary>
    private static Sprite _disc;
    private static Sprite _modsTab;
    private static Sprite _modsTabGlyph;
    private static Sprite _reload;
    private static Sprite _checker;

    /// <summary>How far inside the tile's edge, in texels, the glyph's search starts.</summary>
    private const int GlyphInset = 18;
    /// <summary>
    /// Luma above this is never background and can belong to the glyph.
    /// </summary>
    private const float GlyphThreshold = 0.29411766f;
    /// <summary>
    /// Multiplies the glyph's luma before clamping to 1.
    /// </summary>
    private const float GlyphGain = 1.4f;
}
