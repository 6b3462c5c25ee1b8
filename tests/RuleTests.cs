/*
 * Checks WavData.Load and VowelAnalyzer against WAV bytes built in memory by the Wav helpers and
 * written under the test's own game root by HostTest.WriteWav. The loader tests cover integer and
 * float PCM decoding, the InvalidDataException message for each rejected header, and skipping an
 * odd-length chunk. The envelope and analyzer tests feed synthetic formant vowels and silence,
 * then read the open value and the five vowel weights at chosen times.
 */
using System;
using System.IO;
using System.Linq;
using Studio;
using UnityEngine;
using Xunit;

namespace LantaRio.Tests
{
    /// <summary>WavData.Load's formats and errors, and the open envelope and its gate.</summary>
    public class WavDataTests : HostTest
    {
        /// <summary>
        /// Every test reuses the name t.wav, but each test instance gets a fresh Root, so the files
        /// never collide.
        /// </summary>
        WavData Load(byte[] bytes)
        {
            WriteWav("t.wav", bytes);
            return WavData.Load(Path.Combine(WavDir, "t.wav"));
        }

        [Theory]
        [InlineData(16, 1, 1)]
        [InlineData(24, 2, 1)]
        [InlineData(32, 2, 1)]
        [InlineData(32, 1, 3)]
        public void Load_ReadsIntegerAndFloatPcm(int bits, int channels, int format)
        {
            // Six samples divide evenly into 6 mono frames or 3 stereo frames.
            float[] samples = { 0.5f, -0.25f, 0.75f, -1f, 0.1f, 0.3f };
            WavData wav = Load(Wav.File(samples, channels, 8000, bits, format));
            Assert.Equal(8000, wav.SampleRate);
            Assert.Equal(channels, wav.Channels);
            Assert.Equal(6 / channels, wav.Mono.Length);
            for (int i = 0; i < samples.Length; i++)
            {
                // The 0.001 tolerance absorbs integer quantization, which is at most about 3e-5 at
                // 16 bits.
                Assert.Equal(samples[i], wav.Interleaved[i], 0.001f);
            }
            // Mono frame 0 averages the first and last channel of the first frame: (0.5 + 0.5) / 2
            // = 0.5 for mono, (0.5 - 0.25) / 2 = 0.125 for stereo.
            Assert.Equal((samples[0] + samples[channels - 1]) / 2, wav.Mono[0], 0.001f);
        }

        [Theory]
        [InlineData("RIFF", "AVI ", "fmt ", 1, 16, "WAV形式ではありません")]
        [InlineData("RIFX", "WAVE", "fmt ", 1, 16, "WAV形式ではありません")]
        [InlineData("RIFF", "WAVE", "junk", 1, 16, "dataチャンクがありません")]
        [InlineData("RIFF", "WAVE", "fmt ", 3, 16, "未対応のチャンネル数: 3")]
        [InlineData("RIFF", "WAVE", "fmt ", 1, 8, "未対応のビット深度: 8")]
        public void Load_RefusesWhatItCannotRead(string riff, string form, string chunk, int channels, int bits, string message)
        {
            // A "junk" chunk replaces the data chunk, so that case has none; the fmt chunk always
            // carries the row's channel count and bit depth.
            byte[] bytes = Wav.Riff(form, ("fmt ", Wav.Fmt(channels, 8000, bits)), (chunk == "junk" ? "junk" : "data", new byte[64]));
            // Overwrites the four-byte RIFF tag after building, so a case such as RIFX reaches the
            // loader with otherwise valid chunks.
            System.Text.Encoding.ASCII.GetBytes(riff).CopyTo(bytes, 0);
            var e = Assert.Throws<InvalidDataException>(() => Load(bytes));
            Assert.Equal(message, e.Message);
        }

        [Fact]
        public void Load_SkipsOddChunksWithTheirPadByte()
        {
            // The 5-byte LIST body gets a pad byte from Wav.Riff, so the loader has to skip 6
            // bytes to find fmt.
            byte[] bytes = Wav.Riff("WAVE", ("LIST", new byte[] { 1, 2, 3, 4, 5 }), ("fmt ", Wav.Fmt(1, 8000, 16)), ("data", Wav.Data(new[] { 0.5f, -0.5f }, 16)));
            WavData wav = Load(bytes);
            // Rounding to three decimals hides the 16-bit quantization of 0.5 and -0.5.
            Assert.Equal(new[] { 0.5f, -0.5f }, wav.Mono.Select(v => (float) Math.Round(v, 3)));
        }

        [Fact]
        public void Envelope_OpensOnLoudFramesClosesBelowGateAndHoldsVowel()
        {
            // 0.5 s of vowel at 16 kHz plus 0.5 s of silence gives the 1 s duration.
            float[] loud = Wav.Vowel(320, 2400, 0.5);
            WavData wav = Load(Wav.File(loud.Concat(Wav.Silence(0.5)).ToArray()));
            Assert.Equal(1f, wav.Duration, 0.001f);
            wav.SampleAt(0.25f, out float open, out float[] speaking);
            Assert.True(open > 0.5f);
            Assert.Equal(1, Array.IndexOf(speaking, speaking.Max()));
            // At 0.9 s only silence remains, so open drops to 0, but the weights still peak at
            // vowel 1 from the loud part.
            wav.SampleAt(0.9f, out open, out float[] quiet);
            Assert.Equal(0f, open);
            Assert.Equal(1, Array.IndexOf(quiet, quiet.Max()));
        }
    }

    public class VowelAnalyzerTests
    {
        [Theory]
        [InlineData(850, 1400, 0)]
        [InlineData(320, 2400, 1)]
        [InlineData(370, 1250, 2)]
        [InlineData(530, 2000, 3)]
        [InlineData(470, 950, 4)]
        public void WeightsAt_PicksTheVowelOfTheFormants(double f1, double f2, int vowel)
        {
            // Samples the middle of a 0.3 s vowel at 44.1 kHz; each F1/F2 row maps to the vowel
            // index it expects.
            float[] w = new VowelAnalyzer(Wav.Vowel(f1, f2, 0.3, 44100), 44100).WeightsAt(0.15f);
            Assert.Equal(vowel, Array.IndexOf(w, w.Max()));
            Assert.Equal(1f, w.Sum(), 0.01f);
        }

        [Fact]
        public void WeightsAt_SilenceFallsBackToFirstVowel()
        {
            // Pure silence must give exactly the one-hot weights for index 0.
            Assert.Equal(new float[] { 1, 0, 0, 0, 0 }, new VowelAnalyzer(Wav.Silence(0.3), 16000).WeightsAt(0.1f));
        }
    }
}
