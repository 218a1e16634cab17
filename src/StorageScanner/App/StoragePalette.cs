/*
 * Assigns colours to storage nodes for a view zoomed into one scope node. Each of the scope's
 * children owns a colour shared by all its descendants, lightened by depth below that child. The
 * scope itself is grey, and nodes outside it are coloured by a second palette built on the root.
 */
using Microsoft.UI;
using StorageScanner.Core;
using Windows.UI;

namespace StorageScanner.App;

/// <summary>
/// Gives every folder a colour taken from its branch, the child of the scope
/// that holds it, lightened with depth.
/// </summary>
internal sealed class StoragePalette
{
    /// <summary>
    /// The first twelve ranked children take these in order; later ones get generated hues.
    /// </summary>
    private static readonly Color[] Swatches =
    [
        ColorHelper.FromArgb(255, 48, 169, 151),   // jade
        ColorHelper.FromArgb(255, 89, 144, 220),   // sky
        ColorHelper.FromArgb(255, 230, 170, 85),   // amber
        ColorHelper.FromArgb(255, 163, 139, 222),  // violet
        ColorHelper.FromArgb(255, 222, 119, 130),  // coral
        ColorHelper.FromArgb(255, 145, 179, 94),   // moss
        ColorHelper.FromArgb(255, 78, 174, 200),   // cyan
        ColorHelper.FromArgb(255, 211, 138, 88),   // bronze
        ColorHelper.FromArgb(255, 190, 130, 187),  // mauve
        ColorHelper.FromArgb(255, 98, 164, 125),   // sage
        ColorHelper.FromArgb(255, 120, 140, 207),  // periwinkle
        ColorHelper.FromArgb(255, 194, 175, 84),   // olive
    ];

    private readonly StorageNode _scope;
    /// <summary>
    /// Built with includeOutsideScope false, so it never creates a further palette of its own.
    /// </summary>
    private readonly StoragePalette? _outsideScope;
    private readonly Dictionary<StorageNode, Color> _branches = [];

    internal StoragePalette(StorageNode scope, bool includeOutsideScope = true)
    {
        _scope = scope;
        var index = 0;
        // Children are ranked by allocated size, with ties broken by case-insensitive name, and
        // only the top 160 are stored. Past the swatches, hues step about 137.5 degrees from 17:
        // the 13th child gets 17 and the 14th about 154.5.
        foreach (var child in scope.Children
                     .OrderByDescending(n => n.AllocatedBytes)
                     .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
                     .Take(160))
            _branches.Add(child, index < Swatches.Length ? Swatches[index++] : Hue((index++ - Swatches.Length) * 137.507764 + 17));
        if (includeOutsideScope && scope.Parent is not null)
        {
            // Nodes outside a zoomed-in scope are coloured as seen from the root
            var root = scope;
            while (root.Parent is not null) root = root.Parent;
            _outsideScope = new(root, false);
        }
    }

    internal Color For(StorageNode node)
    {
        if (ReferenceEquals(node, _scope)) return ColorHelper.FromArgb(255, 136, 155, 170);
        var branch = node;
        var depth = 0;
        // Climbs until branch is a direct child of the scope; depth counts the steps, so that
        // child has depth 0 and its children depth 1.
        while (branch.Parent is not null && !ReferenceEquals(branch.Parent, _scope))
        {
            branch = branch.Parent;
            depth++;
        }
        // Reaching the top without meeting the scope means the node lies outside it.
        if (!ReferenceEquals(branch.Parent, _scope)) return _outsideScope?.For(node) ?? ColorHelper.FromArgb(255, 136, 155, 170);
        if (!_branches.TryGetValue(branch, out var colour))
        {
            // 32-bit FNV-1a over the upper-cased name, so names differing only in case share a
            // hue; modulo 36000 over 100 gives 0.00 to 359.99 degrees.
            uint hash = 2166136261u;
            var name = branch.Name.ToUpperInvariant();
            foreach (var character in name)
            {
                hash ^= character;
                hash *= 16777619;
            }
            // Branches beyond the first 160 get a hue from a hash of their name
            colour = Hue((hash % 36000) / 100.0);
        }
        // Lighten with depth, up to three levels
        var tint = Math.Min(depth, 3) * 0.1;
        // Moves each channel a tint fraction toward 255: at depth 1, 48 becomes 48 + 207 × 0.1 ≈
        // 69.
        byte Channel(byte value) => (byte)Math.Round(value + (255 - value) * tint);
        return ColorHelper.FromArgb(255, Channel(colour.R), Channel(colour.G), Channel(colour.B));
    }

    private static Color Hue(double hue)
    {
        // Hue-to-colour conversion with value 0.82 and saturation 0.48: chroma 0.3936 plus lift
        // 0.4264 puts the strongest channel at 0.82. Hue 17 gives segment 0.28 and yields (209,
        // 137, 109).
        var segment = (hue % 360) / 60;
        var chroma = 0.82 * 0.48;
        var offset = chroma * (1 - Math.Abs(segment % 2 - 1));
        var lift = 0.82 - chroma;
        var (r, g, b) = (int)segment switch
        {
            0 => (chroma, offset, 0.0),
            1 => (offset, chroma, 0.0),
            2 => (0.0, chroma, offset),
            3 => (0.0, offset, chroma),
            4 => (offset, 0.0, chroma),
            _ => (chroma, 0.0, offset),
        };
        return ColorHelper.FromArgb(255, (byte)Math.Round((r + lift) * 255), (byte)Math.Round((g + lift) * 255),
            (byte)Math.Round((b + lift) * 255));
    }
}
