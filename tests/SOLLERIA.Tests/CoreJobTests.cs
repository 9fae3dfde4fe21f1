using SOLLERIA.Core;

namespace SOLLERIA.Tests;

public class CoreJobTests
{
    sealed class ManualTime : TimeProvider
    {
        long _ticks;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => _ticks;
        public void Advance(TimeSpan by) => _ticks += by.Ticks;
    }

    [Fact]
    public void CountdownAddsGiftTimeAndExpires()
    {
        var time = new ManualTime();
        var timer = new CountdownTimer(new CountdownPreferences
        {
            DurationSeconds = 60,
            GiftRulesEnabled = true,
            GiftRules = [new CountdownGiftRule { GiftId = "rose", Amount = 2, Unit = CountdownUnit.Minutes }]
        }, time);

        Assert.True(timer.Start());
        time.Advance(TimeSpan.FromSeconds(30));
        Assert.True(timer.ApplyGift(new AcceptedGift("e1", "rose", "Rose", 1, 1)));
        Assert.Equal(150_000, timer.GetSnapshot().RemainingMilliseconds);

        time.Advance(TimeSpan.FromSeconds(151));
        Assert.Equal(CountdownState.Expired, timer.GetSnapshot().State);
        Assert.False(timer.ApplyGift(new AcceptedGift("e2", "rose", "Rose", 1, 1)));
    }

    [Fact]
    public void PayloadTemplateFillsPlaceholdersAsJsonStrings()
    {
        var json = PayloadTemplate.RenderJson("""{"text":"{{user}} sent {{count}} {{gift}}","raw":"{{User}}"}""",
            new LiveEvent { UserName = "A\"nn", GiftName = "Rose", Count = 3 });
        Assert.Equal("""{"text":"A\u0022nn sent 3 Rose","raw":"{{User}}"}""", json);
        Assert.Throws<ArgumentException>(() => PayloadTemplate.RenderJson("{\"a\":1,}", new LiveEvent()));
    }

    [Theory]
    [InlineData("https://example.com/hook", DestinationScope.Public, true)]
    [InlineData("http://127.0.0.1:8080/hook", DestinationScope.Local, true)]
    [InlineData("http://127.0.0.1:8080/hook", DestinationScope.Public, false)]
    [InlineData("https://user:pw@example.com/hook", DestinationScope.Public, false)]
    [InlineData("ftp://example.com/hook", DestinationScope.Public, false)]
    [InlineData("https://example.com/hook#x", DestinationScope.Public, false)]
    public void WebhookPolicyAcceptsAndRefusesAddresses(string url, DestinationScope scope, bool accepted)
    {
        var error = Record.Exception(() => WebhookPolicy.ValidateUri(url, scope));
        Assert.Equal(accepted, error is null);
        if (!accepted) Assert.IsType<ArgumentException>(error);
    }

    [Fact]
    public void JarSizingResolvesTiersAndRejectsBadLadders()
    {
        var tiers = JarSizing.Defaults();
        Assert.True(JarSizing.IsValid(tiers));
        Assert.Equal(10, JarSizing.Resolve(tiers, 20));
        Assert.Equal(6, JarSizing.Resolve(tiers, 0));
        Assert.False(JarSizing.IsValid([new(2, 6)]));
        Assert.False(JarSizing.IsValid([new(1, 6), new(1, 8)]));
    }
}

public class OverlayStoreTests
{
    static AcceptedLiveEvent Gift(string session, string user, long coins) =>
        new(session, Guid.NewGuid().ToString("N"), TriggerKind.Gift, user, user, "rose", "Rose", 1, coins, "", false, DateTimeOffset.UtcNow);

    [Fact]
    public void StoreRanksGiftsOfTheActiveSessionOnly()
    {
        var store = new LiveOverlayStore("p");
        store.StartSession("s1");
        store.Apply(Gift("s1", "ann", 5));
        store.Apply(Gift("s1", "bob", 9));
        store.Apply(Gift("old", "eve", 99));

        var ranks = store.Read("p", LiveOverlayWidgets.GiftsTop)!.Items.Cast<LiveOverlayRank>().ToList();
        Assert.Equal(["bob", "ann"], ranks.Select(rank => rank.UserId));
        Assert.Null(store.Read("other", LiveOverlayWidgets.GiftsTop));
        Assert.False(store.SetSettings("other", new LiveOverlaySettings()));
        Assert.True(store.SetSettings("p", new LiveOverlaySettings()));
    }

    [Fact]
    public void LeaderTextFallsBackToTheWidgetsNormalizedLook()
    {
        var widget = new LiveOverlayWidgetSettings { TitleFont = "comic", TitleColor = "bad", LeaderText = new() { ["title"] = new("comic", 100, "bad", 1, "#000000") } };
        var title = widget.Normalized().LeaderText["title"];
        Assert.Equal(("rounded", "#FFFFFF"), (title.Font, title.Color));
    }
}
