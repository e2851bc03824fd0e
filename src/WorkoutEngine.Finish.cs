using System.Globalization;

namespace FtpBuilder;

public sealed partial class WorkoutEngine
{
    /// <summary>
    /// Ends a running or paused ride: releases the trainer, scores the ride, estimates FTP after a ramp
    /// test, saves the record and its TCX and hands the record to the auto-upload. A ride with no samples
    /// is not saved and goes back to idle.
    /// </summary>
    public void Finish()
    {
        if (State is not (RideState.Running or RideState.Paused)) return;
        ReleaseErg();
        KeepAwake(false);
        if (Samples.Count == 0) { Reset(); return; }

        Summary = Summarize();
        FtpEstimate = Workout?.RampTest == true ? EstimateFtpFromRamp() : null;
        // _startTime is UTC; the id and the date are the rider's local start time.
        var local = _startTime.ToLocalTime();
        string id = local.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var record = new RideRecord(id, Title, new DateTimeOffset(_startTime).ToUnixTimeSeconds(), Summary, false,
            Source: "ftpbuilder", Date: local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        try { _history.SaveTcx(id, BuildTcx(Summary)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The ledger outlives Reset() and a restart, so sign-out can warn about the missing recording.
            Log.Error("Could not save the ride recording", ex);
            _settings.FailedRideIds.Add(id);
            _settings.Save();
        }
        try
        {
            _history.Save(record);
            LastRide = record;
            _onRideSaved(record);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Log.Error("Could not save the ride", ex); }
        State = RideState.Finished;
        Core.Account.Events.Track("ride_finished", new { duration = EventJournal.RideDuration(Samples.Count) });
    }
}
