/*
 * Draws a folder's storage as either a sunburst of up to three rings or a three-band Sankey flow
 * chart, and reports hovers, clicks and "Other items" clicks through events. Show stores the
 * scope, mode, drive usage and hidden-items setting and calls Render, which throws away every
 * shape and redraws; size and theme changes redraw the same way. Each node shape is recorded in
 * _regions and each Sankey label in _labels, so ApplyHighlight can restyle them from the hovered
 * or selected node without a redraw. A single delayed hover card is shared by all targets: each
 * target registers an action in _hoverContent that fills the card's text, and two timers delay
 * showing and hiding. Both charts scale to ChartBytes, and not-mapped and hidden bytes get their
 * own informational regions.
 */
using StorageScanner.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Numerics;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Path = System.IO.Path;
using Colors = Microsoft.UI.Colors;
using ColorHelper = Microsoft.UI.ColorHelper;

namespace StorageScanner.App;

public sealed partial class StorageMap : Grid
{
    /// <summary>
    /// Holds every chart shape and is cleared by each Render; the hover layer is a separate, later
    /// child of this grid, so the card draws above the chart.
    /// </summary>
    readonly Canvas _canvas;
    /// <summary>
    /// The node whose contents are drawn; a change of reference rebuilds the palette in Show.
    /// </summary>
    StorageNode? _scope;
    StoragePalette? _palette;
    /// <summary>
    /// When present, its ChartBytes and NotMappedBytes replace the scope's own size as the 100%
    /// figure.
    /// </summary>
    DriveUsage? _driveUsage;
    const string UnmappedTitle = "Not mapped to files";
    const string UnmappedExplanation = "Used space Windows reports that this scan could not map to files. It can include inaccessible or excluded files and filesystem storage. This is not a file or a cleanup target.";
    bool _sankey;
    bool _showHidden;
    const string HiddenTitle = "Hidden items";
    const string HiddenExplanation = "Included in storage totals. Use View → Hidden items to explore these items.";
    /// <summary>
    /// The total both charts scale to. If it is 80 GB and the scope holds 60 GB, the scope's rings
    /// span 2π·60/80, three quarters of the circle, and the rest is left for the not-mapped
    /// segment.
    /// </summary>
    internal long ChartBytes => _driveUsage?.ChartBytes ?? _scope?.AllocatedBytes ?? 0;
    internal long NotMappedBytes => _driveUsage?.NotMappedBytes ?? 0;
    /// <summary>
    /// Set while drawing a not-mapped segment or row and reset at the start of each Render.
    /// </summary>
    internal bool HasUnmappedRegion { get; private set; }
    static bool Hidden(StorageNode node) => (node.Attributes & FileAttributes.Hidden) != 0;
    /// <summary>
    /// Raised on a left-button release over a node shape or a click on its Sankey label.
    /// </summary>
    public event Action<StorageNode>? NodeInvoked;
    /// <summary>
    /// Receives null when the pointer leaves a shape or the map.
    /// </summary>
    public event Action<StorageNode>? NodeHovered;
    /// <summary>
    /// Receives the members of an "Other items" row.
    /// </summary>
    public event Action<IReadOnlyList<StorageNode>>? GroupInvoked;
    /// <summary>
    /// Counts Attach calls in the last Render; VisibleFlows counts Sankey flow shapes.
    /// </summary>
    public int VisibleNodes { get; private set; }
    public int VisibleFlows { get; private set; }
    /// <summary>
    /// Stays 0 unless the last Render drew a sunburst.
    /// </summary>
    internal double SunburstRadius { get; private set; }

