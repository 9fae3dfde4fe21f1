/*
 * Saves the live session together with overlay and countdown state, and puts it back into an
 * engine that has not yet admitted any events. Restore first checks the saved data, then refuses
 * an engine that has already seen events or has work running or queued, and only then replaces
 * state under the lock.
 */
namespace SOLLERIA.Core;

public sealed partial class EventEngine {
/// <summary>
/// Runs under _gate. Expired cooldowns are left out, and seen ids keep their eviction order.
/// </summary>
public LiveSessionCheckpoint CaptureRun(string project, LiveOverlayStore overlays, CountdownTimer countdown)
 { lock(_gate)
 {
  var now=_time.GetUtcNow();
  return new LiveSessionCheckpoint(project,_sessionId,now,_likes,_coins,_gifts,_follows,_latestGift,_latestUser,_seenOrder.ToArray(),
   _users.Select(v=>new SavedViewer(v.Key,v.Value.UserName,v.Value.Coins,v.Value.Points)).ToList(),
   new Dictionary<string,long>(_thresholdRemainders),
   _cooldowns.Where(p=>p.Value>now).ToDictionary(p=>p.Key,p=>p.Value),
   overlays.CaptureVisuals(),countdown.CaptureRun(),_paused);}}
/// <summary>
/// Every check returns false rather than throwing, and all of them run before the lock is taken.
/// </summary>
public bool RestoreRun(LiveSessionCheckpoint state,string project,LiveOverlayStore overlays,CountdownTimer countdown)
 { if(state.ProjectId!=project||!Guid.TryParseExact(state.SessionId,"N",out _)||state.Seen.Length>DedupHistory||state.Viewers.Count>MaxTrackedUsers||state.Overlays.Seed.Sum(j=>j.Drops)>LiveOverlayStore.MaxJarItems||state.Overlays.Tail.Sum(j=>j.Drops)>LiveOverlayStore.MaxJarTailDrops||state.Overlays.Reserve.Count>2049||!Enum.IsDefined(state.Countdown.State))return false;
  lock(_gate)
  {
   // Restoring only into an unused engine avoids merging saved history with live state.
   if(_seenOrder.Count!=0||_current is not null||_channel.Reader.CanCount&&_channel.Reader.Count!=0)return false;
   _sessionId=state.SessionId;_paused=state.Paused;(_likes,_coins,_gifts,_follows)=(state.Likes,state.Coins,state.Gifts,state.Follows);(_latestGift,_latestUser)=(state.LatestGift,state.LatestUser);
   foreach(var id in state.Seen)if(_seenIds.Add(id))_seenOrder.Enqueue(id);
   foreach(var viewer in state.Viewers)_users[viewer.User]=new UserState{UserName=viewer.Name,Coins=viewer.Coins,Points=viewer.Points};
   foreach(var p in state.Remainders)_thresholdRemainders[p.Key]=p.Value;
   // Cooldowns that expired since the save are dropped.
   foreach(var p in state.Cooldowns)if(p.Value>_time.GetUtcNow())_cooldowns[p.Key]=p.Value;
   overlays.RestoreVisuals(_sessionId,state.Overlays);countdown.RestoreRun(state.Countdown,state.SavedAt);}
  return true;}
}
