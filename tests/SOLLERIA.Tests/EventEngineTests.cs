using SOLLERIA.Core;

namespace SOLLERIA.Tests;

sealed class RecordingExecutor : IActionExecutor
{
    public readonly TaskCompletionSource<(ActionStep Step, LiveEvent Context)> Ran = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Task ExecuteAsync(ActionStep step, LiveEvent context, CancellationToken cancellationToken)
    {
        Ran.TrySetResult((step, context));
        return Task.CompletedTask;
    }
}

public class EventEngineTests
{

    [Fact]
    public async Task GiftEventFiresTheRuleAction()
    {
        var executor = new RecordingExecutor();
        await using var engine = new EventEngine(executor);
        var action = new ActionDefinition { Name = "Rose alert", Steps = [new ActionStep { Kind = ActionKind.Alert, Text = "thanks" }] };
        engine.Configure(new StudioConfiguration
        {
            Actions = [action],
            Rules = [new EventRule { Trigger = TriggerKind.Gift, GiftId = "rose", ActionIds = [action.Id] }]
        });

        var receipt = await engine.ProcessAsync(new LiveEvent { Id = "e1", Kind = TriggerKind.Gift, UserId = "u1", UserName = "Ann", GiftId = "rose", GiftName = "Rose", CoinsPerGift = 1, IsSimulation = false });

        Assert.True(receipt.Accepted);
        Assert.Equal(1, receipt.ActionsQueued);
        var ran = await executor.Ran.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("thanks", ran.Step.Text);
        Assert.Equal("Ann", ran.Context.UserName);
        Assert.Equal(1, engine.GetSnapshot().Gifts);
    }

    [Fact]
    public void ChatFromBlockedViewerIsNotSpoken()
    {
        var settings = new ChatSpeechSettings();
        Assert.Equal(ChatSpeechBlockResult.Added, ChatSpeechIdentity.TryBlock(settings, new ChatSpeechViewer("7", "@Spam.Bot", "Spam", "")));
        var blocked = new LiveEvent { Kind = TriggerKind.Chat, UserId = "7", Handle = "spam.bot", Message = "hello" };
        var other = new LiveEvent { Kind = TriggerKind.Chat, UserId = "8", Handle = "ann", Message = "  hello   world " };

        Assert.Equal(ChatSpeechDecision.SenderBlocked, ChatSpeechFilter.PrepareChat(blocked, settings).Decision);
        var accepted = ChatSpeechFilter.PrepareChat(other, settings);
        Assert.True(accepted.IsAccepted);
        Assert.Equal("hello   world", accepted.Text);
        Assert.True(settings.IsValid());
    }
}

public class CheckpointTests
{
    [Fact]
    public async Task CheckpointIsWrittenAndRestoredOnlyIntoAFreshEngine()
    {
        var overlays = new LiveOverlayStore("p");
        await using var engine = new EventEngine(new RecordingExecutor()) { AcceptedEventSink = e => overlays.Apply(e) };
        overlays.StartSession(engine.GetSnapshot().SessionId);
        await engine.ProcessAsync(new LiveEvent { Id = "g1", Kind = TriggerKind.Gift, UserId = "u1", UserName = "Ann", GiftId = "rose", GiftName = "Rose", Count = 2, CoinsPerGift = 5 });
        var countdown = new CountdownTimer();
        countdown.Start();

        var saved = engine.CaptureRun("p", overlays, countdown);
        Assert.True(saved.HasActivity);

        await using var restored = new EventEngine(new RecordingExecutor());
        var restoredCountdown = new CountdownTimer();
        Assert.False(restored.RestoreRun(saved, "other", new LiveOverlayStore("p"), restoredCountdown));
        Assert.True(restored.RestoreRun(saved, "p", new LiveOverlayStore("p"), restoredCountdown));
        var snapshot = restored.GetSnapshot();
        Assert.Equal((2L, 10L, saved.SessionId), (snapshot.Gifts, snapshot.Coins, snapshot.SessionId));
        Assert.Equal(CountdownState.Running, restoredCountdown.GetSnapshot().State);
        var duplicate = await restored.ProcessAsync(new LiveEvent { Id = "g1", Kind = TriggerKind.Gift, UserId = "u1", GiftId = "rose", CoinsPerGift = 5 });
        Assert.True(duplicate.Duplicate);
        Assert.False(engine.RestoreRun(saved, "p", overlays, countdown));
    }
}
