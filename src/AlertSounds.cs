/*
 * Plays the two hunt alerts: a double beep when a slot's 60-second timer runs out and a rising
 * three-note chime when a rune appears. Both are short tones built once as in-memory WAV data and
 * played asynchronously, so a call never blocks the UI thread, and any failure of the sound
 * device is swallowed because an alert must never break the caller.
 */
using System;
using System.IO;
using System.Media;

namespace HuntMultiView
{
    internal static class AlertSounds
    {
        private static byte[] _timer, _rune;
        private static SoundPlayer _player;

        public static void PlayTimer()
        {
            if (_timer == null) _timer = Tones(new[] { 880.0, 0, 880.0 }, 0.12);
            Play(_timer);
        }

        public static void PlayRune()
        {
            if (_rune == null) _rune = Tones(new[] { 660.0, 880.0, 1320.0 }, 0.1);
            Play(_rune);
        }

        private static void Play(byte[] wav)
        {
            try
            {
                // A new player replaces the previous one, so a fresh alert cuts off an old one
                // instead of queueing behind it.
                if (_player != null) _player.Stop();
                _player = new SoundPlayer(new MemoryStream(wav));
                _player.Play();
            }
            catch (Exception) { }
        }

        // 16-bit mono PCM at 22050 Hz; a frequency of 0 is a pause. Each note fades out over its
        // last fifth so it ends without a click.
        private static byte[] Tones(double[] notes, double seconds)
        {
            const int rate = 22050;
            int perNote = (int)(rate * seconds);
            int samples = perNote * notes.Length;
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(new[] { 'R', 'I', 'F', 'F' }); w.Write(36 + samples * 2);
            w.Write(new[] { 'W', 'A', 'V', 'E', 'f', 'm', 't', ' ' }); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2);
            w.Write((short)2); w.Write((short)16);
            w.Write(new[] { 'd', 'a', 't', 'a' }); w.Write(samples * 2);
            for (int n = 0; n < notes.Length; n++)
                for (int i = 0; i < perNote; i++)
                {
                    double fade = Math.Min(1.0, (perNote - i) / (perNote * 0.2));
                    w.Write((short)(notes[n] <= 0 ? 0 : Math.Sin(2 * Math.PI * notes[n] * i / rate) * 9000 * fade));
                }
            w.Flush();
            return stream.ToArray();
        }
    }
}
