/*
 * Shows a finished PowerPoint deck read-only. Whenever the composer reports a change, Refresh
 * compares its result session id with the one last requested; if they differ, it cancels any
 * running load, clears the view and starts LoadAsync. LoadAsync downloads the file into a
 * size-capped memory stream, parses it on the thread pool with ReadDeck into plain Deck, Slide and
 * SlideText records, then adds one thumbnail button per slide and selects the first. Select and
 * UpdateNavigation keep the preview, the thumbnail highlight and the previous and next buttons in
 * step with _index. Render draws each text shape as a positioned TextBlock on a canvas scaled by a
 * Viewbox.
 */
using System.ComponentModel;
using System.IO;
using ZENVEVAN.Infrastructure.Services;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace ZenveVan.WinUI.Views;

/// <summary>
/// Clean PowerPoint viewer
/// for the completed artifact; navigates slides without exposing or editing the file.
/// </summary>
public sealed class PresentationViewer : UserControl, IDisposable
{
    readonly PresentationComposer _composer;
    readonly IAssistantWorkflowOrchestrator? _api;
    readonly ContentControl _display = new();
    readonly StackPanel _thumbnails = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
    readonly TextBlock _status = ZalsaliaDesign.Text("Здесь появится готовая презентация.", 16, true, false);
    readonly TextBlock _position = ZalsaliaDesign.Text("—", 16);
    readonly Button _previous = new() { Content = "Предыдущий слайд" }, _next = new() { Content = "Следующий слайд" };
    readonly Button _retry = new() { Content = "Повторить загрузку презентации" };
    readonly ProgressRing _loading = new() { Width = 28, Height = 28, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Token source of the load in flight. LoadAsync compares against it after its awaits, so a
    /// load that has been superseded leaves the UI alone.
    /// </summary>
    CancellationTokenSource? _request;
    /// <summary>
    /// Session id whose deck is shown or loading. Refresh returns early when the composer's id
    /// equals it, so repeated notifications for the same result do not reload.
    /// </summary>
    Guid? _requested;
    /// <summary>
    /// Null while nothing is loaded; every navigation method treats null as having no slides.
    /// </summary>
    Deck? _deck;
    int _index;
    bool _disposed;

    public int SlideCount => _deck?.Slides.Count ?? 0;
    public int SelectedIndex => _index;

    public PresentationViewer(PresentationComposer composer, IAssistantWorkflowOrchestrator? api)
    {
        _composer = composer;
        _api = api;
        _previous.Click += (_, _) => Select(_index - 1);
        _next.Click += (_, _) => Select(_index + 1);
        // Clearing _requested lets Refresh get past its equality check, so the same id is
        // downloaded again.
        _retry.Click += (_, _) => { _requested = null; Refresh(); };
        _display.MinHeight = 240;
        var scroll = new ScrollViewer { Content = _thumbnails, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled };
        Content = FluentControls.Card("Готовая презентация",
            _status, _loading, _retry, _display, scroll, ZalsaliaDesign.Row(_previous, _position, _next));
        // Retry stays hidden until a load fails or is cancelled. With no deck yet,
        // UpdateNavigation disables both arrows and shows a dash.
        _retry.Visibility = Visibility.Collapsed; UpdateNavigation();
        _composer.PropertyChanged += Changed;
        // Picks up a result that already exists before the first change notification.
        Refresh();
    }

    /// <summary>
    /// Reacts to any property change; Refresh itself filters out notifications that leave the id
    /// the same.
    /// </summary>
    void Changed(object? sender, PropertyChangedEventArgs args) => Refresh();

    void Refresh()
    {
        if (_disposed) return;
        var id = _composer.ResultSessionId;
        // Nullable comparison, so null equals null and a repeated no-result state also returns
        // here.
        if (id == _requested) return;
        // The previous load sees that _requested or _request has changed and leaves the UI
        // untouched.
        _request?.Cancel();
        _requested = id; _deck = null; _index = 0; _display.Content = null; _thumbnails.Children.Clear(); UpdateNavigation();
        _retry.Visibility = Visibility.Collapsed;
        if (id is null)
        {
            _loading.IsActive = false; _loading.Visibility = Visibility.Collapsed;
            _status.Text = "Здесь появится готовая презентация.";
            return;
        }
        // _requested is already set to id, so this message stays until the id changes or retry is
        // pressed.
        if (_api is null) { _status.Text = "Просмотр недоступен: подключение к сервису не настроено."; return; }
        _ = LoadAsync(id.Value);
    }

    async Task LoadAsync(Guid id)
    {
        // A single 45-second timeout covers both the download and the parse.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        _request = cts;
        _loading.IsActive = true; _loading.Visibility = Visibility.Visible;
        _status.Text = "Загружаем готовую презентацию…";
        try
        {
            byte[] bytes;
            using (var stream = new BoundedArtifactStream())
            {
                // _api cannot be null here, because Refresh returns before calling LoadAsync when
                // it is.
                await _api!.DownloadPresentationPptxAsync(id, stream, cts.Token);
                bytes = stream.ToArray();
            }
            // Parsing runs off the UI thread; ReadDeck checks the token between slides.
            var deck = await Task.Run(() => ReadDeck(bytes, cts.Token), cts.Token);
            // The result is dropped without a message after disposal, a newer request, or
            // cancellation.
            if (_disposed || _requested != id || _request != cts || cts.IsCancellationRequested) return;
            _deck = deck;
            for (var i = 0; i < deck.Slides.Count; i++)
            {
                var index = i;
                var thumb = new Button { Content = Render(deck, i), Width = 150, Height = 120, Padding = new(4) };
                AutomationProperties.SetName(thumb, $"Слайд {i + 1}");
                thumb.Click += (_, _) => Select(index);
                _thumbnails.Children.Add(thumb);
            }
            _status.Text = "Готовый PowerPoint · только просмотр"; Select(0);
        }
        catch (OperationCanceledException) when (!_disposed && _requested == id && _request == cts)
        {
            _status.Text = "Загрузка прервана. Можно повторить.";
            _retry.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
            if (!_disposed && _requested == id && _request == cts)
            {
                _status.Text = "Не удалось показать презентацию. Повторите загрузку или сохраните PowerPoint.";
                _retry.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            // Only the current load clears _request and the spinner, so a superseded load cannot
            // hide the spinner of a newer one.
            if (_request == cts)
            {
                _request = null;
                if (!_disposed) { _loading.IsActive = false; _loading.Visibility = Visibility.Collapsed; }
            }
        }
    }

    /// <summary>
    /// Caps the download at 16 MiB by checking before each write. A write starting at Position 16
    /// MiB minus 10 with 20 bytes throws, and the failure shows the retry message.
    /// </summary>
    sealed class BoundedArtifactStream : MemoryStream
    {
        void Check(int count) { if (Position + count > 16 * 1024 * 1024) throw new InvalidDataException("artifact_size"); }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) { Check(count); return base.WriteAsync(buffer, offset, count, token); }
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default) { Check(buffer.Length); return base.WriteAsync(buffer, token); }
    }

