/*
 * A WinUI control that shows three text segments (answer, solution, explanation) in a WebView2
 * page served from the app's Assets/Solve folder, and exports that page's rendered math to a Word
 * file. The Loaded event runs StartAsync, which restricts the browser and navigates to the page.
 * The page's "initialized" message sets _ready and calls Update. From then on, property and theme
 * changes post the segments and theme colors to the page. ExportDocxAsync reads sections back from
 * the page by script, and WriteDocx builds, validates and atomically replaces the DOCX. Dispose
 * turns later calls into no-ops, or into errors for export.
 */
using DocumentFormat.OpenXml;
using OfficeMath = DocumentFormat.OpenXml.Math.OfficeMath;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using System.IO;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Windows.Storage.Streams;

namespace ZenveVan.WinUI.Views;

public sealed class SolveMathView : UserControl, IDisposable
{
    /// <summary>
    /// All three properties share Changed, so setting any one of them calls Update, which resends
    /// all three segments.
    /// </summary>
    public static readonly DependencyProperty AnswerProperty = DependencyProperty.Register(
        nameof(Answer), typeof(string), typeof(SolveMathView), new PropertyMetadata("", Changed));
    public static readonly DependencyProperty SolutionProperty = DependencyProperty.Register(
        nameof(Solution), typeof(string), typeof(SolveMathView), new PropertyMetadata("", Changed));
    public static readonly DependencyProperty ExplanationProperty = DependencyProperty.Register(
        nameof(Explanation), typeof(string), typeof(SolveMathView), new PropertyMetadata("", Changed));
    public WebView2 Browser { get; } = new() { Height = 640, MinWidth = 0 };

    public string Answer
    {
        get => (string)GetValue(AnswerProperty);
        set => SetValue(AnswerProperty, value);
    }

    public string Solution
    {
        get => (string)GetValue(SolutionProperty);
        set => SetValue(SolutionProperty, value);
    }

    public string Explanation
    {
        get => (string)GetValue(ExplanationProperty);
        set => SetValue(ExplanationProperty, value);
    }

    /// <summary>
    /// Both counts are set only by the page's "formulas" message and stay 0 until one arrives.
    /// </summary>
    public int FormulaCount { get; private set; }
    public int MathErrorCount { get; private set; }
    public bool IsReady => _ready;

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => ((SolveMathView)sender).Update();

    private readonly InfoBar _error = new()
    {
        IsOpen = false,
        Severity = InfoBarSeverity.Warning,
        IsClosable = false,
    };

    private bool _ready;
    private bool _disposed;
    /// <summary>
    /// Set when startup begins and never cleared, so a later Loaded event, for example after the
    /// control is re-parented, does not initialize the browser a second time.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Holds the last segments with nulls replaced by empty strings. Dispose resets it to three
    /// empty strings.
    /// </summary>
    private string[] _parts = ["", "", ""];

    public SolveMathView()
    {
        Content = FluentControls.Stack(_error, Browser);
        Loaded += async (_, _) => await StartAsync();
        ActualThemeChanged += (_, _) => Update();
    }

