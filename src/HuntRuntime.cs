/*
 * Per-slot hunt-assist state that survives between analysis passes. HuntEngine reads and writes the
 * player fields (anchor, previous point, missing and outside-frame counts, movement times) and the
 * rune fields (tracks, present flag, arrival time) on every frame. The 60-second timer counts down
 * on the wall clock from the last ResetTimer; HuntEngine resets it whenever the player moves, so it
 * reaches zero only after a full minute without movement. AnalysisStatus and RuneStatus are short
 * upper-case words the HUD and the control center show as they are.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace HuntMultiView
{
    // One purple pop-up followed across scans (see HuntEngine.UpdateRuneState).
    internal sealed class RuneTrack
    {
        public PointF Pos;
        /// <summary>
        /// Where the track (re)started; MaxDev is the largest distance seen from it.
        /// </summary>
        public PointF Origin;
        public float MaxDev;
        /// <summary>
        /// Frames counts scans that hit the track, Samples every scan it lived through, so
        /// Frames / Samples is its hit rate; Missed counts consecutive misses.
        /// </summary>
        public int Frames;
        public int Samples;
        public int Missed;
        public DateTime FirstUtc;
        public DateTime LastUtc;
        public bool Confirmed;
    }

    internal sealed class HuntRuntime
    {
        /// <summary>
        /// Length of the movement timer; the menu calls it the 60-second timer.
        /// </summary>
        private const int TimerSeconds = 60;

        private DateTime _timerStartUtc = DateTime.MinValue;
        private int _pausedSeconds = TimerSeconds;

        // ---- timer ----------------------------------------------------------

        public bool Running { get; private set; }
        /// <summary>
        /// Set once the expiry of the current run has been handled (sound or not); ResetTimer
        /// clears it.
        /// </summary>
        public bool ExpiryAlerted;

        /// <summary>
        /// Whole seconds left, rounded up, so a fresh timer shows 60 and reaches 0 exactly when the
        /// minute is over; e.g. 1.2 s after a reset it reads 59. A paused timer keeps the value it
        /// had when it was paused.
        /// </summary>
        public int RemainingSeconds
        {
            get
            {
                if (!Running) return _pausedSeconds;
                double left = TimerSeconds - (DateTime.UtcNow - _timerStartUtc).TotalSeconds;
                return left <= 0 ? 0 : (int)Math.Ceiling(left);
            }
        }

        // Starts a fresh 60 seconds, running.
        public void ResetTimer()
        {
            _timerStartUtc = DateTime.UtcNow;
            _pausedSeconds = TimerSeconds;
            Running = true;
            ExpiryAlerted = false;
        }

        // Stops the count; HuntEngine restarts it from 60 on the next scanned frame.
        public void PauseTimer()
        {
            if (!Running) return;
            _pausedSeconds = RemainingSeconds;
            Running = false;
        }

        // ---- analysis state ---------------------------------------------------

        /// <summary>
        /// TRACKING, SEARCHING or NO MARKER from a scan, TIMER OFF, OFF, SCAN ERROR, or the reason
        /// given to SuspendAnalysis (HIDDEN, NO SOURCE, COVERED, RESIZING, …).
        /// </summary>
        public string AnalysisStatus = "WAITING";
        /// <summary>
        /// LIVE, CONFIRMING or NONE from a scan, OFF, NO FRAME or SCAN ERROR.
        /// </summary>
        public string RuneStatus = "WAITING";
        /// <summary>
        /// True only after the replica passed every gate and captured the analysis area this tick;
        /// expiry is only reported for a surface that is actually seen.
        /// </summary>
        public bool SurfaceVisible;
        /// <summary>
        /// The client rectangles last analysed; a change restarts tracking.
        /// </summary>
        public Rectangle PlayerRegion;
        public Rectangle RuneRegion;
        public int MovementSensitivity = 1;

        // ---- player tracking ------------------------------------------------

        public PointF? PlayerAnchor;
        public PointF? PlayerPrevious;
        public bool PlayerSeen;
        public int PlayerMissingFrames;
        public int MovementOutsideFrames;
        public DateTime MovementCandidateUtc = DateTime.MinValue;
        public DateTime LastMovementUtc = DateTime.MinValue;
        public DateTime LastPlayerSeenUtc = DateTime.MinValue;
        public DateTime LastAnalysisUtc = DateTime.MinValue;
        public Size PlayerFrameSize;
        public float RegionScale = 1f;

        // ---- rune tracking --------------------------------------------------

        public readonly List<RuneTrack> RuneTracks = new List<RuneTrack>();
        public bool RunePresent;
        public PointF? RunePoint;
        public DateTime RuneLastSeenUtc = DateTime.MinValue;
        public DateTime LastRuneArrivalUtc = DateTime.MinValue;
        public DateTime LastRuneScanUtc = DateTime.MinValue;
        public Size RuneFrameSize;
        public float RuneRegionScale = 1f;
        public int LastPurpleCandidates;

        /// <summary>
        /// Records why this pass did not scan. The player anchor is dropped, so the next scanned
        /// frame re-anchors instead of reading the pause as movement; the timer and the rune
        /// tracks are left alone.
        /// </summary>
        public void SuspendAnalysis(string reason)
        {
            AnalysisStatus = reason;
            SurfaceVisible = false;
            ResetPlayerTracking();
        }

        // Forgets where the player was. Frame size, scale and LastMovementUtc are kept.
        public void ResetPlayerTracking()
        {
            PlayerAnchor = null;
            PlayerPrevious = null;
            PlayerSeen = false;
            PlayerMissingFrames = 0;
            MovementOutsideFrames = 0;
            MovementCandidateUtc = DateTime.MinValue;
            LastPlayerSeenUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Drops every pop-up track and the present rune. The last arrival time is kept, so a rune
        /// that is confirmed again within the re-arm window stays silent.
        /// </summary>
        public void ResetRuneTracking()
        {
            RuneTracks.Clear();
            RunePresent = false;
            RunePoint = null;
            RuneLastSeenUtc = DateTime.MinValue;
            LastPurpleCandidates = 0;
        }

        // Full restart for a new window or view: the next rune found alerts again.
        public void ResetTracking()
        {
            ResetPlayerTracking();
            ResetRuneTracking();
            LastRuneArrivalUtc = DateTime.MinValue;
            LastMovementUtc = DateTime.MinValue;
        }
    }
}