    /// <summary>
    /// The hover parts are created here because InitializeHoverCard assembles them into the card
    /// and wires the timer ticks.
    /// </summary>
    public StorageMap()
    {
        // A transparent canvas takes pointer input over its empty space too, so leaving the map
        // and pressing on it reach the hover handlers.
        _canvas = new Canvas { Background = new SolidColorBrush(Colors.Transparent) };
        // The card never takes hit tests, so it cannot steal the pointer from the region under it.
        _hoverLayer = new Canvas { IsHitTestVisible = false };
        _hoverCard = new Border
        {
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8, 10, 8)
        };
        _hoverName = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _hoverSize = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold };
        _hoverDiskLabel = new TextBlock { Text = "on disk", FontSize = 12, VerticalAlignment = VerticalAlignment.Bottom };
        _hoverLocation = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        _hoverHint = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap };
        _hoverSwatch = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
        // Show and hide wait the same 100 ms delay.
        _hoverShowTimer = new() { Interval = TimeSpan.FromMilliseconds(HoverDelayMilliseconds) };
        _hoverHideTimer = new() { Interval = TimeSpan.FromMilliseconds(HoverDelayMilliseconds) };
        // The chart canvas goes in first; InitializeHoverCard adds the hover layer after it so the
        // card sits on top.
        Children.Add(_canvas);
        InitializeHoverCard();
        SizeChanged += OnSizeChanged;
        ActualThemeChanged += OnThemeChanged;
        PointerExited += OnMapPointerExited;
    }

    /// <summary>
    /// Every call redraws fully, but the palette is rebuilt only when the scope object changes or
    /// refreshPalette is set, so switching between sunburst and Sankey for the same scope keeps its
    /// colors.
    /// </summary>
    public void Show(StorageNode? scope, bool sankey, bool refreshPalette = false, DriveUsage? driveUsage = null, bool showHidden = false)
    {
        if (!ReferenceEquals(_scope, scope) || refreshPalette)
        {
            // A null scope clears the palette, and ColorFor then uses its fixed fallback color.
            _palette = scope is null ? null : new(scope, true);
        }

        _scope = scope;
        _sankey = sankey;
        _driveUsage = driveUsage;
        _showHidden = showHidden;
        Render();
    }

    /// <summary>
    /// The selection is the focus only while nothing is hovered; ApplyHighlight prefers the hovered
    /// node.
    /// </summary>
    public void Highlight(StorageNode? selected)
    {
        _selected = selected;
        ApplyHighlight();
    }

    public void Preview(StorageNode? hovered)
    {
        _hovered = hovered;
        ApplyHighlight();
    }

    /// <summary>
    /// Updates the preview and forwards the node to listeners, including null when the pointer
    /// leaves.
    /// </summary>
    void Hover(StorageNode? node)
    {
        Preview(node);
        NodeHovered?.Invoke(node!);
    }

    /// <summary>
    /// Symmetric: true when LocalPaths.Contains holds with either path as the container.
    /// </summary>
    static bool Related(StorageNode a, StorageNode b)
        => LocalPaths.Contains(a.Path, b.Path) || LocalPaths.Contains(b.Path, a.Path);

    /// <summary>
    /// Restyles the recorded shapes in place. Outside high contrast: with no focus each shape
    /// returns to the opacity recorded when it was attached; with a focus, related node shapes get
    /// 1 and related flows 0.65, unrelated node shapes 0.25 and unrelated flows 0.08. The focused
    /// node itself gets a 2 px ink outline; other node shapes get a 1 px panel stroke and flows
    /// none.
    /// </summary>
    void ApplyHighlight()
    {
        var focus = _hovered ?? _selected;
        foreach (var (node, shape, baseOpacity, flow) in _regions)
        {
            var related = focus is not null && Related(node, focus);
            var exact = ReferenceEquals(node, focus);
            shape.Opacity = SystemPalette.HighContrast ? 1
                : focus is null
                ? baseOpacity
                : related ? flow ? 0.65 : 1 : flow ? 0.08 : 0.25;
            shape.Stroke = exact && !flow ? Ink : flow ? null : Panel;
            shape.StrokeThickness = exact && !flow ? 2 : flow ? 0 : 1;
        }

        // Only the focused node's label gets the active background; in high contrast every label
        // gets the panel brush.
        foreach (var (node, button) in _labels)
        {
            button.Background = SystemPalette.HighContrast
                ? Panel
                : ReferenceEquals(node, focus)
                ? BrushResource("ActiveBrush", Colors.Transparent)
                : new SolidColorBrush(Colors.Transparent);
        }
    }

    /// <summary>
    /// Counts distinct nodes outlined thicker than 1 px, which ApplyHighlight gives only to the
    /// focused node, even when the node has more than one shape.
    /// </summary>
    internal int OutlinedNodeCount => _regions.Where(r => !r.Flow && r.Shape.StrokeThickness > 1)
        .Select(r => r.Node).Distinct().Count();
    /// <summary>
    /// Counts flows below 0.1 opacity, which are the 0.08 unrelated flows while something is
    /// focused.
    /// </summary>
    internal int DimmedFlowCount => _regions.Count(r => r.Flow && r.Shape.Opacity < 0.1);
    /// <summary>
    /// Falls back to a fixed blue-gray when the palette gives no color, including when there is no
    /// palette.
    /// </summary>
    internal Color ColorFor(StorageNode node) => _palette?.For(node) ?? ColorHelper.FromArgb(255, 136, 155, 170);

    /// <summary>
    /// In high contrast every node takes the system ink color, so region colors carry no family
    /// meaning there.
    /// </summary>
    Color FamilyColor(StorageNode node)
        => SystemPalette.HighContrast ? SystemPalette.Color("InkBrush") : ColorFor(node);
    StorageNode? _selected;
    StorageNode? _hovered;
    const int HoverDelayMilliseconds = 100;
    readonly Canvas _hoverLayer;
    readonly Border _hoverCard;
    readonly TextBlock _hoverName;
    readonly TextBlock _hoverSize;
    readonly TextBlock _hoverDiskLabel;
    readonly TextBlock _hoverLocation;
    readonly TextBlock _hoverHint;
    readonly Ellipse _hoverSwatch;
    readonly DispatcherTimer _hoverShowTimer;
    readonly DispatcherTimer _hoverHideTimer;
    /// <summary>
    /// The element whose content the card currently shows; null means no card is pending or shown.
    /// </summary>
    FrameworkElement? _hoverOwner;
    /// <summary>
    /// Card anchor in this control's coordinates: the pointer, or the bottom center of a
    /// keyboard-focused target.
    /// </summary>
    Point _hoverPosition;
    /// <summary>
    /// True when keyboard focus opened the card; pointer moves and exits then neither move nor hide
    /// it.
    /// </summary>
    bool _hoverKeyboard;

    /// <summary>
    /// Maps each hover target to the action that fills the card's text. A key being present also
    /// marks that the target's events are already wired. Render clears it because the old targets
    /// are discarded.
    /// </summary>
    readonly Dictionary<FrameworkElement, Action> _hoverContent = new();

    Brush Ink => BrushResource("InkBrush", Colors.Black);
    Brush Muted => BrushResource("MutedBrush", Colors.Gray);
    Brush Panel => BrushResource("PanelBrush", Colors.White);

    /// <summary>
    /// In high contrast the brush is built from the system color. Otherwise the visual tree is
    /// walked upward from this control and the first Brush stored under the key in an element's
    /// Resources wins. Failing that, a built-in color is chosen for the current theme, and keys not
    /// in the switch, such as "MapHoverBrush", use the caller's fallback.
    /// </summary>
    Brush BrushResource(string name, Color fallback)
    {
        if (SystemPalette.HighContrast) return new SolidColorBrush(SystemPalette.Color(name));
        for (DependencyObject? node = this; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node is FrameworkElement element && element.Resources.TryGetValue(name, out var resource)
                && resource is Brush brush)
            {
                return brush;
            }
        }

        var dark = ActualTheme == ElementTheme.Dark;
        return new SolidColorBrush(name switch
        {
            "InkBrush" => dark ? ColorHelper.FromArgb(255, 240, 244, 247) : ColorHelper.FromArgb(255, 24, 37, 44),
            "MutedBrush" => dark ? ColorHelper.FromArgb(255, 173, 189, 200) : ColorHelper.FromArgb(255, 92, 107, 117),
            "PanelBrush" => dark ? ColorHelper.FromArgb(255, 34, 42, 50) : ColorHelper.FromArgb(255, 248, 250, 251),
            "ActiveBrush" => dark ? ColorHelper.FromArgb(255, 48, 68, 75) : ColorHelper.FromArgb(255, 220, 233, 236),
            _ => fallback
        });
    }

    /// <summary>
    /// All derived state is reset before the size checks, so a control under 100 px in either
    /// direction, or with no scope, is left empty rather than showing stale shapes. _selected and
    /// _hovered survive, and the final ApplyHighlight reapplies them to the new shapes.
    /// </summary>
    void Render()
    {
        DismissHoverCard();
        _hoverContent.Clear();
        ContentsNodes = [];
        SunburstRadius = 0;
        _canvas.Children.Clear();
        _regions.Clear();
        _labels.Clear();
        VisibleNodes = 0;
        VisibleFlows = 0;
        HasUnmappedRegion = false;
        if (_scope is null || ActualWidth < 100 || ActualHeight < 100) return;

        if (ChartBytes <= 0)
        {
            // A 320 px wide message centered on the control; its wording depends on whether the
            // scope's allocation is known.
            Label(_scope.AllocationKnown ? "No allocated space in this folder." : "No measurable allocation. Some items were excluded.", ActualWidth / 2 - 160, ActualHeight / 2 - 20, 320, 16, Ink, true);
            return;
        }

        if (_sankey) RenderSankey(_scope);
        else RenderSunburst(_scope);
        ApplyHighlight();
    }

    /// <summary>
    /// Labels ignore hit tests so the pointer reaches the shapes underneath; the width is kept at
    /// least 1.
    /// </summary>
    TextBlock Label(string text, double x, double y, double width, double size, Brush brush, bool centered = false)
    {
        var label = new TextBlock { Text = text, Width = Math.Max(1, width), FontSize = size, Foreground = brush, TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false, TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left };
        Canvas.SetLeft(label, x);
        Canvas.SetTop(label, y);
        _canvas.Children.Add(label);
        return label;
    }

    /// <summary>
    /// Wires a node shape for hover card, automation name, preview and invoke, then records it with
    /// its current opacity as the baseline ApplyHighlight restores, so a shape's opacity must be
    /// set before this call.
    /// </summary>
    void Attach(Shape shape, StorageNode node)
    {
        shape.Tag = node;
        AttachHoverCard(shape, node);
        AutomationProperties.SetName(shape, $"{node.Name}, {Sizes.Format(node.AllocatedBytes)} on disk");
        shape.PointerEntered += (_, _) => Hover(node);
        shape.PointerExited += (_, _) => Hover(null);
        shape.PointerReleased += (_, e) =>
        {
            // Only a left-button release invokes; other buttons are ignored.
            if (e.GetCurrentPoint(shape).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased)
                NodeInvoked?.Invoke(node);
        };
        _regions.Add((node, shape, shape.Opacity, false));
        VisibleNodes++;
    }

    /// <summary>
    /// Worked sizes for a 600×500 control: radius = min(564, 468)/2 = 234, within the 40 to 400
    /// clamp; hole = 105.3; each of the three rings is (234 − 105.3)/3 = 42.9 px thick.
    /// </summary>
    void RenderSunburst(StorageNode scope)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        var radius = Math.Max(40, Math.Min(400, Math.Min(w - 36, h - 32) / 2));
        SunburstRadius = radius;
        var center = new Point(w / 2, h / 2);
        var hole = radius * 0.45;      // center space for the scope label
        var ring = (radius - hole) / 3;

        // Recursive: each child gets a share of its parent's sweep in proportion to bytes and
        // starts at the same angle, so its own children sit directly outside it. Recursion stops
        // after depth 2 or at a parent with no bytes.
        void Draw(StorageNode parent, int depth, double start, double sweep)
        {
            if (depth >= 3 || parent.AllocatedBytes <= 0) return;
            var angle = start;
            var shown = 0;
            // Largest first within each ring, by name when sizes tie.
            foreach (var child in parent.Children
                .OrderByDescending(n => n.AllocatedBytes).ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (!_showHidden && Hidden(child)) continue;
                // Example: a parent spanning π with 10 GB and a 2.5 GB child gives the child π/4.
                var childSweep = sweep * child.AllocatedBytes / parent.AllocatedBytes;
                if (childSweep <= 0) continue;
                // Segments of 0.008 rad (about 0.46°) or less are skipped, as is everything after
                // 160 drawn segments per parent, and their children are not drawn either; the
                // angle still advances, so their share stays as a gap.
                if (childSweep > 0.008 && shown++ < 160)
                {
                    var seg = new Microsoft.UI.Xaml.Shapes.Path
                    {
                        Data = Arc(center, hole + ring * depth + 1, hole + ring * (depth + 1) - 1, angle, childSweep),
                        Fill = new SolidColorBrush(FamilyColor(child)),
                        Stroke = Panel,
                        StrokeThickness = 1,
                        Opacity = 1 - depth * 0.1
                    };
                    _canvas.Children.Add(seg);
                    Attach(seg, child);
                    if (child.IsFolder) Draw(child, depth + 1, angle, childSweep);
                }
                angle += childSweep;
            }

            // Hidden children are skipped above without advancing the angle, so their combined
            // share is drawn after the visible ones, reaching from this ring to the outer edge
            // because it is never expanded. It is not attached, so it neither invokes nor
            // highlights.
            var hiddenBytes = _showHidden ? 0
                : parent.Children.Where(Hidden).Sum(n => n.AllocatedBytes);
            if (hiddenBytes > 0)
            {
                var seg = new Microsoft.UI.Xaml.Shapes.Path
                {
                    Data = Arc(center, hole + ring * depth + 1, radius - 1, angle, sweep * hiddenBytes / parent.AllocatedBytes),
                    Fill = Muted,
                    Stroke = Panel,
                    StrokeThickness = 1,
                    Opacity = 0.45
                };
                _canvas.Children.Add(seg);
                AutomationProperties.SetName(seg, $"{HiddenTitle}, {Sizes.Format(hiddenBytes)}. {HiddenExplanation}");
                AttachInformationHover(seg, HiddenTitle, hiddenBytes, HiddenExplanation);
            }
        }

        // Angles start at −π/2, twelve o'clock, and grow clockwise because screen y points down.
        var scopeSweep = 2 * Math.PI * scope.AllocatedBytes / ChartBytes;
        Draw(scope, 0, -Math.PI / 2, scopeSweep);

        // The not-mapped share continues in the innermost ring exactly where the scope's sweep
        // ends.
        if (NotMappedBytes > 0)
        {
            var unmapped = new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = Arc(center, hole + 1, hole + ring - 1, -Math.PI / 2 + scopeSweep, 2 * Math.PI * NotMappedBytes / ChartBytes),
                Fill = new SolidColorBrush(SystemPalette.HighContrast ? SystemPalette.Color("InkBrush") : ColorHelper.FromArgb(255, 136, 155, 170)),
                Stroke = Panel,
                StrokeThickness = 1
            };
            _canvas.Children.Add(unmapped);
            HasUnmappedRegion = true;
            AutomationProperties.SetName(unmapped, $"{UnmappedTitle}, {Sizes.Format(NotMappedBytes)}. {UnmappedExplanation}");
            AttachInformationHover(unmapped, UnmappedTitle, NotMappedBytes, UnmappedExplanation);
        }

        // Label the scope: name above the big size.
        var labels = new StackPanel { Width = hole * 1.8, Spacing = 4, IsHitTestVisible = false };
        // A root node shows the last segment of its path; if that comes back empty, the trimmed
        // path itself is the title.
        var title = scope.Parent is null ? Path.GetFileName(scope.Path.TrimEnd('\\')) : scope.Name;
        if (string.IsNullOrEmpty(title)) title = scope.Path.TrimEnd('\\');
        labels.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = radius >= 130 ? 14 : 12,
            MaxWidth = hole * 1.4,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ink,
            TextAlignment = TextAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // The formatted size is split at spaces into a large number and a small unit; with no
        // space, both runs hold the whole text.
        var parts = Sizes.Format(ChartBytes).Split(' ');
        labels.Children.Add(new TextBlock
        {
            Inlines =
            {
                new Run { Text = parts[0], FontSize = radius >= 170 ? 34 : radius >= 130 ? 31 : 22, FontWeight = FontWeights.SemiBold },
                new Run { Text = " " + parts[^1], FontSize = radius >= 130 ? 14 : 11 }
            },
            Foreground = Ink,
            TextAlignment = TextAlignment.Center
        });
        // "used on drive" appears only when drive usage is given with ExcessBytes of 0; otherwise
        // the caption is "on disk".
        labels.Children.Add(new TextBlock
        {
            Text = _driveUsage is { ExcessBytes: 0 } ? "used on drive" : "on disk",
            FontSize = radius >= 130 ? 12 : 10,
            Foreground = Muted,
            TextAlignment = TextAlignment.Center
        });
        // Measured before being placed so its desired height can center it vertically on the hole.
        labels.Measure(new(hole * 1.8, double.PositiveInfinity));
        Canvas.SetLeft(labels, center.X - hole * 0.9);
        Canvas.SetTop(labels, center.Y - labels.DesiredSize.Height / 2);
        _canvas.Children.Add(labels);
    }

    void RenderSankey(StorageNode scope)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Three bands side by side: the scope, its contents and their contents. Every row keeps a
        // slot at least as tall as its label, and rows sit 4 px apart.
        const double margin = 12, barWidth = 14, labelHeight = 20, gap = 4;
        var usable = h - 2 * margin;
        // Each band takes one third of the inner width, with its bars at the left edge of its
        // column.
        var column = (w - 2 * margin) / 3;
        // Rows per band are limited so at least half the height is left for the bars; a 600 px
        // control gives 576 / 48 = 12 rows.
        var rows = Math.Max(2, (int)(usable / (2 * (labelHeight + gap))));
        // Same fallback as the sunburst's center label: a drive root has no file name.
        var root = new BandItem { Title = MainWindow.NodeName(scope), Bytes = scope.AllocatedBytes, Node = scope, Color = FamilyColor(scope) };
        List<BandItem> first = [root];
        // The not-mapped share is a row of its own below the scope, filling the band up to
        // ChartBytes as the unmapped segment fills the circle.
        if (NotMappedBytes > 0)
        {
            first.Add(new BandItem
            {
                Title = UnmappedTitle,
                Bytes = NotMappedBytes,
                Color = SystemPalette.HighContrast ? SystemPalette.Color("InkBrush") : ColorHelper.FromArgb(255, 136, 155, 170)
            });
        }

        // Only the scope row is expanded; the not-mapped row has no node and gets no contents.
        // Each BuildContentsLayer call overwrites ContentsNodes, so it ends up holding the nodes
        // of the third band.
        var contents = BuildContentsLayer([root], rows);
        List<BandItem>[] bands = [first, contents, BuildContentsLayer(contents, rows)];
        // One scale for all bands, so children add up to their parent's bar. A row can cost its
        // label slot on top of its bar, so the slots of the fullest band come off the height first.
        var scale = Math.Max(0, usable - bands.Max(b => b.Count) * (labelHeight + gap)) / ChartBytes;
        for (var i = 0; i < bands.Length; i++)
        {
            foreach (var item in bands[i]) item.Height = Math.Max(2, item.Bytes * scale);
            // Each band is centered vertically, and each bar in the middle of its row's slot.
            var y = margin + (usable - bands[i].Sum(item => Math.Max(labelHeight, item.Height) + gap) + gap) / 2;
            foreach (var item in bands[i])
            {
                var slot = Math.Max(labelHeight, item.Height);
                item.X = margin + column * i;
                item.Y = y + (slot - item.Height) / 2;
                y += slot + gap;
            }
        }

        // Flows go first so bars and labels are drawn over them. A parent's right edge is shared
        // out among its children from the top, in the order they are listed.
        foreach (var parent in bands[0].Concat(bands[1]))
        {
            var top = parent.Y;
            foreach (var child in parent.Children)
            {
                var flow = new Microsoft.UI.Xaml.Shapes.Path
                {
                    Data = FlowBand(parent.X + barWidth, top, child.X, child.Y, child.Height),
                    Fill = new SolidColorBrush(child.Color),
                    Opacity = 0.35
                };
                _canvas.Children.Add(flow);
                // Grouped and hidden rows have no node; their flow belongs to the parent folder.
                _regions.Add((child.Node ?? parent.Node!, flow, flow.Opacity, true));
                VisibleFlows++;
                // The next child's flow starts where this one's ends, so the flows stack down the
                // parent's right edge by child height.
                top += child.Height;
            }
        }

        // Labels are borderless transparent buttons so they can take clicks and keyboard focus;
        // ApplyHighlight later swaps the background of those recorded in _labels.
        Button LabelButton(BandItem item, double x, double y, double width)
        {
            var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            text.Inlines.Add(new Run { Text = item.Title, Foreground = Ink });
            text.Inlines.Add(new Run { Text = "  " + Sizes.Format(item.Bytes), Foreground = Muted });
            var button = new Button
            {
                Content = text,
                Width = Math.Max(1, width),
                Height = labelHeight,
                FontSize = 12,
                Padding = new Thickness(4, 0, 4, 0),
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(Colors.Transparent)
            };
            Canvas.SetLeft(button, x);
            Canvas.SetTop(button, y);
            _canvas.Children.Add(button);
            return button;
        }

        for (var i = 0; i < bands.Length; i++)
        {
            foreach (var item in bands[i])
            {
                var bar = new Rectangle { Width = barWidth, Height = item.Height, Fill = new SolidColorBrush(item.Color) };
                Canvas.SetLeft(bar, item.X);
                Canvas.SetTop(bar, item.Y);
                _canvas.Children.Add(bar);
                // Labels sit right of the bar, over the flows, up to the next band (or the edge).
                var labelX = item.X + barWidth + 4;
                var labelY = item.Y + item.Height / 2 - labelHeight / 2;
                // Middle bands stop their label at the next column's left edge; the last band runs
                // to the right margin.
                var labelWidth = (i == bands.Length - 1 ? w - margin : item.X + column) - labelX;
                // Three kinds of rows: real nodes, "Other items" groups, and informational rows
                // with neither.
                if (item.Node is { } node)
                {
                    Attach(bar, node);
                    var button = LabelButton(item, labelX, labelY, labelWidth);
                    button.Click += (_, _) => NodeInvoked?.Invoke(node);
                    button.PointerEntered += (_, _) => Hover(node);
                    button.PointerExited += (_, _) => Hover(null);
                    // The label also gets the hover card so keyboard focus on it shows the card,
                    // since the focus path applies only to controls.
                    AttachHoverCard(button, node);
                    _labels.Add((node, button));
                }
                else if (item.Group is { } group)
                {
                    // "Other items (n)" lists its members instead of opening a folder.
                    bar.Opacity = 0.7;
                    AutomationProperties.SetName(bar, $"{item.Title}, {Sizes.Format(item.Bytes)} on disk");
                    bar.PointerReleased += (_, e) =>
                    {
                        if (e.GetCurrentPoint(bar).Properties.PointerUpdateKind == PointerUpdateKind.LeftButtonReleased)
                            GroupInvoked?.Invoke(group);
                    };
                    LabelButton(item, labelX, labelY, labelWidth).Click += (_, _) => GroupInvoked?.Invoke(group);
                }
                else
                {
                    // Hidden rows and the not-mapped share only explain themselves, as in the
                    // sunburst; they are not targets.
                    var hidden = item.Title == HiddenTitle;
                    var explanation = hidden ? HiddenExplanation : UnmappedExplanation;
                    if (hidden)
                    {
                        bar.Fill = Muted;
                        bar.Opacity = 0.45;
                    }
                    else HasUnmappedRegion = true;
                    AutomationProperties.SetName(bar, $"{item.Title}, {Sizes.Format(item.Bytes)}. {explanation}");
                    AttachInformationHover(bar, item.Title, item.Bytes, explanation);
                    Label($"{item.Title}  {Sizes.Format(item.Bytes)}", labelX + 4, labelY + 2, labelWidth - 4, 12, Muted);
                }
            }
        }
    }

    /// <summary>
    /// The left end has the same height as the child's bar, so each flow keeps its child's
    /// thickness from parent edge to child.
    /// </summary>
    static PathGeometry FlowBand(double x0, double y0, double x1, double y1, double height)
    {
        // Two S-curves with their control points halfway across, joined by straight ends at the
        // parent's edge and the child's bar.
        var mid = (x0 + x1) / 2;
        // Closing the figure draws the straight left end back to the start point.
        var figure = new PathFigure { StartPoint = new Point(x0, y0), IsClosed = true, IsFilled = true };
        figure.Segments.Add(new BezierSegment { Point1 = new Point(mid, y0), Point2 = new Point(mid, y1), Point3 = new Point(x1, y1) });
        figure.Segments.Add(new LineSegment { Point = new Point(x1, y1 + height) });
        figure.Segments.Add(new BezierSegment { Point1 = new Point(mid, y1 + height), Point2 = new Point(mid, y0 + height), Point3 = new Point(x0, y0 + height) });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Angles are in radians; with y pointing down, growing angles turn clockwise on screen.
    /// </summary>
    static Point Polar(Point c, double r, double angle) => new(c.X + r * Math.Cos(angle), c.Y + r * Math.Sin(angle));

    /// <summary>
    /// Builds a ring sector: outer arc clockwise, a straight line inward, the inner arc back
    /// counterclockwise, then closed to the start.
    /// </summary>
    static PathGeometry Arc(Point c, double inner, double outer, double start, double sweep)
    {
        // A full 2π sweep would end the arc on its own start point, where an arc segment draws
        // nothing, so the sweep stops just short.
        sweep = Math.Min(sweep, 2 * Math.PI - 0.0001);
        var figure = new PathFigure
        {
            StartPoint = Polar(c, outer, start),
            IsClosed = true,
            IsFilled = true
        };
        // Sweeps beyond π need the large-arc flag or the short way round would be drawn.
        figure.Segments.Add(new ArcSegment { Point = Polar(c, outer, start + sweep), Size = new Size(outer, outer), IsLargeArc = sweep > Math.PI, SweepDirection = SweepDirection.Clockwise });
        figure.Segments.Add(new LineSegment { Point = Polar(c, inner, start + sweep) });
        figure.Segments.Add(new ArcSegment { Point = Polar(c, inner, start), Size = new Size(inner, inner), IsLargeArc = sweep > Math.PI, SweepDirection = SweepDirection.Counterclockwise });
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Every node shape and flow from the last Render, with the opacity to restore when nothing is
    /// focused.
    /// </summary>
    readonly List<(StorageNode Node, Shape Shape, double Opacity, bool Flow)> _regions = new();
    readonly List<(StorageNode Node, Button Button)> _labels = new();

    /// <summary>
    /// Lays the card out as a swatch and name row, a size and "on disk" row, a location line and a
    /// hint. The shadow is cast onto the chart canvas, and the Z translation lifts the card so the
    /// shadow shows.
    /// </summary>
    void InitializeHoverCard()
    {
        var content = new Grid { ColumnSpacing = 6 };
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.Children.Add(_hoverSwatch);
        Grid.SetColumn(_hoverName, 1);
        content.Children.Add(_hoverName);
        var amount = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        amount.Children.Add(_hoverSize);
        amount.Children.Add(_hoverDiskLabel);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(content);
        stack.Children.Add(amount);
        stack.Children.Add(_hoverLocation);
        _hoverHint.Margin = new Thickness(0, 3, 0, 0);
        stack.Children.Add(_hoverHint);
        _hoverCard.Child = stack;
        var shadow = new ThemeShadow();
        shadow.Receivers.Add(_canvas);
        _hoverCard.Shadow = shadow;
        _hoverCard.Translation = new Vector3(0, 0, 24);
        _hoverLayer.Children.Add(_hoverCard);
        Children.Add(_hoverLayer);

        // The show timer acts once: it stops itself and shows the card only if an owner is still
        // set.
        _hoverShowTimer.Tick += (_, _) =>
        {
            _hoverShowTimer.Stop();
            if (_hoverOwner is not null)
            {
                ShowHoverCard();
            }
        };
        _hoverHideTimer.Tick += (_, _) => DismissHoverCard();
        // Exit events whose point is still inside the map leave the card alone; only leaving the
        // map's bounds dismisses it.
        _canvas.PointerExited += (_, e) =>
        {
            var position = e.GetCurrentPoint(this).Position;
            if (position.X < 0 || position.Y < 0 || position.X >= ActualWidth || position.Y >= ActualHeight)
            {
                DismissHoverCard();
            }
        };
        _canvas.PointerCanceled += (_, _) => DismissHoverCard();
        _canvas.PointerPressed += (_, _) => DismissHoverCard();
        KeyDown += (_, e) => { if (e.Key == VirtualKey.Escape) DismissHoverCard(); };
        Unloaded += (_, _) => DismissHoverCard();
    }

    /// <summary>
    /// The content action runs when hovering starts, so size and share reflect ChartBytes at that
    /// moment. A node of unknown allocation gets a "≥" prefix and no percentage. The share is
    /// clamped to 0–100 with at most one decimal: 3 GB of 12 GB reads "25% of view", 1 of 3 reads
    /// "33.3% of view".
    /// </summary>
    void AttachHoverCard(FrameworkElement target, StorageNode node)
    {
        AttachHoverEvents(target, () =>
        {
            var unknown = node.AllocationKnown ? "" : "≥ ";
            _hoverName.Text = node.Parent is null ? node.Path.TrimEnd('\\') : node.Name;
            _hoverSize.Text = unknown + Sizes.Format(node.AllocatedBytes);
            _hoverDiskLabel.Visibility = Visibility.Visible;
            var portion = node.AllocationKnown && ChartBytes > 0
                ? $"{Math.Clamp(100.0 * node.AllocatedBytes / ChartBytes, 0, 100):0.#}% of view"
                : "";
            _hoverLocation.Text = string.IsNullOrEmpty(portion) ? HoverLocation(node) : portion + " · " + HoverLocation(node);
            _hoverLocation.Visibility = Visibility.Visible;
            _hoverHint.Text = "";
            _hoverSwatch.Fill = new SolidColorBrush(SystemPalette.HighContrast ? SystemPalette.Color("InkBrush") : ColorFor(node));
        });
        AutomationProperties.SetHelpText(target, $"{node.Path}. {(node.AllocationKnown ? "" : "At least ")}{Sizes.Format(node.AllocatedBytes)} on disk. {(node.IsFolder ? "Open folder" : "Inspect file")}.");
    }

    /// <summary>
    /// Paths are shown relative to the scope: with scope C:\Data, the node C:\Data\Photos\Raw reads
    /// Photos\Raw; the scope itself shows its full path.
    /// </summary>
    string HoverLocation(StorageNode node) => _scope is null || ReferenceEquals(node, _scope)
        ? node.Path
        : Path.GetRelativePath(_scope.Path, node.Path);

    /// <summary>
    /// Used for regions that are not nodes; the hint line depends on which of the two titles is
    /// passed.
    /// </summary>
    void AttachInformationHover(FrameworkElement target, string title, long bytes, string explanation)
    {
        AttachHoverEvents(target, () =>
        {
            _hoverName.Text = title;
            _hoverSize.Text = Sizes.Format(bytes);
            _hoverDiskLabel.Visibility = Visibility.Visible;
            _hoverLocation.Text = explanation;
            _hoverLocation.Visibility = Visibility.Visible;
            _hoverHint.Text = title == HiddenTitle ? "Names hidden by your view settings"
                : title == UnmappedTitle ? "Storage information · not a file" : "";
            _hoverSwatch.Fill = Muted;
        });
        AutomationProperties.SetHelpText(target, explanation);
    }

    /// <summary>
    /// The first registration for an element subscribes its handlers; later calls replace the
    /// content action only, so handlers are never added twice. Mouse and pen pointers open the
    /// card; other pointer types do not. Keyboard focus opens it at once for controls, anchored
    /// under the target's bottom center.
    /// </summary>
    void AttachHoverEvents(FrameworkElement target, Action content)
    {
        if (_hoverContent.TryAdd(target, content))
        {
            target.PointerEntered += (_, e) =>
            {
                if (e.Pointer.PointerDeviceType is PointerDeviceType.Mouse or PointerDeviceType.Pen)
                {
                    BeginHoverCard(target, e.GetCurrentPoint(this).Position);
                }
            };
            target.PointerMoved += (_, e) =>
            {
                // Only the owning target moves the card, and a keyboard-opened card stays put.
                if (ReferenceEquals(_hoverOwner, target) && !_hoverKeyboard)
                {
                    _hoverPosition = e.GetCurrentPoint(this).Position;
                    if (_hoverCard.Visibility == Visibility.Visible) PositionHoverCard();
                }
            };
            target.PointerExited += (_, _) => EndHoverCard(target);
            target.GotFocus += (_, _) =>
            {
                if (target is Control && target.FocusState == FocusState.Keyboard)
                {
                    BeginHoverCard(
                        target,
                        target.TransformToVisual(this).TransformPoint(new Point(target.ActualWidth / 2, target.ActualHeight)),
                        true);
                }
            };
            target.LostFocus += (_, _) =>
            {
                // A pointer-opened card is left alone when focus moves.
                if (_hoverKeyboard && ReferenceEquals(_hoverOwner, target)) DismissHoverCard();
            };
        }
        else
        {
            _hoverContent[target] = content;
        }
    }

    /// <summary>
    /// Both timers are stopped and the content filled before deciding, so ShowHoverCard reads the
    /// new hint text. If a card is already visible, as when moving between targets, or keyboard
    /// focus opened it, it shows immediately; otherwise it waits the show delay.
    /// </summary>
    void BeginHoverCard(FrameworkElement owner, Point position, bool keyboard = false)
    {
        _hoverHideTimer.Stop();
        _hoverShowTimer.Stop();
        _hoverOwner = owner;
        _hoverPosition = position;
        _hoverKeyboard = keyboard;
        _hoverContent[owner]();
        if (_hoverCard.Visibility == Visibility.Visible || keyboard)
        {
            ShowHoverCard();
        }
        else
        {
            _hoverShowTimer.Start();
        }
    }

    /// <summary>
    /// Exits from a target that no longer owns the card, and keyboard-opened cards, are ignored.
    /// The hide is delayed, so entering another target within 100 ms stops the hide timer in
    /// BeginHoverCard and switches the card without it disappearing.
    /// </summary>
    void EndHoverCard(FrameworkElement owner)
    {
        if (!ReferenceEquals(_hoverOwner, owner) || _hoverKeyboard) return;
        _hoverShowTimer.Stop();
        _hoverHideTimer.Start();
    }

    /// <summary>
    /// Colors are resolved at show time so theme and high-contrast changes apply; a border appears
    /// only in high contrast.
    /// </summary>
    void ShowHoverCard()
    {
        _hoverCard.Background = SystemPalette.HighContrast
            ? Panel
            : BrushResource("MapHoverBrush", ActualTheme == ElementTheme.Dark ? ColorHelper.FromArgb(255, 45, 55, 64) : Colors.White);
        _hoverCard.BorderBrush = Ink;
        _hoverCard.BorderThickness = new Thickness(SystemPalette.HighContrast ? 1 : 0);
        _hoverName.Foreground = _hoverSize.Foreground = Ink;
        _hoverDiskLabel.Foreground = _hoverLocation.Foreground = _hoverHint.Foreground = Muted;
        _hoverHint.Visibility = string.IsNullOrEmpty(_hoverHint.Text) ? Visibility.Collapsed : Visibility.Visible;
        _hoverCard.Visibility = Visibility.Visible;
        PositionHoverCard();
    }

    /// <summary>
    /// The card is at most 224 px wide and is measured for its height. It sits 18 px right of the
    /// anchor and 22 px below (10 for keyboard), and flips left or up when it would come within 10
    /// px of an edge. Example: width 800, pointer x 700 and a 224 px card give 942 &gt; 790, so
    /// left = 700 − 224 − 18 = 458. The result is then clamped inside a 10 px margin.
    /// </summary>
    void PositionHoverCard()
    {
        _hoverCard.Width = Math.Min(224, Math.Max(1, ActualWidth - 20));
        _hoverCard.Measure(new Size(_hoverCard.Width, double.PositiveInfinity));
        var size = _hoverCard.DesiredSize;
        var left = _hoverPosition.X + 18;
        if (left + size.Width > ActualWidth - 10)
        {
            left = _hoverPosition.X - size.Width - 18;
        }

        var top = _hoverPosition.Y + (_hoverKeyboard ? 10 : 22);
        if (top + size.Height > ActualHeight - 10)
        {
            top = _hoverPosition.Y - size.Height - 14;
        }

        Canvas.SetLeft(_hoverCard, Math.Clamp(left, 10,
            Math.Max(10, ActualWidth - size.Width - 10)));
        Canvas.SetTop(_hoverCard, Math.Clamp(top, 10,
            Math.Max(10, ActualHeight - size.Height - 10)));
    }

    /// <summary>
    /// Clearing the owner makes a show tick that is still pending do nothing.
    /// </summary>
    internal void DismissHoverCard()
    {
        _hoverShowTimer.Stop();
        _hoverHideTimer.Stop();
        _hoverOwner = null;
        _hoverKeyboard = false;
        _hoverCard.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The nodes (not groups or informational rows) of the most recently built Sankey layer.
    /// </summary>
    internal IReadOnlyList<StorageNode> ContentsNodes { get; private set; } = [];

    /// <summary>
    /// One Sankey row. Node is set for real nodes, Group for "Other items" rows, neither for hidden
    /// and not-mapped rows. Children, in the order added, set the order in which flows stack on the
    /// row's edge; X, Y and Height are filled in by the layout.
    /// </summary>
    sealed class BandItem
    {
        public required string Title;
        public required long Bytes;
        public StorageNode? Node;
        public IReadOnlyList<StorageNode>? Group;
        public BandItem? Parent;
        public List<BandItem> Children = [];
        public double Y, Height, X;
        public Color Color;
    }

    /// <summary>
    /// Chooses the next band's rows within budget. Each parent with hidden children first reserves
    /// one row. Branches, largest first child first, are included while rows remain: a multi-child
    /// branch takes its top child plus a leftover row (2 rows), or with one row left collapses
    /// wholly into "Other items" (1 row); a single-child branch costs 1. Remaining rows go, one at
    /// a time, to the branch whose next child is largest, keeping two or more leftovers. Example:
    /// budget 5; A holds 40, 30, 20, 10 and B holds 35: A costs 2, B 1, then A gains 30 and 20, and
    /// its lone leftover 10 gets its own row.
    /// </summary>
    List<BandItem> BuildContentsLayer(List<BandItem> parents, int budget)
    {
        var branches = parents
            .Where(p => p.Node is { IsFolder: true })
            .Select(p => new ContentsBranch(p, p.Node!.Children
                .Where(n => n.AllocatedBytes > 0 && (_showHidden || !Hidden(n)))
                .OrderByDescending(n => n.AllocatedBytes).ToArray()))
            .Where(b => b.Nodes.Length > 0)
            .ToArray();
        // Take(budget) caps the reservations, so visibleBudget never goes below zero.
        var hiddenParents = _showHidden ? [] : parents
            .Where(p => p.Node is { IsFolder: true } && p.Node.Children.Any(
                n => Hidden(n) && n.AllocatedBytes > 0))
            .Take(budget)
            .ToArray();
        var visibleBudget = budget - hiddenParents.Length;
        foreach (var branch in branches.OrderByDescending(b => b.Nodes[0].AllocatedBytes))
        {
            if (visibleBudget == 0) break;
            branch.Included = true;
            branch.Take = branch.Nodes.Length == 1 || visibleBudget >= 2 ? 1 : 0;
            visibleBudget -= branch.Nodes.Length == 1 || branch.Take == 0 ? 1 : 2;
        }

        while (visibleBudget > 0)
        {
            var nextBranch = branches
                .Where(b => b.Included && b.Nodes.Length - b.Take > 1)
                .OrderByDescending(b => b.Nodes[b.Take].AllocatedBytes)
                .FirstOrDefault();
            if (nextBranch is null) break;
            nextBranch.Take++;
            visibleBudget--;
        }

        var next = new List<BandItem>();
        // Rows come out grouped by parent in the parents' order, not by size; branches left out
        // get no rows and no flows.
        foreach (var branch in branches.Where(b => b.Included))
        {
            void Add(StorageNode node)
            {
                var item = new BandItem
                {
                    Title = node.Name,
                    Bytes = node.AllocatedBytes,
                    Node = node,
                    Parent = branch.Parent,
                    Color = FamilyColor(node)
                };
                next.Add(item);
                // Linking the row into its parent's Children gives it a flow in RenderSankey.
                branch.Parent.Children.Add(item);
            }

            foreach (var node in branch.Nodes.Take(branch.Take)) Add(node);
            var rest = branch.Nodes.Skip(branch.Take).ToArray();
            // A single leftover node is shown on its own rather than as
            // "Other items (1)"; several share one row.
            if (rest.Length == 1) Add(rest[0]);
            else if (rest.Length > 1)
            {
                var item = new BandItem
                {
                    Title = $"Other items ({rest.Length})",
                    Bytes = rest.Sum(n => n.AllocatedBytes),
                    Group = rest,
                    Parent = branch.Parent,
                    Color = branch.Parent.Color
                };
                next.Add(item);
                branch.Parent.Children.Add(item);
            }
        }

        // Hidden rows are added after all visible rows, so in each parent their flow stacks last.
        foreach (var parent in hiddenParents)
        {
            var hiddenBytes = _showHidden ? 0
                : parent.Node!.Children.Where(Hidden).Sum(n => n.AllocatedBytes);
            if (hiddenBytes == 0) continue;
            var item = new BandItem
            {
                Title = HiddenTitle,
                Bytes = hiddenBytes,
                Parent = parent,
                Color = ColorHelper.FromArgb(255, 136, 155, 170)
            };
            next.Add(item);
            parent.Children.Add(item);
        }

        // Groups and informational rows have no node and are left out.
        ContentsNodes = next.Where(item => item.Node is not null).Select(item => item.Node!).ToArray();
        return next;
    }

    /// <summary>
    /// Take is how many of the largest children get their own row before the leftover; Included
    /// marks whether the branch gets any rows at all.
    /// </summary>
    sealed class ContentsBranch(BandItem parent, StorageNode[] nodes)
    {
        public BandItem Parent = parent;
        public StorageNode[] Nodes = nodes;
        public int Take;
        public bool Included;
    }

    void OnSizeChanged(object sender, SizeChangedEventArgs e) => Render();
    /// <summary>
    /// Colors and brushes are resolved while drawing, so a theme change needs a full redraw.
    /// </summary>
    void OnThemeChanged(FrameworkElement sender, object args) => Render();
    /// <summary>
    /// Leaving the whole map clears the preview and sends null to NodeHovered listeners.
    /// </summary>
    void OnMapPointerExited(object sender, PointerRoutedEventArgs e) => Hover(null);
}
