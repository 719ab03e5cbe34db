/*
 * Maps a session's runtime busy flag, whether its history ends in an unfinished turn, and how long
 * it has been silent to Running, Idle or Interrupted. The runtime flag takes priority, and silence
 * matters only when the runtime reports idle while the history tail is still open.
 */
namespace Cynevan.Clerk.Standard.ClerkClient.Services;

/// <summary>How long silence must be before a session with an incomplete history tail is
/// shown as <see cref="SessionLiveState.Interrupted"/>.</summary>
public static class SessionLivenessResolver
{
   /// <summary>Default silence for Interrupted (no tool running): 60s.</summary>
   public const double InterruptSilenceSeconds = 60;

   /// <param name="secondsSinceActivity">
   /// Seconds since the session last showed activity.
   /// </param>
   /// <param name="toolRunningInTail">
   /// Last bottom tool still awaiting output when history is incomplete.
   /// </param>
   /// <param name="waitingForUser">
   /// Open question/permission/confirm — not Interrupted even in silence.
   /// </param>
   public static SessionLiveState Resolve(
      bool historyTailIncomplete,
      bool? runtimeBusy,
      bool localPromptJustPosted,
      double secondsSinceActivity = 60,
      bool toolRunningInTail = false,
      bool waitingForUser = false)
   {
      if (runtimeBusy == true)
         return SessionLiveState.Running;

      // A prompt that was just posted locally counts as Running even when the runtime still
      // reports idle.
      if (runtimeBusy == false && localPromptJustPosted)
         return SessionLiveState.Running;

      // With no runtime answer, the history tail alone decides and no silence timer applies.
      if (runtimeBusy == null)
         return historyTailIncomplete ? SessionLiveState.Running : SessionLiveState.Idle;

      if (!historyTailIncomplete)
         return SessionLiveState.Idle;

      // Server idle + open tail: wait on user, or Interrupted after silence (tool-aware).
      if (waitingForUser)
         return SessionLiveState.Running;

      // Example: runtime idle, tail open, not waiting, no tool running and 75 s of silence gives
      // 75 >= 60, so Interrupted; at 30 s it stays Running. With a tool running, the limit comes
      // from StallPolicy instead.
      var limit = toolRunningInTail
         ? StallPolicy.SilenceLimitSeconds(true)
         : InterruptSilenceSeconds;

      return secondsSinceActivity >= limit
         ? SessionLiveState.Interrupted
         : SessionLiveState.Running;
   }

   public static bool IsRunning(SessionLiveState state) => state == SessionLiveState.Running;

   public static bool IsInterrupted(SessionLiveState state) => state == SessionLiveState.Interrupted;
}
