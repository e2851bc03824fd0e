/*
 * Synthesizes the interval cues as in-memory WAV sine tones and plays them through SoundPlayer.
 * Each of the three players is built once, on first use, and then reused, and a play that fails
 * with either of the two caught exceptions is logged instead of thrown.
 */
using System.IO;
using System.Media;

namespace FtpBuilder;

internal static class IntervalSound
{
    private const int SampleRate = 16000;
    private const int ShortMs = 150, LongMs = 600;
    /// <summary>
    /// Preview gives a one-second slot to each of the countdown's short beeps, then plays the long
    /// tone, so it sounds like a full countdown into a transition.
    /// </summary>
    private static readonly Lazy<SoundPlayer> Short = new(() => MakeTone(ShortMs)),
        Long = new(() => MakeTone(LongMs)),
        Preview = new(() => MakeTone(LongMs, shortTones: IntervalBeeps.Countdown));

    internal static void Play(IntervalBeep beep) => Play(beep == IntervalBeep.Short ? Short : Long);

    internal static void PlayPreview() => Play(Preview);

    private static void Play(Lazy<SoundPlayer> sound)
    {
        try { sound.Value.Play(); }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException) { Log.Error("Could not play the interval sound", ex); }
    }

    // Plain sine tones, faded at both ends.
    private static SoundPlayer MakeTone(int lastToneMs, int shortTones = 0)
    {
        // Each short tone gets a whole one-second slot, so for the preview this is 3 × 16000 + 600
        // × 16000 / 1000 = 57600 samples.
        var samples = shortTones * SampleRate + lastToneMs * SampleRate / 1000;
        var ms = new MemoryStream(44 + samples * 2);
        using (var w = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            // A 44-byte canonical header for 16-bit mono PCM at 16 kHz, with a byte rate of 32000
            // and a block align of 2.
            w.Write("RIFF"u8); w.Write(36 + samples * 2); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(SampleRate);
            w.Write(SampleRate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(samples * 2);
            for (var i = 0; i < samples; i++)
            {
                var local = i % SampleRate;
                var toneSamples = (i / SampleRate < shortTones ? ShortMs : lastToneMs) * SampleRate / 1000;
                // A 10 ms linear ramp at each end of a tone; past toneSamples the envelope clamps to
                // zero, leaving silence for the rest of the slot.
                var envelope = Math.Clamp(Math.Min(local, toneSamples - local) / (SampleRate / 100.0), 0, 1);
                var v = 8000 * envelope * Math.Sin(2 * Math.PI * 880 * local / SampleRate);
                w.Write((short)v);
            }
        }
        // Rewound so the player reads the header from the start.
        ms.Position = 0;
        return new SoundPlayer(ms);
    }
}
