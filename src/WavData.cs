/*
 * Decodes PCM WAV files, or wraps already generated interleaved samples, into interleaved samples
 * plus a channel-averaged mono copy and its absolute peak. Load and FromPcm both end by calling
 * Analyze. Analyze cuts the mono signal into 10 ms frames, turns each frame's RMS into a 0..1
 * mouth-open value, asks VowelAnalyzer for five vowel weights and then smooths those weights.
 * SampleAt only reads these precomputed per-frame arrays by playback time, so it relies on Analyze
 * having run. ToAudioClip creates the Unity clip once and caches it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace LantaRio
{
    /// <summary>WAVをPCMで読み込み、口パクと母音用のエンベロープを事前計算する</summary>
    internal sealed class WavData
    {
        public int SampleRate;
        public int Channels;
        /// <summary>
        /// Values ordered frame by frame, then channel by channel, and handed to SetData unchanged;
        /// Load scales them to about -1..1.
        /// </summary>
        public float[] Interleaved;
        /// <summary>
        /// One value per sample frame, the average of its channels; Duration, Analyze and
        /// VowelAnalyzer read this array.
        /// </summary>
        public float[] Mono;
        public float Peak;

        /// <summary>口パク・母音エンベロープの算出間隔(秒)</summary>
        private const float FrameSec = 0.01f;

        /// <summary>各フレームの口開き量 0..1</summary>
        private float[] _openFrames;

        /// <summary>各フレームの母音形状の重み</summary>
        private float[][] _vowelFrames;

        /// <summary>
        /// Set by ToAudioClip on first use, or preset by FromPcm so that the caller's clip is
        /// returned instead of a new one.
        /// </summary>
        private AudioClip _clip;

        public float Duration
        {
            // Seconds of audio: for example, 88200 frames at 44100 Hz give 2 s. A zero sample rate
            // yields 0 instead of dividing.
            get { return SampleRate > 0 ? (float) Mono.Length / SampleRate : 0f; }
        }

        /// <summary>再生時刻に応じた口開き量と母音重みを返す</summary>
        public void SampleAt(float time, out float open, out float[] weights)
        {
            // Frames are 10 ms, so 1.234 s maps to index 123. Negative times use the first frame
            // and times past the end hold the last one. The weights array is the stored one, so
            // writing into it changes later lookups.
            var i = Mathf.Clamp((int) (time / FrameSec), 0, _openFrames.Length - 1);
            open = _openFrames[i];
            weights = _vowelFrames[i];
        }

        public AudioClip ToAudioClip(string name)
        {
            if (_clip != null)
            {
                return _clip;
            }
            // The length is given in sample frames, while SetData receives all interleaved values,
            // so a stereo clip gets two values per frame.
            _clip = AudioClip.Create(name, Mono.Length, Channels, SampleRate, false);
            _clip.SetData(Interleaved, 0);
            return _clip;
        }

        /// <summary>
        /// 合成などで生成したPCMから生成する。
        /// 口パク・母音のエンベロープはWAVと同じ解析処理で共通計算する
        /// </summary>
        public static WavData FromPcm(float[] interleaved, int channels, int sampleRate, AudioClip clip)
        {
            // Values that don't fill a whole frame are left out of the mono mix: 7 values with 2
            // channels give 3 frames.
            var frames = interleaved.Length / channels;
            var mono = new float[frames];
            float peak = 0f;
            for (int i = 0; i < frames; i++)
            {
                float s = 0f;
                for (int c = 0; c < channels; c++)
                {
                    s += interleaved[i * channels + c];
                }
                mono[i] = s / channels;
                peak = Math.Max(peak, Math.Abs(mono[i]));
            }
            var data = new WavData
            {
                SampleRate = sampleRate,
                Channels = channels,
                Interleaved = interleaved,
                Mono = mono,
                Peak = peak,
                _clip = clip
            };
            data.Analyze();
            return data;
        }

        public static WavData Load(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // 44 bytes is the size of the canonical RIFF/WAVE header; shorter files or files
            // lacking the RIFF and WAVE tags are rejected.
            if (bytes.Length < 44 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF"
                || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
            {
                throw new InvalidDataException("WAV形式ではありません");
            }

            // These defaults apply when no fmt chunk comes before the data chunk: 16-bit integer
            // PCM, mono, 44100 Hz.
            int format = 1, channels = 1, sampleRate = 44100, bits = 16;
            int dataOffset = -1, dataSize = 0;
            // Chunks start after the 12-byte RIFF header; each has a 4-byte ASCII id and a 32-bit
            // size, followed by its body.
            int pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                var id = Encoding.ASCII.GetString(bytes, pos, 4);
                var size = BitConverter.ToInt32(bytes, pos + 4);
                if (id == "fmt ")
                {
                    // In the fmt body, the format tag is at offset 0, channels at 2, the sample
                    // rate at 4 and bits per sample at 14.
                    format = BitConverter.ToInt16(bytes, pos + 8);
                    channels = BitConverter.ToInt16(bytes, pos + 10);
                    sampleRate = BitConverter.ToInt32(bytes, pos + 12);
                    bits = BitConverter.ToInt16(bytes, pos + 22);
                }
                else if (id == "data")
                {
                    dataOffset = pos + 8;
                    // A declared size larger than the bytes left is cut to what is present.
                    // Scanning stops at the first data chunk.
                    dataSize = Math.Min(size, bytes.Length - dataOffset);
                    break;
                }
                // Chunk bodies are padded to an even length, so a size of 5 advances 8 + 5 + 1 =
                // 14 bytes.
                pos += 8 + size + (size % 2);
            }
            if (dataOffset < 0)
            {
                throw new InvalidDataException("dataチャンクがありません");
            }
            if (channels < 1 || channels > 2)
            {
                throw new InvalidDataException("未対応のチャンネル数: " + channels);
            }

            var bps = bits / 8;
            // For example, 16-bit stereo takes 4 bytes per frame, so 176400 data bytes give 44100
            // frames; a partial last frame is dropped.
            var frames = dataSize / (bps * channels);
            var interleaved = new float[frames * channels];
            var mono = new float[frames];
            float peak = 0f;
            for (int i = 0; i < frames; i++)
            {
                float sum = 0f;
                for (int c = 0; c < channels; c++)
                {
                    var o = dataOffset + (i * channels + c) * bps;
                    float v;
                    // Tag 3 marks IEEE float, but only its 32-bit form is read as float; any other
                    // 32-bit data is read as signed integers.
                    if (format == 3 && bits == 32)
                    {
                        v = BitConverter.ToSingle(bytes, o);
                    }
                    else if (bits == 16)
                    {
                        v = BitConverter.ToInt16(bytes, o) / 32768f;
                    }
                    else if (bits == 24)
                    {
                        // Three little-endian bytes are joined, sign-extended from bit 23 by
                        // filling the top byte, then divided by 2^23 so that -8388608 maps to -1.
                        int raw = bytes[o] | (bytes[o + 1] << 8) | (bytes[o + 2] << 16);
                        if ((raw & 0x800000) != 0)
                        {
                            raw |= unchecked((int) 0xFF000000);
                        }
                        v = raw / 8388608f;
                    }
                    else if (bits == 32)
                    {
                        v = BitConverter.ToInt32(bytes, o) / 2147483648f;
                    }
                    else
                    {
                        // Any other depth, such as 8-bit, is rejected when its first sample is
                        // decoded.
                        throw new InvalidDataException("未対応のビット深度: " + bits);
                    }
                    interleaved[i * channels + c] = v;
                    sum += v;
                }
                mono[i] = sum / channels;
                peak = Math.Max(peak, Math.Abs(mono[i]));
            }

            var data = new WavData
            {
                SampleRate = sampleRate,
                Channels = channels,
                Interleaved = interleaved,
                Mono = mono,
                Peak = peak
            };
            data.Analyze();
            return data;
        }

        /// <summary>フレーム毎のRMSから口開き量を、解析母音から母音の重みを作る</summary>
        private void Analyze()
        {
            // At 44100 Hz a frame is 441 samples. At least one frame exists even for audio shorter
            // than 10 ms, and a trailing partial frame is dropped.
            var samples = Math.Max(1, (int) (SampleRate * FrameSec));
            var frames = Math.Max(1, Mono.Length / samples);
            var rms = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                double sum = 0;
                var begin = f * samples;
                var end = Math.Min(begin + samples, Mono.Length);
                for (int i = begin; i < end; i++)
                {
                    sum += Mono[i] * Mono[i];
                }
                rms[f] = (float) Math.Sqrt(sum / Math.Max(1, end - begin));
            }

            // RMSの95パーセンタイルを尺度の基準にする
            var sorted = rms.OrderBy(v => v).ToArray();
            // The index is floor(0.95·count), clamped to the last element, so 200 frames use
            // sorted[190]. A few loud spikes therefore don't set the scale.
            float percentile = sorted[Math.Min(sorted.Length - 1, (int) (sorted.Length * 0.95f))];
            // The scale never falls below 0.01, so near-silent audio still gets a nonzero divisor.
            float max = Mathf.Max(percentile, 0.01f);
            // RMSが基準の10%(下限0.008)未満なら口を閉じる
            float gate = Math.Max(0.008f, max * 0.1f);

            _openFrames = new float[frames];
            _vowelFrames = new float[frames][];

            var analyzer = new VowelAnalyzer(Mono, SampleRate);
            var last = new float[] { 1f, 0f, 0f, 0f, 0f };
            for (int f = 0; f < frames; f++)
            {
                // The opening rises linearly from the gate to the gate plus 85% of the scale, then
                // is eased. With max 0.2 the gate is 0.02, so an RMS of 0.105 gives t = 0.5 and
                // open = 0.5, and an RMS of 0.19 or more gives 1.
                _openFrames[f] = SmoothStep(Mathf.Clamp01((rms[f] - gate) / (max * 0.85f)));
                // Below the gate the previous weights are held, starting from full weight on the
                // first template, so the shape doesn't jump during pauses.
                if (rms[f] >= gate)
                {
                    last = analyzer.WeightsAt(f * FrameSec);
                }
                _vowelFrames[f] = (float[]) last.Clone();
            }

            // 母音の重みだけを時間平滑化する。口開き量は解析の瞬間値のまま使う
            for (int pass = 0; pass < 2; pass++)
            {
                // Each pass applies a 1-2-1 kernel and repeats the edge frames. Two passes equal a
                // 1-4-6-4-1 kernel over five frames, and weights summing to 1 keep summing to 1.
                var src = _vowelFrames;
                _vowelFrames = new float[frames][];
                for (int f = 0; f < frames; f++)
                {
                    var mixed = new float[5];
                    for (int v = 0; v < 5; v++)
                    {
                        var p = src[Math.Max(0, f - 1)][v];
                        var c = src[f][v];
                        var n = src[Math.Min(frames - 1, f + 1)][v];
                        mixed[v] = (p + 2f * c + n) * 0.25f;
                    }
                    _vowelFrames[f] = mixed;
                }
            }
        }

        /// <summary>
        /// Cubic ease 3t²−2t³: it maps 0, 0.5 and 1 to themselves, with zero slope at both ends.
        /// </summary>
        private static float SmoothStep(float t)
        {
            return t * t * (3f - 2f * t);
        }
    }
}
