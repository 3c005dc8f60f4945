/*
 * Shows help topics written as Markdown in the Upute folder next to the program, rendering them as
 * HTML in a WebView2 control and saving the rendered page as PDF. Loading, refresh and runtime
 * installation all go through InitializeAsync, which checks for the WebView2 runtime, creates the
 * viewer once and renders the document chosen by the topic list. Without the runtime, only the
 * Markdown path is resolved so the file can be opened externally. Links inside rendered pages are
 * routed back through the topic list or rendered in place, while outside links open in the shell's
 * default handler.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Markdig;
using MaintenanceWorker.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;

namespace MaintenanceWorker.Forms
{
    public partial class UputeDialog : ThemedWindow
    {
        static readonly string DocumentsDir = Path.Combine(AppContext.BaseDirectory, "Upute");
        WebView2? _webView;
        string? _documentPath;
        /// <summary>
        /// Guards InitializeAsync against overlapping runs, for example a Refresh click while the
        /// viewer is still being created.
        /// </summary>
        bool _busy;

        public UputeDialog()
        {
            InitializeComponent();
            Loaded += async (_, _) => await InitializeAsync();
            Closed += (_, _) =>
            {
                // The viewer is released on close and the field cleared, so later handlers find no
                // viewer.
                _webView?.Dispose();
                _webView = null;
            };
            WindowStateStore.Restore(this);
        }

        async Task InitializeAsync()
        {
            if (_busy) return;
            _busy = true;
            try
            {
                StatusText.Text = "";
                string? version = WebView2RuntimeService.GetInstalledVersion();
                RuntimeWarning.Visibility = version != null ? Visibility.Collapsed : Visibility.Visible;

                if (version == null)
                {
                    DocumentMessage.Text = "WebView2 Runtime nije instaliran — formatirani pregled nije dostupan. Markdown datoteku možete otvoriti gumbom Otvori .md.";
                    DocumentMessage.Visibility = Visibility.Visible;
                    if (_webView != null) _webView.Visibility = Visibility.Collapsed;
                    BtnPdf.IsEnabled = false;
                    await LoadDocumentPathAsync();
                    return;
                }

                await EnsureViewerAsync();
                await RenderDocumentAsync();
            }
            catch (Exception ex)
            {
                new WorkerLog().Add("UI: Upute init: " + ex.Message);
                DocumentMessage.Text = ex.Message;
                DocumentMessage.Visibility = Visibility.Visible;
            }
            finally { _busy = false; }
        }

        async Task EnsureViewerAsync()
        {
            if (_webView != null) return;

            _webView = new WebView2();
            BrowserHost.Children.Insert(0, _webView);

            // Browser data is kept in a per-user folder under local application data, which is
            // created before the environment uses it.
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MaintenanceWorker", "WebView2Data");
            Directory.CreateDirectory(data);
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await _webView.EnsureCoreWebView2Async(env);
            _webView.DefaultBackgroundColor = System.Drawing.Color.White;
            try { _webView.CoreWebView2.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light; } catch { }

            // Dozvoli učitavanje slika i linkova iz Upute foldera; ostali vanjski linkovi idu u default browser.
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "mw-upute.local", DocumentsDir, CoreWebView2HostResourceAccessKind.Allow);
            _webView.CoreWebView2.NavigationStarting += async (_, ev) =>
            {
                string uri = ev.Uri;
                // Navigation on the virtual host is allowed except for .md links, which are
                // cancelled and opened through OpenLinkedDocumentAsync; the path is unescaped so
                // names with spaces match files.
                if (uri.StartsWith("https://mw-upute.local/", StringComparison.OrdinalIgnoreCase))
                {
                    string rel = Uri.UnescapeDataString(new Uri(uri).AbsolutePath).TrimStart('/');
                    if (rel.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                    {
                        ev.Cancel = true;
                        await OpenLinkedDocumentAsync(rel);
                    }
                    return;
                }
                // about: and data: navigations stay in the viewer; any other address is cancelled
                // and handed to the shell, and a failure to launch it is ignored.
                if (uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                    return;
                ev.Cancel = true;
                try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); } catch { }
            };

            _webView.CoreWebView2.NavigationCompleted += (_, _) => _webView.Focus();
        }

        async Task LoadDocumentPathAsync()
        {
            // The selected topic's Tag is the base file name, with "00-Sadrzaj" when nothing is
            // selected; for tag "01-Uvod" the file is Upute\01-Uvod.hr.md if it exists, else
            // Upute\01-Uvod.md.
            string baseName = (TopicsList.SelectedItem as ListBoxItem)?.Tag as string ?? "00-Sadrzaj";
            string preferred = Path.Combine(DocumentsDir, baseName + ".hr.md");
            string fallback = Path.Combine(DocumentsDir, baseName + ".md");
            string path = File.Exists(preferred) ? preferred : fallback;
            _documentPath = path;
            StatusText.Text = File.Exists(path) ? Path.GetFileName(path) : "dokument nedostaje";
            await Task.CompletedTask;
        }

        async Task OpenLinkedDocumentAsync(string rel)
        {
            string name = Path.GetFileName(rel);
            // .hr.md is tested before .md because it also ends in .md; "02-Rad.hr.md" gives
            // "02-Rad", not "02-Rad.hr".
            foreach (string suffix in new[] { ".hr.md", ".md" })
            {
                if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    name = name[..^suffix.Length];
                    break;
                }
            }

            foreach (var item in TopicsList.Items)
            {
                if (item is not ListBoxItem li) continue;
                if (string.Equals(li.Tag as string, name, StringComparison.OrdinalIgnoreCase))
                {
                    // Selecting a matching topic raises SelectionChanged, whose handler does the
                    // rendering, so nothing is rendered here.
                    TopicsList.SelectedItem = li;
                    return;
                }
            }

            // A link without a matching topic is rendered directly, but only when its full path
            // starts with the Upute folder path, so links whose ".." segments climb out of it are
            // dropped.
            string path = Path.GetFullPath(Path.Combine(DocumentsDir, rel));
            if (!path.StartsWith(DocumentsDir, StringComparison.OrdinalIgnoreCase)) return;
            await RenderFileAsync(path);
        }

        async Task RenderDocumentAsync()
        {
            await LoadDocumentPathAsync();
            if (!string.IsNullOrEmpty(_documentPath))
                await RenderFileAsync(_documentPath);
        }

        async Task RenderFileAsync(string path)
        {
            // Returns without changes if the viewer was never created, for example when the
            // runtime is missing.
            if (_webView?.CoreWebView2 == null) return;
            _webView.Visibility = Visibility.Visible;
            _documentPath = path;
            StatusText.Text = File.Exists(path) ? Path.GetFileName(path) : "dokument nedostaje";
            // A missing file leaves the last rendered page in the viewer, but shows the message
            // and disables PDF export.
            if (!File.Exists(path))
            {
                DocumentMessage.Text = "Markdown datoteka nije pronađena: " + path;
                DocumentMessage.Visibility = Visibility.Visible;
                BtnPdf.IsEnabled = false;
                return;
            }

            string markdown = await File.ReadAllTextAsync(path);
            var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();
            string bodyHtml = Markdig.Markdown.ToHtml(markdown, pipeline);
            // The virtual host address passed here matches the folder mapping set in
            // EnsureViewerAsync.
            _webView.CoreWebView2.NavigateToString(MarkdownHtml.Build(bodyHtml, "https://mw-upute.local/", true));
            DocumentMessage.Visibility = Visibility.Collapsed;
            BtnPdf.IsEnabled = true;
        }

        async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await InitializeAsync();
        }

        async void TopicsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes raised before the window is initialized, when the controls
            // this handler uses may not exist yet.
            if (!IsInitialized) return;
            await LoadDocumentPathAsync();
            // Without the runtime, only the path and status are updated and the earlier message is
            // shown again.
            if (WebView2RuntimeService.GetInstalledVersion() == null)
            {
                BtnPdf.IsEnabled = false;
                DocumentMessage.Visibility = Visibility.Visible;
                return;
            }
            await EnsureViewerAsync();
            await RenderDocumentAsync();
        }

        void OpenMarkdown_Click(object sender, RoutedEventArgs e)
        {
            // Returns when no path is set or the file is gone; otherwise the file opens with its
            // associated program.
            if (string.IsNullOrEmpty(_documentPath) || !File.Exists(_documentPath)) return;
            Process.Start(new ProcessStartInfo(_documentPath) { UseShellExecute = true });
        }

        /// <summary>Prijedlog imena PDF-a: aplikacija, pa naslov odabrane teme.</summary>
        string GetSuggestedPdfFileName()
        {
            var item = TopicsList.SelectedItem as ListBoxItem;
            // The topic's Content is used when it is plain text, then its Tag, then "upute".
            string header = (item?.Content as string) ?? (item?.Tag as string) ?? "upute";
            char[] invalid = Path.GetInvalidFileNameChars();
            // Invalid file-name characters become spaces, then runs of spaces collapse to single
            // dashes. A header "Rad s nalozima" gives "MaintenanceWorker-Rad-s-nalozima.pdf", and
            // a header of only invalid characters falls back to "upute".
            string clean = new(header.Select(c => invalid.Contains(c) ? ' ' : c).ToArray());
            string slug = string.Join('-', clean.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            if (slug.Length == 0) slug = "upute";
            return "MaintenanceWorker-" + slug + ".pdf";
        }

        async void SavePdf_Click(object sender, RoutedEventArgs e)
        {
            if (_webView?.CoreWebView2 == null) return;

            var dialog = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = GetSuggestedPdfFileName()
            };
            if (dialog.ShowDialog(this) != true) return;

            try
            {
                BtnPdf.IsEnabled = false;
                var settings = _webView.CoreWebView2.Environment.CreatePrintSettings();
                settings.ShouldPrintBackgrounds = true;
                bool ok = await _webView.CoreWebView2.PrintToPdfAsync(dialog.FileName, settings);
                // PrintToPdfAsync reports failure through its result, while exceptions are logged
                // and shown in the status line; the button is re-enabled in both cases.
                StatusText.Text = ok ? "PDF spremljen" : "PDF nije spremljen";
            }
            catch (Exception ex)
            {
                new WorkerLog().Add("UI: Upute PDF: " + ex.Message);
                StatusText.Text = ex.Message;
            }
            finally { BtnPdf.IsEnabled = true; }
        }

        async void InstallRuntime_Click(object sender, RoutedEventArgs e)
        {
            BtnInstallRuntime.IsEnabled = false;
            StatusText.Text = "Instaliram WebView2 Runtime…";
            try
            {
                bool ok = await WebView2RuntimeService.InstallAsync();
                if (ok)
                {
                    // After a successful install, the whole initialization reruns, so the viewer
                    // is created and the current topic rendered.
                    RuntimeWarning.Visibility = Visibility.Collapsed;
                    await InitializeAsync();
                }
                else
                    StatusText.Text = "WebView2 instalacija nije uspjela";
            }
            catch (Exception ex)
            {
                new WorkerLog().Add("UI: WebView2 install: " + ex.Message);
                StatusText.Text = ex.Message;
            }
            finally { BtnInstallRuntime.IsEnabled = true; }
        }

        void WebViewPage_Click(object sender, RoutedEventArgs e)
        {
            WebView2RuntimeService.OpenDownloadPage();
        }
    }
}
