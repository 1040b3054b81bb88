using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Web.WebView2.Core;

namespace BrowserSeguro;

public sealed partial class MainWindow : Window
{
    // Set only by RunUiTest: OpenBrowser hands each preview core to the fixture, and the
    // diagnostics write into the output folder.
    Action<CoreWebView2>? uiFixture;
    string uiTestOutput = "";

    internal async Task RunUiTest(string output)
    {
        uiTestOutput = output;
        uiFixture = ServeFixture;
        await TestWindowsUiAsync(output);
    }

    /// <summary>
    /// Answers the self-test's pages locally, so nothing reaches the network. It is attached before
    /// the product's handler, which keeps the last word, and it never answers an address the policy
    /// refuses or a request that already has a response.
    /// </summary>
    void ServeFixture(CoreWebView2 core)
    {
        static string Page(string title, string body) => $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body>{body}</body></html>";
        const string html = "Content-Type: text/html; charset=utf-8", download = "Content-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=";
        const string youtube = """
            <ytd-ad-slot-renderer id="sponsored">Patrocinado</ytd-ad-slot-renderer>
            <div id="organic">Vídeo orgânico</div>
            <video id="main-video"></video>
            <button class="ytp-skip-ad-button" onclick="document.body.dataset.skips=String((+document.body.dataset.skips||0)+1);this.remove()">Pular</button>
            <script>
            var ytInitialPlayerResponse={adPlacements:[{}],playerAds:[{}],adSlots:[{}],streamingData:{formats:[{url:'main-stream'}]},playabilityStatus:{status:'OK'}};
            var parsedPlayer=JSON.parse('{"adPlacements":[1],"streamingData":{"formats":[1]},"playabilityStatus":{"status":"OK"}}');
            var ordinary=JSON.parse('{"adSlots":[1],"content":"ordinary"}');
            fetch('/api/stats/ads?fixture=1').then(r=>document.body.dataset.adStatus=r.status);
            </script>
            """;
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            if (e.Response != null || !ActivePolicy.Allows(e.Request.Uri)) return;
            var uri = new Uri(e.Request.Uri);
            (int Status, string Reason, string Headers, string Body)? answer = (uri.Host, uri.AbsolutePath) switch
            {
                // Two blocked subresources on every load let the test count silent filtering.
                ("example.com", "/") => (200, "OK", html, Page("Teste local", "<h1>Teste</h1><img src=\"https://block.example/p.png\"><script src=\"https://cdn.block.example/t.js\"></script>")),
                ("example.com", "/second" or "/restored" or "/from-mail") or ("recent.example.com", "/") => (200, "OK", html, Page("Teste " + uri.AbsolutePath, "<p>Teste</p>")),
                ("example.com", "/redirect-blocked") => (302, "Found", "Location: https://outside.invalid/leak", ""),
                ("example.com", "/download-blocked") => (200, "OK", download + "blocked.txt", "blocked"),
                ("example.com", "/download-allowed") => (200, "OK", download + "allowed.txt", "synthetic-policy-download"),
                ("www.youtube.com", "/watch") when uri.Query == "?v=fixture" => (200, "OK", html, Page("YouTube", youtube)),
                ("www.youtube.com", "/api/stats/ads") => (200, "OK", "Content-Type: text/plain", ""),
                _ => null
            };
            if (answer is { } a) e.Response = core.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes(a.Body)), a.Status, a.Reason, a.Headers + "\r\nCache-Control: no-store");
        };
    }

    /// <summary>
    /// Every element under root, depth-first: visual children first, then logical children not yet
    /// seen, so popup contents and collapsed elements are reached and none is yielded twice.
    /// </summary>
    static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        static IEnumerable<DependencyObject> Children(DependencyObject parent) =>
            (parent is Visual or Visual3D ? Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(parent)).Select(i => VisualTreeHelper.GetChild(parent, i)) : [])
            .Concat(LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>()).Reverse().ToArray();
        var seen = new HashSet<DependencyObject> { root };
        var pending = new Stack<DependencyObject>(Children(root));
        while (pending.Count > 0)
        {
            var next = pending.Pop();
            if (!seen.Add(next)) continue;
            yield return next;
            foreach (var child in Children(next)) pending.Push(child);
        }
    }

    /// <summary>
    /// Runs the action (Home by default), waits up to 20 s for the navigation it starts and saves a
    /// screenshot. Diagnostics only: a failure loses the screenshot and never reaches the caller.
    /// </summary>
    async Task RunAndCaptureAsync(Action? action)
    {
        try
        {
            if (browser?.CoreWebView2 is not { } core) return;
            var completed = new TaskCompletionSource();
            void Completed(object? sender, CoreWebView2NavigationCompletedEventArgs e) => completed.TrySetResult();
            core.NavigationCompleted += Completed;
            try
            {
                (action ?? Home)();
                await completed.Task.WaitAsync(TimeSpan.FromSeconds(20));
            }
            finally { core.NavigationCompleted -= Completed; }
            using var image = File.Create(Path.Combine(uiTestOutput, $"windows-capture-{Environment.TickCount64}.png"));
            await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, image);
        }
        catch (Exception) { }
    }

    /// <summary>Writes the WebView2 processes and the window state to memory-{phase}.json; changes nothing.</summary>
    async Task SimulateMemoryStateAsync(string phase, CoreWebView2Environment environment)
    {
        try
        {
            var processes = environment.GetProcessInfos().Select(p => new { kind = p.Kind.ToString(), id = p.ProcessId }).ToArray();
            await File.WriteAllTextAsync(Path.Combine(uiTestOutput, $"memory-{phase}.json"), JsonSerializer.Serialize(new { phase, window = WindowState.ToString(), processes }));
        }
        catch (Exception) { }
    }

    /// <summary>Presses the history page's button with that label, if the clear flow currently shows it.</summary>
    void ConfirmAndClearHistory(string choice)
    {
        if (embeddedFeature is null || Descendants(embeddedFeature).OfType<HistoryView>().FirstOrDefault() is not { } view) return;
        Descendants(view).OfType<Button>().FirstOrDefault(b => b.Content as string == choice)?.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }
}
