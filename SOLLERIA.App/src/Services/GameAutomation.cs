/*
 * Stores per-game settings for the one supported game id, validates them, and while a game is
 * active adds its enabled bindings as generated actions and rules to a copy of the generic
 * automation configuration. SaveSettings, Start and Stop change state under one lock and then call
 * Apply, which reconfigures the engine while it is paused. A run id is built into every generated
 * id and is regenerated on start, stop, project switch and binding changes to the active game, so
 * ids from an earlier run never match new ones. Execute checks that the game is still active and
 * playable before forwarding a viewer command.
 */
using SOLLERIA.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace SOLLERIA.App.Services;

/// <summary>Runtime-only owned-game orchestration. Generic configuration is never mutated by games.</summary>
public sealed class GameAutomation(StudioRuntime runtime)
{
	private StudioRuntime _runtime = runtime;
	public const string HarnessId = "mz-harness";
	/// <summary>
	/// Reset is limited to an amount of exactly 1; the other commands take the default range of 1
	/// to 100.
	/// </summary>
	public static IReadOnlyList<GameCapability> HarnessCapabilities { get; } = [new GameCapability("add-block", "game_command_add_block"), new GameCapability("remove-block", "game_command_remove_block"), new GameCapability("jump", "game_command_jump"), new GameCapability("reset", "game_command_reset", 1, 1)];
	/// <summary>
	/// Guards ActiveGameId, _runId and the stored game configurations; C# locks are reentrant, so
	/// methods here call each other while holding it, for example Execute calling Start or Stop.
	/// </summary>
	private readonly object _gate = new();
	private string _runId = Guid.NewGuid().ToString("N");
	public string ActiveGameId { get; private set; } = "";
	public bool IsRunning => ActiveGameId.Length > 0;
	public event Action? Changed;
	internal void WithLock(Action operation) { lock (_gate) operation(); }
	public IReadOnlyList<GameCapability> GetCapabilities(string gameId) { if (gameId != HarnessId) throw new ArgumentException("Unsupported game."); return HarnessCapabilities; }
	/// <summary>
	/// Returns a copy of the stored settings, or defaults (0 blocks, jump strength 1, no bindings)
	/// when none are stored; an unsupported id throws before the lookup.
	/// </summary>
	public OwnedGameSettings GetSettings(string gameId) { lock (_gate) { GetCapabilities(gameId); return _runtime.Document.GameConfigurations.TryGetValue(gameId, out var settings) ? GameProjects.Copy(settings) : new(); } }
	public void SaveSettings(string gameId, OwnedGameSettings settings)
	{
		lock (_gate)
		{
			Validate(gameId, settings);
			var candidate = GameProjects.Copy(settings);
			var existing = GetSettings(gameId);
			// Unchanged settings return early, with no save, no reconfiguration and no Changed
			// event.
			if (JsonSerializer.Serialize(existing) == JsonSerializer.Serialize(candidate)) return;
			// Kept so that a failed save can put the engine back on the previous generated ids.
			var rollbackRunId = _runId;
			var bindingsChanged = JsonSerializer.Serialize(existing.Bindings) != JsonSerializer.Serialize(candidate.Bindings);
			_runtime.Document.GameConfigurations[gameId] = candidate;
			// A new run id is needed only when the active game's bindings change, so its rules are
			// rebuilt under fresh ids.
			if (ActiveGameId == gameId && bindingsChanged) _runId = Guid.NewGuid().ToString("N");
			try
			{
				if (ActiveGameId == gameId && bindingsChanged) Apply();
				_runtime.SaveDocument();
			}
			catch
			{
				// Restores the old settings and run id, and reapplies them if the engine had
				// already been reconfigured, before rethrowing.
				_runtime.Document.GameConfigurations[gameId] = existing;
				_runId = rollbackRunId;
				if (ActiveGameId == gameId && bindingsChanged) Apply();
				throw;
			}
			Changed?.Invoke();
		}
	}
	public void Validate(string gameId, OwnedGameSettings settings)
	{
		var commands = GetCapabilities(gameId);
		// StartingBlocks must be 0–100, JumpStrength a finite value of 0.5–3, and there may be at
		// most 100 bindings.
		if (settings.StartingBlocks is < 0 or > 100 || !double.IsFinite(settings.JumpStrength) || settings.JumpStrength is < .5 or > 3 || settings.Bindings is null || settings.Bindings.Count > 100) throw new ArgumentException("Invalid game options.");
		var ids = new HashSet<string>();
		foreach (var binding in settings.Bindings)
		{
			var command = commands.FirstOrDefault(c => c.Id == binding.CommandId) ?? throw new ArgumentException("Command is not supported by this game.");
			// Binding ids must be unique within the list, and the amount must fit the command's
			// range; for example, a reset binding with Amount 2 fails because reset allows only 1.
			if (string.IsNullOrWhiteSpace(binding.Id) || binding.Id.Length > 64 || !ids.Add(binding.Id) || binding.Name is null || binding.Name.Length > 200 || !Enum.IsDefined(binding.Trigger) || !Enum.IsDefined(binding.Match) || binding.Threshold is < 1 or > 1000000000000L || binding.Amount < command.Minimum || binding.Amount > command.Maximum) throw new ArgumentException("Invalid game event.");
			// Gift and command fields must be non-null for every trigger, and command text must be
			// non-blank only for command triggers.
			if (binding.GiftId is null || binding.GiftName is null || binding.CommandText is null || binding.GiftId.Length > 100 || binding.GiftName.Length > 200 || binding.CommandText.Length > 200 || (binding.Trigger == TriggerKind.Chat && string.IsNullOrWhiteSpace(binding.CommandText))) throw new ArgumentException("Invalid game trigger.");
			if (!double.IsFinite(binding.CooldownSeconds) || binding.CooldownSeconds < 0 || binding.CooldownSeconds > 86400 || !double.IsFinite(binding.UserCooldownSeconds) || binding.UserCooldownSeconds < 0 || binding.UserCooldownSeconds > 86400) throw new ArgumentException("Invalid cooldown.");
		}
	}
	public StudioConfiguration BuildConfiguration(StudioConfiguration generic)
	{
		lock (_gate)
		{
			var snapshot = GameProjects.Copy(generic);
			// Without an active game, or with play access lost, the caller gets a plain copy of
			// the generic configuration.
			if (!IsRunning || !_runtime.GameLibrary.Access(ActiveGameId).CanPlay) return snapshot;
			var settings = GetSettings(ActiveGameId);
			Validate(ActiveGameId, settings);
			foreach (var binding in settings.Bindings.Where(b => b.Enabled))
			{
				// An id such as "game:<runId>:<bindingId>" is shared by the action and its rule,
				// so the rule's ActionId points at its own action.
				var id = "game:" + _runId + ":" + binding.Id; snapshot.Actions.Add(new() { Id = id, Name = binding.Name, Steps = new() { new() { Kind = ActionKind.GameCommand, GameId = ActiveGameId, GameCommand = binding.CommandId, Amount = binding.Amount } } });
				snapshot.Rules.Add(new() { Id = id, Name = binding.Name, ActionId = id, Trigger = binding.Trigger, Threshold = binding.Threshold, GiftId = binding.GiftId, GiftName = binding.GiftName, CommandText = binding.CommandText, Match = binding.Match, CooldownSeconds = binding.CooldownSeconds, UserCooldownSeconds = binding.UserCooldownSeconds });
			}
			return snapshot;
		}
	}
	private void Apply()
	{
		// Restores the paused state the engine had before, so a paused engine stays paused after
		// reconfiguration.
		var wasPaused = _runtime.Engine.GetSnapshot().Paused; _runtime.Pause(); try { _runtime.Engine.Configure(BuildConfiguration(_runtime.Document.Configuration)); } finally { if (!wasPaused) _runtime.Resume(); }
	}
	public void Start(string gameId)
	{
		lock (_gate)
		{
			// The previous game id is kept for rollback, and a new run id gives the started game
			// fresh rule ids.
			_runtime.GameLibrary.EnsurePlayable(gameId); Validate(gameId, GetSettings(gameId)); var previous = ActiveGameId; ActiveGameId = gameId; _runId = Guid.NewGuid().ToString("N");
			// The engine is configured first, then reset, then given the starting blocks; any
			// failure restores the previous game and reconfigures the engine for it.
			try { Apply(); _runtime.Reset(); var blocks = GetSettings(gameId).StartingBlocks; if (blocks > 0) _runtime.HarnessAction("add-block", blocks); } catch { ActiveGameId = previous; Apply(); throw; }
			Changed?.Invoke();
		}
	}
	public void Stop()
	{
		lock (_gate)
		{
			// Reconfiguring with no active game removes all generated rules from the engine.
			if (!IsRunning) return; ActiveGameId = ""; _runId = Guid.NewGuid().ToString("N"); Apply(); Changed?.Invoke();
		}
	}
	/// <summary>
	/// Does not reconfigure the engine, and raises Changed after leaving the lock.
	/// </summary>
	internal void ClearForProjectSwitch() { lock (_gate) { ActiveGameId = ""; _runId = Guid.NewGuid().ToString("N"); } Changed?.Invoke(); }
	public void Execute(string gameId, string commandId, int amount, LiveEvent viewer, CancellationToken token)
	{
		lock (_gate)
		{
			// Lost access stops the game before the command is refused.
			token.ThrowIfCancellationRequested(); if (ActiveGameId != gameId) throw new InvalidOperationException("Game is not running."); if (!_runtime.GameLibrary.Access(gameId).CanPlay) { Stop(); throw new InvalidOperationException("Game access has expired or is unavailable."); }
			var command = GetCapabilities(gameId).FirstOrDefault(c => c.Id == commandId) ?? throw new ArgumentException("Unsupported game command."); if (amount < command.Minimum || amount > command.Maximum) throw new ArgumentException("Invalid game amount.");
			// Reset restarts the game through Start, which resets the harness and adds the
			// starting blocks again; other commands carry the viewer's identity and avatar
			// reference.
			if (commandId == "reset") Start(gameId); else _runtime.HarnessAction(commandId, amount, new(viewer.UserId, viewer.UserName, AvatarReference.SafeOrEmpty(viewer.AvatarUrl)));
		}
	}
}
public sealed record GameCapability(string Id, string LabelKey, int Minimum = 1, int Maximum = 100);
public sealed class GameEventBinding
{
	public string Id { get; set; } = Guid.NewGuid().ToString("N");
	public string Name { get; set; } = "";
	public bool Enabled { get; set; } = true;
	public TriggerKind Trigger { get; set; } = TriggerKind.Gift;
	public long Threshold { get; set; } = 100;
	public string GiftId { get; set; } = "";
	public string GiftName { get; set; } = "";
	public string CommandText { get; set; } = "";
	public CommandMatch Match { get; set; }
	public string CommandId { get; set; } = "add-block";
	public int Amount { get; set; } = 1;
	public double CooldownSeconds { get; set; }
	public double UserCooldownSeconds { get; set; }
}
/// <summary>
/// The default values pass Validate.
/// </summary>
public sealed class OwnedGameSettings { public int StartingBlocks { get; set; } public double JumpStrength { get; set; } = 1; public List<GameEventBinding> Bindings { get; set; } = new(); }
