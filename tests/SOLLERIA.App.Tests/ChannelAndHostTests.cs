using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SOLLERIA.App.Services;
using SOLLERIA.App.Services.TikTok;
using SOLLERIA.App.UI;
using SOLLERIA.Core;

namespace SOLLERIA.App.Tests;

public class ChannelAndHostTests
{
    private static readonly ChannelRoom Room = new(9, "Room", "");

    /// <summary>A receiver whose first attempt finds the room offline and whose second delivers one event.</summary>
    private sealed class OfflineOnceSource : IChannelSource
    {
        private int _attempts;
        public async Task ListenAsync(string handle, Action<ChannelRoom> found, Action<ChannelRoom> connected,
            Func<LiveEvent, Task> deliver, CancellationToken token)
        {
            if (++_attempts == 1) throw new ChannelFailure(ChannelState.Offline, room: Room);
            connected(Room);
            await deliver(new LiveEvent { Id = "e1", Kind = TriggerKind.Gift, GiftId = "5655", IsSimulation = false });
            await Task.Delay(Timeout.Infinite, token);
        }
        public Task OnChannelOfflineAsync(ChannelRoom room, CancellationToken token) => Task.CompletedTask;
        public void Dispose() { }
    }

    [Fact]
    public async Task An_offline_channel_is_published_and_the_feed_is_heard_when_it_comes_back()
    {
        var states = new List<ChannelState>();
        var delivered = new TaskCompletionSource<LiveEvent>(TaskCreationOptions.RunContinuationsAsynchronously);
        var connection = new ChannelConnection(new OfflineOnceSource(), (evt, _) => { delivered.TrySetResult(evt); return Task.CompletedTask; });
        connection.Changed += status => { lock (states) states.Add(status.State); };
        connection.Select("someone");

        var evt = await delivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("e1", evt.Id);
        lock (states) Assert.Equal([ChannelState.Offline, ChannelState.Live], states);
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task A_gift_posted_with_the_write_key_shows_on_the_live_widget_and_a_wrong_key_or_widget_is_refused()
    {
        var folder = Directory.CreateTempSubdirectory("solleria-host-");
        await using (var runtime = new StudioRuntime(folder.FullName))
        {
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                runtime.Document.Configuration.Settings.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            await runtime.Host.StartAsync();
            using var http = new HttpClient();
            var origin = $"http://127.0.0.1:{runtime.Host.Port}";
            const string gift = """{"id":"g1","kind":"Gift","userId":"7","userName":"Viewer","giftId":"5655","giftName":"Rose","count":3,"coinsPerGift":1,"isSimulation":false}""";

            var refused = await http.PostAsync($"{origin}/api/events?key={runtime.Document.ReadKey}", new StringContent(gift, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
            var posted = await http.PostAsync($"{origin}/api/events?key={runtime.Document.WriteKey}", new StringContent(gift, Encoding.UTF8, "application/json"));
            Assert.True(posted.IsSuccessStatusCode, await posted.Content.ReadAsStringAsync());

            var page = runtime.LiveOverlayUrl("latest-gift");
            Assert.Contains("<script>", await http.GetStringAsync(page));
            using var state = JsonDocument.Parse(await http.GetStringAsync(page.Replace(".html", ".json")));
            var item = state.RootElement.GetProperty("state").GetProperty("items")[0];
            Assert.Equal(("Rose", 3), (item.GetProperty("giftName").GetString(), item.GetProperty("count").GetInt32()));

            var wrong = page.Replace(runtime.Document.ReadKey, runtime.Document.WriteKey);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(wrong.Replace(".html", ".json"))).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(wrong)).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(page.Replace("latest-gift.html", "no-such-widget.json"))).StatusCode);
        }
        folder.Delete(true);
    }

    [Fact]
    public async Task Closing_while_a_rank_portrait_downloads_ends_quietly()
    {
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var cache = new RankPortraitCache(async (_, ct) => { started.TrySetResult(); await Task.Delay(Timeout.Infinite, ct); return []; });
        cache.Offer("p", "ann", "https://p16-sign.tiktokcdn.com/ann.png");
        await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await cache.DisposeAsync();
    }

    [Fact]
    public async Task The_rehearsal_stack_shows_its_stored_rows_as_practice_pages_and_refuses_an_unknown_link()
    {
        var folder = Directory.CreateTempSubdirectory("solleria-rehearsal-");
        await using (var runtime = new StudioRuntime(folder.FullName))
        {
            // The stack as the profile stores it; the profile save itself needs Windows' data protection.
            runtime.Document.Projects.First(p => p.Id == runtime.ActiveProjectId).Rehearsal = new RehearsalLayout
            { Layers = [RehearsalLayout.PlaceNew("countdown", 0), new RehearsalLayer { Source = "no-such-source" }] };
            var statuses = new List<string>();
            var stack = new RehearsalStackVm(runtime, (text, _) => statuses.Add(text));
            stack.Reload();
            stack.PastedLink = "http://localhost/not-an-overlay";
            stack.AddLinkCommand.Execute(null);

            var row = Assert.Single(stack.Rows);
            Assert.Single(statuses);
            Assert.Equal(runtime.CountdownOverlayUrl + "?practice=1", row.PreviewUrl);
            Assert.Equal((.28 * 900, .44 * 900), (row.Left, row.Width));
        }
        folder.Delete(true);
    }
}
