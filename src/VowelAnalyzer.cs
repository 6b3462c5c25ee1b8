/*
 * Scores how closely the first two formants at a moment of a mono signal match five fixed F1/F2
 * pairs, normalizing the scores into weights. The constructor downsamples once to about 16 kHz.
 * WeightsAt takes a 30 ms pre-emphasized, Hann-windowed slice and fits a 12th-order predictor with
 * Lpc. It then evaluates the predictor's envelope on a log-frequency grid and picks F1 and F2 as
 * envelope maxima with Peak.
 */
using System;

namespace LantaRio
{
    /// <summary>
    /// LPCのスペクトル包絡からF1/F2を推定し、
    /// 5母音テンプレートとの一致度から母音の混ぜ具合を求める
    /// </summary>
    internal sealed class VowelAnalyzer
    {
        private readonly float[] _samples;
        private readonly int _sampleRate;

        // 5母音テンプレートの F1, F2 (Hz)
        private static readonly float[,] Templates = new float[,]
        {
            { 850, 1400 },
            { 320, 2400 },
            { 370, 1250 },
            { 530, 2000 },
            { 470, 950  },
        };
        private const int Order = 12;
        private const int WindowMs = 30;

        public VowelAnalyzer(float[] mono, int sampleRate)
        {
            // The step is the rate ratio to 16 kHz, rounded: 44100 Hz gives step 3 and an
            // effective rate of 14700. Each output sample averages step inputs, and rates below 24
            // kHz keep step 1.
            var step = Math.Max(1, (int) Math.Round(sampleRate / 16000.0));
            _sampleRate = sampleRate / step;
            var n = mono.Length / step;
            _samples = new float[n];
            for (int i = 0; i < n; i++)
            {
                float sum = 0;
                for (int j = 0; j < step; j++)
                {
                    sum += mono[i * step + j];
                }
                _samples[i] = sum / step;
            }
        }

        /// <summary>指定時刻の5母音への一致度を返す</summary>
        public float[] WeightsAt(float timeSec)
        {
            // At 14700 Hz, 30 ms is 441 samples. The window is centered on the time but kept
            // inside the signal, and a signal shorter than a window leaves the tail of seg at
            // zero.
            var win = _sampleRate * WindowMs / 1000;
            var begin = UnityEngine.Mathf.Clamp(
                (int) (timeSec * _sampleRate) - win / 2, 0,
                Math.Max(0, _samples.Length - win));

            var seg = new double[win];
            for (int i = 0; i < win && begin + i < _samples.Length; i++)
            {
                double cur = _samples[begin + i];
                // Pre-emphasis by 0.97 lifts higher frequencies so F2 stands out; the first sample
                // of the signal uses itself as its predecessor.
                double prev = begin + i > 0 ? _samples[begin + i - 1] : cur;
                double emphasized = cur - 0.97 * prev;
                double hann = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (win - 1));
                seg[i] = emphasized * hann;
            }

            var lpc = Lpc(seg, Order);
            if (lpc == null)
            {
                // A slice without usable energy gives full weight to the first template.
                return new float[] { 1, 0, 0, 0, 0 };
            }

            const int bins = 140;
            var freqs = new double[bins];
            var env = new double[bins];
            double lo = Math.Log(150), hi = Math.Log(4000);
            for (int i = 0; i < bins; i++)
            {
                // There are 140 points spaced evenly in log frequency from 150 to 4000 Hz, each
                // about 2.4% above the previous one.
                double freq = Math.Exp(lo + (hi - lo) * i / (bins - 1));
                freqs[i] = freq;
                double w = 2 * Math.PI * freq / _sampleRate;
                double re = 0, im = 0;
                for (int k = 0; k < lpc.Length; k++)
                {
                    re += lpc[k] * Math.Cos(w * k);
                    im -= lpc[k] * Math.Sin(w * k);
                }
                // The envelope is 1/|A(e^jw)| of the LPC polynomial, whose peaks mark resonances;
                // the 1e-9 floor prevents division by zero.
                env[i] = 1 / Math.Max(1e-9, Math.Sqrt(re * re + im * im));
            }

            var f1 = Peak(freqs, env, 200, 1000, -1);
            // The F2 search excludes points within log distance 0.35 (a factor of about 1.42) of
            // F1, so the overlapping ranges can't return the same peak.
            var f2 = Peak(freqs, env, 800, 2600, f1);

            var weights = new float[5];
            double total = 0;
            for (int i = 0; i < 5; i++)
            {
                double df1 = Math.Log(f1 / Templates[i, 0]);
                double df2 = Math.Log(f2 / Templates[i, 1]);
                // The score is a Gaussian of log-frequency distance with F2 weighted by 0.7. An
                // exact template match scores 1, and an F1 off by e^0.2 ≈ 1.22 alone scores
                // exp(-0.1) ≈ 0.90.
                double s = Math.Exp(-(df1 * df1 + 0.7 * df2 * df2) * 2.5);
                weights[i] = (float) s;
                total += s;
            }
            if (total > 0)
            {
                for (int i = 0; i < 5; i++)
                {
                    weights[i] /= (float) total;
                }
            }
            return weights;
        }

        private static double Peak(double[] freqs, double[] env, double lo, double hi, double exclude)
        {
            // If no grid point passes both filters, lo itself is returned; on ties the lower
            // frequency wins.
            double best = lo, bestEnv = -1;
            for (int i = 0; i < freqs.Length; i++)
            {
                if (freqs[i] < lo || freqs[i] > hi)
                {
                    continue;
                }
                if (exclude > 0 && Math.Abs(Math.Log(freqs[i] / exclude)) < 0.35)
                {
                    continue;
                }
                if (env[i] > bestEnv)
                {
                    bestEnv = env[i];
                    best = freqs[i];
                }
            }
            return best;
        }

        /// <summary>Levinson-Durbin法によるLPC係数(先頭は1)の算出</summary>
        private static double[] Lpc(double[] seg, int order)
        {
            // Unnormalized autocorrelation of the windowed slice for lags 0 through order.
            var r = new double[order + 1];
            for (int l = 0; l <= order; l++)
            {
                double sum = 0;
                for (int i = 0; i + l < seg.Length; i++)
                {
                    sum += seg[i] * seg[i + l];
                }
                r[l] = sum;
            }
            // Near-zero energy would make the recursion divide by about zero; null makes WeightsAt
            // use its fallback.
            if (r[0] <= 1e-12)
            {
                return null;
            }

            var a = new double[order + 1];
            a[0] = 1;
            double e = r[0];
            for (int i = 1; i <= order; i++)
            {
                double acc = r[i];
                for (int j = 1; j < i; j++)
                {
                    acc += a[j] * r[i - j];
                }
                // k is the reflection coefficient of step i. next is built from the old a, so
                // reads of a[i-j] aren't affected by writes in the same step.
                double k = -acc / e;

                var next = (double[]) a.Clone();
                for (int j = 1; j < i; j++)
                {
                    next[j] += k * a[i - j];
                }
                next[i] = k;
                a = next;
                // The prediction error shrinks by a factor of 1−k². If it reaches zero, the
                // coefficients found so far are returned, with the higher ones left at 0.
                e *= 1 - k * k;
                if (e <= 0)
                {
                    break;
                }
            }
            return a;
        }
    }
}
