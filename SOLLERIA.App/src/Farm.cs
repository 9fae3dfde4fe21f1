/*
 * The studio side of the farm mini-game. FarmBridge hands the active project's accepted gifts to
 * the open game page as web messages while paid access lasts, and sends the rules panel's tests.
 * FarmRules is that panel on the main window's stage: pick a gift and send it to the running game
 * as a test. Serve opens the farm board on 127.0.0.1:47869, which lists the latest gifts the game
 * received, for a streaming overlay.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Web.WebView2.Core;
using SOLLERIA.App.Services;
using SOLLERIA.App.UI;
using SOLLERIA.Core;

namespace SOLLERIA.App;

sealed class FarmBridge : IDisposable
{
    readonly StudioRuntime runtime;
    readonly CoreWebView2 core;
    readonly Func<bool> available;

    public FarmBridge(StudioRuntime runtime, CoreWebView2 core, Func<bool> available)
    {
        this.runtime = runtime; this.core = core; this.available = available;
        runtime.GameGift += OnGift;
    }

    void OnGift(string projectId, AcceptedLiveEvent gift)
    {
        if (projectId != runtime.ActiveProjectId) return;
        Application.Current.Dispatcher.BeginInvoke(() => Post(new { type = "gift", id = gift.GiftId, name = gift.GiftName, count = gift.Count, user = gift.UserName }));
    }

    /// <summary>Sends the message only while access lasts; false when it was not sent.</summary>
    bool Post(object message)
    {
        if (!available()) return false;
        try { core.PostWebMessageAsJson(JsonSerializer.Serialize(message)); return true; }
        catch (InvalidOperationException) { return false; }
    }

    public bool TryTest(string id) => Post(new { type = "test", id });
    public bool TryTestDraft(string value) => Post(new { type = "draft", value });

    public void Dispose() => runtime.GameGift -= OnGift;
}

sealed class FarmRules : Border
{
    static readonly ConcurrentQueue<object> Board = new();
    string giftId = "";

    public FarmRules(StudioRuntime runtime, GiftPickerVm picker)
    {
        var name = new TextBlock { Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var pick = new Button { Content = Localization.T("farm_pick_gift"), Margin = new Thickness(0, 0, 8, 0) };
        var test = new Button { Content = Localization.T("farm_test") };
        pick.Click += (_, _) => picker.Open(giftId, (id, label) => { giftId = id; name.Text = label; }, false, false);
        test.Click += (_, _) => TestEffect?.Invoke(giftId);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12) };
        row.Children.Add(name); row.Children.Add(pick); row.Children.Add(test);
        Child = row;
        VerticalAlignment = VerticalAlignment.Bottom;
    }

    public Func<string, bool>? TestEffect { get; set; }
    public Func<string, bool>? TestDraft { get; set; }

    /// <summary>Starts the board; throws IOException when the port is taken.</summary>
    public static IDisposable Serve(StudioRuntime runtime)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(server => server.Listen(IPAddress.Loopback, 47869));
        var app = builder.Build();
        app.MapGet("/farm/board", () => Results.Json(Board.ToArray()));
        void record(string _, AcceptedLiveEvent gift)
        {
            Board.Enqueue(new { gift.UserName, gift.GiftName, gift.Count });
            while (Board.Count > 20) Board.TryDequeue(out object? _);
        }
        runtime.GameGift += record;
        app.StartAsync().GetAwaiter().GetResult();
        return new Stop(() => { runtime.GameGift -= record; app.DisposeAsync().AsTask().GetAwaiter().GetResult(); });
    }

    sealed class Stop(Action stop) : IDisposable { public void Dispose() => stop(); }
}