    private async Task StartAsync()
    {
        if (_starting || _disposed)
        {
            return;
        }

        _starting = true;
        try
        {
            // An existing value is left alone. WebView2 reads this variable when it creates its
            // environment, so it must be set before EnsureCoreWebView2Async.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")))
            {
                Environment.SetEnvironmentVariable(
                    "WEBVIEW2_USER_DATA_FOLDER",
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ZENVEVAN", "webview-math"));
            }
            await Browser.EnsureCoreWebView2Async();
            // The control can be disposed while initialization is awaited. In that case none of
            // the handlers are attached.
            if (_disposed)
            {
                return;
            }

            var core = Browser.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsBuiltInErrorPageEnabled = false;
            // Requests to this host name are answered from Assets/Solve beside the executable, and
            // the page is loaded only from here.
            core.SetVirtualHostNameToFolderMapping(
                "zalsalia-solve.invalid",
                Path.Combine(AppContext.BaseDirectory, "Assets", "Solve"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Any top-level navigation whose URI does not start with the virtual host prefix is
            // cancelled.
            core.NavigationStarting += (_, e) =>
            {
                if (!e.Uri.StartsWith("https://zalsalia-solve.invalid/", StringComparison.Ordinal))
                {
                    e.Cancel = true;
                }
            };
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, e) => e.Cancel = true;
            // The "*" filter sends every request of every resource type through the handler below.
            // Requests outside the host get an empty 403 response instead of reaching the network.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, e) =>
            {
                if (!e.Request.Uri.StartsWith("https://zalsalia-solve.invalid/", StringComparison.Ordinal))
                {
                    e.Response = core.Environment.CreateWebResourceResponse(
                        new InMemoryRandomAccessStream(), 403, "Blocked", "");
                }
            };
            core.WebMessageReceived += Message;
            core.Navigate("https://zalsalia-solve.invalid/solve.html");
        }
        catch (Exception)
        {
            if (!_disposed)
            {
                _error.Message =
                    "Не удалось открыть просмотр формул. Проверьте установку " +
                    "Microsoft Edge WebView2. Исходный DOCX и копирование остаются доступны.";
                _error.IsOpen = true;
            }
        }
    }

    private void Message(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any document other than the solve page are ignored.
        if (_disposed || e.Source != "https://zalsalia-solve.invalid/solve.html")
        {
            return;
        }
        try
        {
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            // One message may carry both "initialized" and "formulas", and each is handled on its
            // own.
            if (document.RootElement.TryGetProperty("initialized", out _))
            {
                _ready = true;
                Update();
            }
            if (document.RootElement.TryGetProperty("formulas", out var formulas))
            {
                FormulaCount = formulas.GetInt32();
                MathErrorCount = document.RootElement.GetProperty("errors").GetInt32();
            }
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>
    /// Values are always captured, but nothing is posted before the page reports ready. The
    /// "initialized" message calls Update again, so the current values reach the page then.
    /// </summary>
    private void Update()
    {
        // Converts a design token's color to "#RRGGBB" and drops alpha. For example, R=255, G=0,
        // B=16 gives "#FF0010".
        string Color(string token)
        {
            var c = ZalsaliaDesign.Token(this, token).Color;
            return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }
        _parts = [Answer ?? "", Solution ?? "", Explanation ?? ""];
        if (!_ready || _disposed)
        {
            return;
        }

        // The null-forgiving operator relies on _ready, which is only set after CoreWebView2
        // exists and the page has loaded.
        Browser.CoreWebView2!.PostWebMessageAsJson(JsonSerializer.Serialize(new
        {
            dark = ActualTheme == ElementTheme.Dark,
            segments = _parts,
            colors = new
            {
                surface = Color("ZalsaliaSurfaceBrush"),
                text = Color("ZalsaliaTextBrush"),
                muted = Color("ZalsaliaMutedBrush"),
                border = Color("ZalsaliaBorderBrush"),
                success = Color("ZalsaliaSuccessBrush"),
            },
        }));
    }

    /// <summary>
    /// When Omml is non-null the segment is written as a formula and Text is ignored. Otherwise
    /// Text is written as plain text.
    /// </summary>
    public sealed record ExportSegment(string? Text, string? Omml);
    public sealed record ExportSection(string Title, ExportSegment[] Segments);

    public async Task ExportDocxAsync(string target)
    {
        if (!_ready || _disposed)
        {
            throw new InvalidOperationException("math_renderer_unavailable");
        }

        // ExecuteScriptAsync returns the script result JSON-encoded. Because the script already
        // stringifies, the result is a JSON string literal, and this call unwraps it into the
        // inner JSON text. A "null" result throws math_export_empty.
        var json = JsonSerializer.Deserialize<string>(
            await Browser.CoreWebView2.ExecuteScriptAsync("JSON.stringify(window.zalsaliaExport())")) ??
            throw new InvalidDataException("math_export_empty");
        // The size limit is 4,000,000 characters of inner JSON, checked before the sections are
        // parsed.
        if (json.Length > 4_000_000)
        {
            throw new InvalidDataException("math_export_size");
        }
        // Case-insensitive matching lets lowercase "title" and "segments" from the page bind to
        // the record properties.
        var sections = JsonSerializer.Deserialize<ExportSection[]>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        // The script call stays on the UI thread, and only the file building and writing move to
        // the thread pool.
        await Task.Run(() => WriteDocx(target, sections));
    }

    private static void WriteDocx(string target, ExportSection[] sections)
    {
        // Exactly three sections are required. An empty array, which also comes from a null
        // result, is rejected here.
        if (sections.Length != 3)
        {
            throw new InvalidDataException("math_export_sections");
        }

        var full = Path.GetFullPath(target);
        // The temporary file sits in the target's own directory so that the final File.Move is a
        // rename on the same volume.
        var temporary = Path.Combine(
            Path.GetDirectoryName(full)!,
            $".{Guid.NewGuid():N}.tmp");
        try
        {
            using (var package = WordprocessingDocument.Create(
                temporary, WordprocessingDocumentType.Document))
            {
                var mainPart = package.AddMainDocumentPart();
                mainPart.Document = new Document(new Body());
                var body = mainPart.Document.Body!;

                foreach (var section in sections)
                {
                    // Each section becomes a bold title paragraph followed by one content
                    // paragraph, and its segments are appended to that paragraph.
                    body.Append(new Paragraph(new Run(
                        new RunProperties(new Bold()), new Text(section.Title))));
                    Paragraph paragraph = new();
                    body.Append(paragraph);
                    foreach (var segment in section.Segments)
                    {
                        if (segment.Omml is not null)
                        {
                            // Oversized formulas are rejected before parsing. The reader below
                            // also caps the document at 1,000,000 characters and refuses DTDs and
                            // external resolution.
                            if (segment.Omml.Length > 1_000_000)
                            {
                                throw new InvalidDataException("math_export_formula_size");
                            }
                            var settings = new XmlReaderSettings
                            {
                                DtdProcessing = DtdProcessing.Prohibit,
                                XmlResolver = null,
                                MaxCharactersInDocument = 1_000_000,
                            };
                            using var reader = XmlReader.Create(new StringReader(
                                segment.Omml), settings);
                            var formula = XElement.Load(reader);
                            // The root must be m:oMath in the Office math namespace, otherwise the
                            // export fails.
                            if (formula.Name.NamespaceName !=
                                "http://schemas.openxmlformats.org/officeDocument/2006/math" ||
                                formula.Name.LocalName != "oMath")
                            {
                                throw new InvalidDataException("math_export_namespace");
                            }
                            var mathNamespace = (XNamespace)
                                "http://schemas.openxmlformats.org/officeDocument/2006/math";
                            // Every scrLvl child is removed from each argPr, and an argPr left
                            // empty is removed as well. ToArray snapshots the nodes so removal
                            // does not disturb the enumeration.
                            foreach (var properties in formula
                                .Descendants(mathNamespace + "argPr").ToArray())
                            {
                                foreach (var level in properties
                                    .Elements(mathNamespace + "scrLvl").ToArray())
                                {
                                    level.Remove();
                                }
                                if (!properties.HasElements)
                                {
                                    properties.Remove();
                                }
                            }
                            // The formula is inserted as outer XML without added whitespace,
                            // inline in the current paragraph.
                            paragraph.Append(new OfficeMath(
                                formula.ToString(SaveOptions.DisableFormatting)));
                        }
                        else
                        {
                            // The first line continues the current paragraph, which may already
                            // hold a formula, and each later line starts a new paragraph. For
                            // example, "a\nb" puts "a" after the preceding content and "b" in a
                            // fresh paragraph, and the next segment then joins "b"'s paragraph.
                            var lines = (segment.Text ?? "").Split('\n');
                            for (var index = 0; index < lines.Length; index++)
                            {
                                if (index > 0)
                                {
                                    paragraph = new();
                                    body.Append(paragraph);
                                }
                                // Preserve keeps leading and trailing spaces that Word would
                                // otherwise collapse.
                                paragraph.Append(new Run(new Text(lines[index])
                                {
                                    Space = SpaceProcessingModeValues.Preserve,
                                }));
                            }
                        }
                    }
                }
                // The whole package is validated before saving. Any error aborts the export with
                // "Id@XPath" pairs joined by ';', and the finally block deletes the temporary
                // file.
                var errors = new OpenXmlValidator().Validate(package).ToArray();
                if (errors.Length > 0)
                {
                    throw new InvalidDataException(
                        "math_export_invalid_docx:" +
                        string.Join(';', errors.Select(e => e.Id + "@" + e.Path?.XPath)));
                }
                mainPart.Document.Save();
            }
            // The existing target is overwritten only after a valid document has been fully
            // written and closed.
            File.Move(temporary, full, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only cleans up
            // after a failure.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Afterwards Message and Update ignore input, and ExportDocxAsync
    /// throws math_renderer_unavailable.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _ready = false;
        _parts = ["", "", ""];
        Browser.CoreWebView2?.Stop();
        Browser.Close();
    }
}
