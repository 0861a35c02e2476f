/*
 * Synthesizes three short 16-bit mono PCM WAV clips in memory and plays them through SoundPlayer.
 * Tone, Buzz and Silence build sample arrays, and Player joins them and adds a RIFF header. Each
 * clip is a Lazy field, so it is synthesized on its first play, and Enabled gates every playback.
 */
using System.IO;
using System.Media;
using System.Text;

namespace BoxFlow.App.Services;

/// <summary>
/// Короткие тона сканирования: OK — два восходящих, ошибка — низкий двойной зумер, бокс
/// закрыт — три восходящие ноты. WAV синтезируется процедурно и играется через SoundPlayer.
/// </summary>
public static class ScanSounds
{
    public static bool Enabled { get; set; } = true;

    private const int Rate = 44100;

    public static void Ok() => Play(OkPlayer);

    public static void Error() => Play(ErrorPlayer);

    public static void Box() => Play(BoxPlayer);

    private static void Play(Lazy<SoundPlayer> player)
    {
        // Enabled is checked before the Lazy value is read, so while sound is off no clip is
        // synthesized.
        if (!Enabled) return;
        try
        {
            player.Value.Play();
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException or IOException)
        {
            // Звук сканирования не критичен для работы.
        }
    }

    /// <summary>
    /// 55 ms at 1319 Hz followed by 110 ms at 1760 Hz, about 2425 and 4851 samples at 44100 Hz.
    /// </summary>
    private static readonly Lazy<SoundPlayer> OkPlayer = new(() =>
        Player(Tone(1319, 0.055), Tone(1760, 0.110)));

    private static readonly Lazy<SoundPlayer> ErrorPlayer = new(() =>
        Player(Buzz(185, 0.170), Silence(0.070), Buzz(185, 0.260)));

    private static readonly Lazy<SoundPlayer> BoxPlayer = new(() =>
        Player(Tone(784, 0.070), Tone(988, 0.070), Tone(1175, 0.130)));

    private static SoundPlayer Player(params short[][] parts)
    {
        var samples = parts.SelectMany(p => p).ToArray();
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
        {
            // Each 16-bit sample takes 2 bytes. The RIFF size field adds 36 for the "WAVE" tag
            // (4), the fmt chunk with its header (24) and the data chunk header (8).
            var dataBytes = samples.Length * 2;
            w.Write("RIFF"u8);
            w.Write(36 + dataBytes);
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1);     // PCM
            w.Write((short)1);     // моно
            w.Write(Rate);
            w.Write(Rate * 2);     // байт/с
            w.Write((short)2);     // блок
            w.Write((short)16);    // бит/сэмпл
            w.Write("data"u8);
            w.Write(dataBytes);
            foreach (var s in samples) w.Write(s);
        }
        // The stream is rewound so that SoundPlayer reads from the header.
        ms.Position = 0;
        var player = new SoundPlayer(ms);
        player.Load();  // буфер в памяти, чтобы воспроизведение не ждало диск
        return player;
    }

    /// <summary>Тон со второй гармоникой, короткой атакой и спадом по длине.</summary>
    private static short[] Tone(double hz, double seconds, double volume = 0.32)
    {
        var count = (int)(Rate * seconds);
        var samples = new short[count];
        for (var i = 0; i < count; i++)
        {
            var t = i / (double)Rate;
            // The attack rises from 0 to 1 over 4 ms (about 176 samples), and the decay falls from
            // 1 to 0 over the clip with exponent 1.4.
            var attack = Math.Min(1.0, i / (Rate * 0.004));
            var decay = Math.Pow(1 - i / (double)count, 1.4);
            var value = Math.Sin(2 * Math.PI * hz * t) + 0.25 * Math.Sin(2 * Math.PI * 2 * hz * t);
            // The fundamental plus a quarter-strength second harmonic peaks at no more than 1.25,
            // so dividing by 1.25 keeps the peak within volume × short.MaxValue, about 10485 for
            // 0.32.
            samples[i] = (short)(value * attack * decay * volume * short.MaxValue / 1.25);
        }
        return samples;
    }

    /// <summary>Зумер: основной тон с третьей и пятой гармониками, мягкие края.</summary>
    private static short[] Buzz(double hz, double seconds, double volume = 0.38)
    {
        var count = (int)(Rate * seconds);
        var samples = new short[count];
        for (var i = 0; i < count; i++)
        {
            var t = i / (double)Rate;
            // The fade rises at the start and falls at the end over 6 ms each (about 265 samples),
            // so the buzz starts and stops without clicks.
            var edge = Math.Min(1.0, Math.Min(i, count - i) / (Rate * 0.006));
            var value = Math.Sin(2 * Math.PI * hz * t)
                + Math.Sin(2 * Math.PI * 3 * hz * t) / 3
                + Math.Sin(2 * Math.PI * 5 * hz * t) / 5;
            // The three harmonics sum to at most about 1.53, so after dividing by 1.4 and applying
            // volume 0.38, the peak stays under about 0.42 of short.MaxValue.
            samples[i] = (short)(value * edge * volume * short.MaxValue / 1.4);
        }
        return samples;
    }

    /// <summary>
    /// A zero-filled array; 70 ms is about 3087 samples of silence.
    /// </summary>
    private static short[] Silence(double seconds) => new short[(int)(Rate * seconds)];
}
