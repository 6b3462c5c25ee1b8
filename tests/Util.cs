/*
 * Supplies the per-test game root, the host driver and the WAV byte builders that the tests share.
 * HostTest gives each test instance a unique temp directory. It writes WAV files under that
 * directory's UserData/LantaRio folder. It starts a Host there, runs one frame and can then send
 * LeftAlt+L. It also finds controls in GUI.Drawn by their text and clicks the centre of their
 * screen rectangles. Wav assembles RIFF chunks, fmt bodies and sample data at several bit depths.
 * It also synthesizes vowel-like pulse trains and silence.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using LantaRio.Example;
using UnityEngine;
using Xunit;

// The plug-in, the stand-in engine and the Studio scene are static per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaRio.Tests
{
    /// <summary>A fresh game root per test, WAV files written into it, and the host's input by control text.</summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, and the "N" GUID format gives 32 hex digits,
        /// so every test gets its own root.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "lantario-" + Guid.NewGuid().ToString("N"));
        protected string WavDir => Path.Combine(Root, "UserData", "LantaRio");
        protected Host H;

        /// <summary>Window at (60,60), scale 1: lanes A/B/C at screen y 226/278/330, time t at x 186 + 638 t / length.</summary>
        protected const float LaneA = 226, LaneB = 278, LaneC = 330;

        protected Host Start(bool show = true)
        {
            // The root must exist before the Host is built on it.
            Directory.CreateDirectory(Root);
            H = new Host(Root);
            H.Frame();
            if (show)
            {
                H.Key("LeftAlt+L");
            }
            return H;
        }

        /// <summary>
        /// Maps a time to a screen x; for example, 15 s on a 30 s timeline gives 186 + 638 * 15 /
        /// 30 = 505.
        /// </summary>
        protected static float X(float time, float length = 30f) => 186f + 638f * time / length;

        protected void WriteWav(string rel, byte[] bytes)
        {
            string path = Path.Combine(WavDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// An exact text match wins; otherwise the first control whose text contains the string is
        /// used, so a short name can hit a longer one.
        /// </summary>
        protected DrawnControl Find(string text) => GUI.Drawn.FirstOrDefault(c => c.Text == text) ?? GUI.Drawn.FirstOrDefault(c => c.Text.Contains(text));

        protected bool Shows(string text) => Find(text) != null;

        protected void ClickOn(string text, int button = 0)
        {
            DrawnControl c = Find(text);
            // The failure message lists what the host currently draws, via Describe.
            Assert.True(c != null, "no control \"" + text + "\" in:\n" + H.Describe());
            H.Click(c.Screen.x + c.Screen.width / 2, c.Screen.y + c.Screen.height / 2, button);
        }

        /// <summary>Right-clicks a lane at a time and picks the file from the WAV picker.</summary>
        protected void Place(string rel, float lane, float time, float length = 30f)
        {
            // Button 1 is the right click that opens the picker at that lane and time.
            H.Click(X(time, length), lane, 1);
            ClickOn(rel);
        }

        public void Dispose()
        {
            // DirectoryNotFoundException derives from IOException, so a test that never created
            // Root still disposes quietly.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>Writes RIFF/WAVE bytes and test signals.</summary>
    public static class Wav
    {
        /// <summary>A RIFF file of the given chunks, each body padded to an even length.</summary>
        public static byte[] Riff(string form, params (string id, byte[] body)[] chunks)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // Placeholder size, patched once the total length is known.
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes(form));
            foreach (var (id, body) in chunks)
            {
                w.Write(Encoding.ASCII.GetBytes(id));
                // The declared length excludes the pad byte, as RIFF requires.
                w.Write(body.Length);
                w.Write(body);
                if (body.Length % 2 == 1)
                {
                    w.Write((byte) 0);
                }
            }
            byte[] bytes = ms.ToArray();
            // The RIFF size counts everything after the tag and size field; one chunk with a
            // 5-byte body gives 12 + 8 + 5 + 1 = 26 bytes and a size of 18.
            BitConverter.GetBytes(bytes.Length - 8).CopyTo(bytes, 4);
            return bytes;
        }

        public static byte[] Fmt(int channels, int rate, int bits, int format = 1)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((short) format);
            w.Write((short) channels);
            w.Write(rate);
            // Byte rate; for example, 8000 Hz stereo at 24 bits gives 48000, and the block align
            // below is 6.
            w.Write(rate * channels * bits / 8);
            w.Write((short) (channels * bits / 8));
            w.Write((short) bits);
            return ms.ToArray();
        }

        /// <summary>Samples in -1..1, interleaved, encoded as 16/24/32-bit integers or 32-bit float (format 3).</summary>
        public static byte[] Data(float[] samples, int bits, int format = 1)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            foreach (float s in samples)
            {
                // Format 3 writes raw floats; 24-bit writes the low three bytes little-endian; any
                // other depth falls through to unsigned 8-bit centred on 128.
                if (format == 3) w.Write(s);
                else if (bits == 16) w.Write((short) Math.Round(s * 32767));
                else if (bits == 24) { int v = (int) Math.Round(s * 8388607); w.Write((byte) v); w.Write((byte) (v >> 8)); w.Write((byte) (v >> 16)); }
                else if (bits == 32) w.Write((int) Math.Round(s * 2147483647.0));
                else w.Write((byte) (128 + s * 127));
            }
            return ms.ToArray();
        }

        public static byte[] File(float[] samples, int channels = 1, int rate = 16000, int bits = 16, int format = 1)
        {
            return Riff("WAVE", ("fmt ", Fmt(channels, rate, bits, format)), ("data", Data(samples, bits, format)));
        }

        /// <summary>A voiced vowel: a 120 Hz pulse train through resonators at F1 and F2.</summary>
        public static float[] Vowel(double f1, double f2, double seconds, int rate = 16000, float gain = 0.5f)
        {
            int n = (int) (seconds * rate);
            var x = new double[n];
            // Integer division sets the pulse spacing: 133 samples at 16 kHz, about 120.3 Hz.
            for (int i = 0; i < n; i += rate / 120)
            {
                x[i] = 1;
            }
            // Two resonators in series shape the pulses; their bandwidths are 80 Hz at F1 and 100
            // Hz at F2.
            x = Resonate(Resonate(x, f1, 80, rate), f2, 100, rate);
            // Normalizing by the absolute peak makes the largest magnitude equal gain.
            double peak = x.Max(Math.Abs);
            return x.Select(v => (float) (v / peak * gain)).ToArray();
        }

        static double[] Resonate(double[] x, double f, double bw, int rate)
        {
            // The two-pole resonator has pole radius r = exp(-pi bw / rate) and feedback 2 r cos(2
            // pi f / rate), which centres the resonance at f.
            double r = Math.Exp(-Math.PI * bw / rate), c = 2 * r * Math.Cos(2 * Math.PI * f / rate);
            var y = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                // Samples before the start count as zero, so the filter starts at rest.
                y[i] = x[i] + c * (i > 0 ? y[i - 1] : 0) - r * r * (i > 1 ? y[i - 2] : 0);
            }
            return y;
        }

        /// <summary>
        /// The length truncates seconds * rate, for example 0.3 s at 16 kHz gives 4800 zero
        /// samples.
        /// </summary>
        public static float[] Silence(double seconds, int rate = 16000) => new float[(int) (seconds * rate)];
    }
}