    void Select(int index)
    {
        // Out-of-range indices are ignored, so stepping before the first or past the last slide
        // does nothing.
        if (_deck is null || index < 0 || index >= _deck.Slides.Count) return;
        _index = index;
        _display.Content = new Border { Background = ZalsaliaDesign.Brush("#FFFFFF"), BorderBrush = ZalsaliaDesign.Brush("#DCD1F5"), BorderThickness = new(1), Child = Render(_deck, index) };
        UpdateNavigation();
        // The cast relies on LoadAsync adding only buttons to the thumbnail panel.
        for (var i = 0; i < _thumbnails.Children.Count; i++) ((Button)_thumbnails.Children[i]).BorderBrush = ZalsaliaDesign.Brush(i == index ? "#7630FF" : "#DCD1F5");
    }

    void UpdateNavigation()
    {
        _previous.IsEnabled = _deck is not null && _index > 0;
        // With 5 slides and _index 4, 4 + 1 < 5 is false, so Next is disabled and the position
        // reads 5 / 5.
        _next.IsEnabled = _deck is not null && _index + 1 < _deck.Slides.Count;
        _position.Text = _deck is null ? "—" : $"{_index + 1} / {_deck.Slides.Count}";
    }

    static Viewbox Render(Deck deck, int index)
    {
        // The canvas uses the slide size in pixels; the Viewbox then scales it uniformly to fit
        // the available space.
        var root = new Canvas { Width = deck.Width, Height = deck.Height, Background = ZalsaliaDesign.Brush("#FFFFFF") };
        foreach (var shape in deck.Slides[index].Shapes)
        {
            var text = new TextBlock
            {
                Text = shape.Text,
                FontFamily = new(shape.Font),
                FontSize = shape.Size,
                FontWeight = shape.Bold ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal,
                FontStyle = shape.Italic ? Windows.UI.Text.FontStyle.Italic : Windows.UI.Text.FontStyle.Normal,
                Foreground = ZalsaliaDesign.Brush("#000000"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = shape.Center ? TextAlignment.Center : TextAlignment.Left,
                Width = Math.Max(1, shape.Width - 19.2),
                Height = Math.Max(1, shape.Height - 9.6),
                IsTextSelectionEnabled = true
            };
            // Text is inset 9.6 horizontally and 4.8 vertically. A shape at X 50 with width 200
            // gives a TextBlock at left 59.6 with width 180.8.
            Canvas.SetLeft(text, shape.X + 9.6);
            Canvas.SetTop(text, shape.Y + 4.8);
            root.Children.Add(text);
        }
        // Clipping keeps text that overflows a shape from drawing outside the slide area.
        root.Clip = new RectangleGeometry { Rect = new(0, 0, deck.Width, deck.Height) };
        return new Viewbox { Child = root, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Stretch, MaxHeight = 360 };
    }

    public static Deck ReadDeck(byte[] bytes, CancellationToken ct = default)
    {
        // Uses the same 16 MiB limit as the download stream, and also rejects empty input.
        if (bytes.Length > 16 * 1024 * 1024 || bytes.Length == 0) throw new InvalidDataException("artifact_size");
        using var ms = new MemoryStream(bytes, false);
        // MaxCharactersInPart limits how much XML any single part may contain.
        using var document = PresentationDocument.Open(ms, false, new()
        {
            MaxCharactersInPart = 2_000_000
        });
        var part = document.PresentationPart ?? throw new InvalidDataException("presentation_missing");
        var presentation = part.Presentation ?? throw new InvalidDataException("presentation_missing");
        var size = presentation.SlideSize ?? throw new InvalidDataException("slide_size_missing");
        // Converts EMU to pixels at 9525 per pixel (914400 per inch divided by 96). A 12192000 by
        // 6858000 slide becomes 1280 by 720.
        var width = (size.Cx?.Value ?? 0) / 9525.0;
        var height = (size.Cy?.Value ?? 0) / 9525.0;
        // A missing size gives 0, which is rejected here along with sizes over 10000.
        if (width is < 1 or > 10000 || height is < 1 or > 10000) throw new InvalidDataException("slide_size");
        var ids = presentation.SlideIdList?.Elements<P.SlideId>().ToArray() ?? [];
        int count = ids.Length;
        // Accepts between 1 and 40 slides.
        if (count is < 1 or > 40) throw new InvalidDataException("slide_count");
        var slides = new List<Slide>();
        foreach (var id in ids)
        {
            ct.ThrowIfCancellationRequested();
            // A relationship that does not resolve to a slide part is reported as slide_missing.
            var slide = (part.GetPartById(id.RelationshipId!) as SlidePart)?.Slide ?? throw new InvalidDataException("slide_missing");
            var tree = slide.CommonSlideData?.ShapeTree ?? throw new InvalidDataException("shape_tree_missing");
            // Any picture, connector, graphic frame or group shape rejects the whole deck instead
            // of drawing only part of it.
            if (tree.ChildElements.Any(e => e is not P.NonVisualGroupShapeProperties && e is not P.GroupShapeProperties && e is not P.Shape)) throw new InvalidDataException("unsupported_drawing");
            var shapes = new List<SlideText>();
            foreach (var shape in tree.Elements<P.Shape>())
            {
                // Checked before each add, so the 101st shape on a slide throws.
                if (shapes.Count >= 100) throw new InvalidDataException("shape_count");
                var transform = shape.ShapeProperties?.GetFirstChild<D.Transform2D>() ?? throw new InvalidDataException("shape_transform");
                // A shape without a text body is rejected.
                var paragraphs = shape.TextBody?.Elements<D.Paragraph>().ToArray() ?? throw new InvalidDataException("shape_text");
                // Formatting comes from the first run in the whole shape and applies to all of its
                // text.
                var properties = paragraphs.SelectMany(p => p.Elements<D.Run>()).ToArray().FirstOrDefault()?.RunProperties;
                // Paragraphs are joined with newlines. Only run text is collected, so breaks and
                // fields inside a paragraph are left out.
                var text = string.Join("\n", paragraphs.Select(p => string.Concat(p.Elements<D.Run>().Select(r => r.Text?.Text ?? ""))));
                if (text.Length > 100000) throw new InvalidDataException("shape_text_size");
                shapes.Add(new(
                    (transform.Offset?.X?.Value ?? 0) / 9525.0,
                    (transform.Offset?.Y?.Value ?? 0) / 9525.0,
                    (transform.Extents?.Cx?.Value ?? 0) / 9525.0,
                    (transform.Extents?.Cy?.Value ?? 0) / 9525.0,
                    text,
                    properties?.GetFirstChild<D.LatinFont>()?.Typeface?.Value ?? "Times New Roman",
                    (properties?.FontSize?.Value ?? 2400) / 100.0 * 96 / 72,
                    properties?.Bold?.Value == true,
                    properties?.Italic?.Value == true,
                    paragraphs.FirstOrDefault()?.ParagraphProperties?.Alignment?.Value == D.TextAlignmentTypeValues.Center));
            }
            slides.Add(new(shapes));
        }
        return new(width, height, slides);
    }

    public sealed record SlideText(double X, double Y, double Width, double Height, string Text, string Font, double Size, bool Bold, bool Italic, bool Center);
    public sealed record Slide(IReadOnlyList<SlideText> Shapes);
    public sealed record Deck(double Width, double Height, IReadOnlyList<Slide> Slides);

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _composer.PropertyChanged -= Changed;
        // Cancelling the in-flight load is paired with _disposed, which LoadAsync checks before
        // touching any UI.
        _request?.Cancel(); _deck = null; _display.Content = null; _thumbnails.Children.Clear();
    }
}
