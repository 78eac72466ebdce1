/*
 * Measures a clip's integrated loudness and sample peak, and turns them into a cached
 * normalization gain. Analyze decodes the file to mono 48 kHz and runs every sample through a
 * K-weighting shelf and high-pass filter. It then averages power over overlapping 400 ms blocks
 * and applies an absolute gate and then a relative gate to reach integrated LUFS. The result is
 * stored with the file's full path, size and last-write time, so NeedsAnalysis,
 * TryRefreshCachedGain and GetAnalysisStatusText can tell whether the cache still matches the
 * file. A gain cached for another target or peak-protection setting is recomputed from the stored
 * loudness and peak without decoding again.
 */
using System.IO;
using GameMicSoundboard.App.Models;
using NAudio.Wave;

namespace GameMicSoundboard.App.Core;

public sealed class LoudnessAnalysisService
{
    /// <summary>
    /// Blocks quieter than this are dropped before the relative threshold is computed.
    /// </summary>
    private const double AbsoluteGateLufs = -70.0;
    /// <summary>
    /// Offset added to the mean loudness of the blocks that passed the absolute gate; blocks below
    /// the sum are left out of the final average.
    /// </summary>
    private const double RelativeGateLufs = -10.0;
    /// <summary>
    /// With peak protection on, the gain is capped so the measured peak lands at or below this
    /// level.
    /// </summary>
    private const double PeakProtectionCeilingDbfs = -1.0;
    /// <summary>
    /// Each block spans 400 ms and a new block starts every 100 ms, so consecutive blocks overlap
    /// by 300 ms.
    /// </summary>
    private const int BlockMilliseconds = 400;
    private const int StepMilliseconds = 100;

    public LoudnessAnalysisCache Analyze(SoundClip clip, AudioNormalizationConfig config)
    {
        // The signature is read before decoding and goes into both success and failure caches, so
        // a later edit to the file makes either kind stale.
        var signature = GetFileSignature(clip.FilePath);
        var targetLufs = AudioNormalizationModes.GetTargetLufs(config);
        var peakProtectionEnabled = config.PeakProtectionEnabled;

        try
        {
            using var reader = new AudioFileReader(clip.FilePath);
            // The 48 kHz conversion matters because the K-weighting coefficients are fixed for
            // that rate.
            var metrics = AnalyzeSamples(AudioSamplePipeline.ToMono48Khz(reader));
            var normalizeGainDb = CalculateNormalizeGainDb(metrics.IntegratedLufs, metrics.PeakDbfs, targetLufs, peakProtectionEnabled);

            return new LoudnessAnalysisCache
            {
                Status = LoudnessAnalysisStatus.Success,
                FilePath = signature.FilePath,
                FileSizeBytes = signature.FileSizeBytes,
                FileLastWriteUtc = signature.FileLastWriteUtc,
                AnalyzedAtUtc = DateTime.UtcNow,
                IntegratedLufs = metrics.IntegratedLufs,
                PeakDbfs = metrics.PeakDbfs,
                NormalizeGainDb = normalizeGainDb,
                TargetLufs = targetLufs,
                PeakProtectionEnabled = peakProtectionEnabled
            };
        }
        catch (Exception ex)
        {
            // Any decode or analysis error, including silent or too-short audio, becomes a Failed
            // cache holding the message instead of an exception.
            return CreateFailedCache(signature, targetLufs, peakProtectionEnabled, ex.Message);
        }
    }

    /// <summary>
    /// Returns true only when normalization is on, the file exists, and the cache is missing,
    /// belongs to an older file state, or is a success for other settings. A Failed cache for an
    /// unchanged file returns false, so that file is not analysed again until it changes.
    /// </summary>
    public bool NeedsAnalysis(SoundClip clip, AudioNormalizationConfig config)
    {
        if (!AudioNormalizationModes.IsEnabled(config)) return false;
        if (!File.Exists(clip.FilePath)) return false;
        if (clip.LoudnessAnalysis is null) return true;
        if (!IsFileSignatureCurrent(clip, clip.LoudnessAnalysis)) return true;
        if (string.Equals(clip.LoudnessAnalysis.Status, LoudnessAnalysisStatus.Failed, StringComparison.OrdinalIgnoreCase)) return false;
        return !IsCacheForCurrentSettings(clip.LoudnessAnalysis, config);
    }

    /// <summary>
    /// Recomputes the gain of a successful, current cache in place for the present settings,
    /// without decoding audio, since loudness and peak don't depend on the target. Returns false
    /// when no usable cache exists, and it mutates clip.LoudnessAnalysis.
    /// </summary>
    public bool TryRefreshCachedGain(SoundClip clip, AudioNormalizationConfig config)
    {
        var cache = clip.LoudnessAnalysis;
        if (cache is null || !string.Equals(cache.Status, LoudnessAnalysisStatus.Success, StringComparison.OrdinalIgnoreCase) || !IsFileSignatureCurrent(clip, cache))
        {
            return false;
        }

        var targetLufs = AudioNormalizationModes.GetTargetLufs(config);
        var peakProtectionEnabled = config.PeakProtectionEnabled;
        // Targets within 0.001 count as equal, the same tolerance IsCacheForCurrentSettings uses.
        if (Math.Abs(cache.TargetLufs - targetLufs) < 0.001 && cache.PeakProtectionEnabled == peakProtectionEnabled)
        {
            return true;
        }

        cache.TargetLufs = targetLufs;
        cache.PeakProtectionEnabled = peakProtectionEnabled;
        cache.NormalizeGainDb = CalculateNormalizeGainDb(cache.IntegratedLufs, cache.PeakDbfs, targetLufs, peakProtectionEnabled);
        cache.AnalyzedAtUtc = DateTime.UtcNow;
        return true;
    }

    /// <summary>
    /// Returns a linear multiplier: 1 when normalization is off, the trim alone (at most 1) when no
    /// usable cache exists, otherwise the cached gain plus the trim.
    /// </summary>
    public float GetAutoNormalizeGain(SoundClip clip, AudioNormalizationConfig config)
    {
        if (!AudioNormalizationModes.IsEnabled(config))
        {
            return 1.0f;
        }

        // Trim is limited to −12..0 dB. Example: a trim of −3 dB gives a fallback of 10^(−3/20) ≈
        // 0.708.
        var trimDb = Math.Clamp(config.AutoNormalizeTrimDb, -12.0, 0.0);
        var fallbackLinearGain = Math.Pow(10.0, trimDb / 20.0);
        if (!TryRefreshCachedGain(clip, config))
        {
            return (float)Math.Clamp(fallbackLinearGain, 0, 1);
        }

        var cache = clip.LoudnessAnalysis!;
        // Example: a cached gain of +6 dB with a trim of −3 dB gives 10^(3/20) ≈ 1.41; unlike the
        // fallback, this value may exceed 1 to boost quiet clips.
        var linearGain = Math.Pow(10.0, (cache.NormalizeGainDb + trimDb) / 20.0);
        if (double.IsNaN(linearGain) || double.IsInfinity(linearGain) || linearGain < 0)
        {
            return (float)Math.Clamp(fallbackLinearGain, 0, 1);
        }

        // Capped at 1000, which is +60 dB.
        return (float)Math.Min(linearGain, 1000.0);
    }

    /// <summary>
    /// queuedOrRunning comes from the caller and takes precedence over any cached result.
    /// </summary>
    public string GetAnalysisStatusText(SoundClip? clip, AudioNormalizationConfig config, bool queuedOrRunning)
    {
        if (clip is null) return string.Empty;
        if (!AudioNormalizationModes.IsEnabled(config)) return "自动音量均衡已关闭";
        if (queuedOrRunning) return "响度分析中，当前使用默认音量";

        var cache = clip.LoudnessAnalysis;
        if (cache is null || !IsFileSignatureCurrent(clip, cache)) return "未分析，播放时会使用默认音量并在后台分析";
        if (string.Equals(cache.Status, LoudnessAnalysisStatus.Failed, StringComparison.OrdinalIgnoreCase)) return "分析失败，已使用默认音量";
        // Refreshes first so the displayed gain reflects the current target and peak-protection
        // setting.
        TryRefreshCachedGain(clip, config);
        // The format "+0.0;-0.0;0.0" shows an explicit sign on any non-zero gain.
        return $"已分析：{cache.IntegratedLufs:F1} LUFS，峰值 {cache.PeakDbfs:F1} dBFS，自动增益 {cache.NormalizeGainDb:+0.0;-0.0;0.0} dB";
    }

    /// <summary>
    /// Streams the provider once, keeping a ring buffer of squared K-weighted samples plus a
    /// running sum, so each block's mean power costs constant work per sample.
    /// </summary>
    private static AnalysisMetrics AnalyzeSamples(ISampleProvider provider)
    {
        var sampleRate = provider.WaveFormat.SampleRate;
        // At 48 kHz this gives 19200-sample blocks and 4800-sample steps; Max keeps both at least
        // 1.
        var blockSamples = Math.Max(1, sampleRate * BlockMilliseconds / 1000);
        var stepSamples = Math.Max(1, sampleRate * StepMilliseconds / 1000);
        var buffer = new double[blockSamples];
        var bufferIndex = 0;
        var bufferFill = 0;
        var samplesSinceStep = 0;
        var runningSum = 0.0;
        var peakAmplitude = 0.0;
        var blockEnergies = new List<double>();
        var readBuffer = new float[8192];
        var shelf = KWeightingBiquad.CreateHighShelf48Khz();
        var highPass = KWeightingBiquad.CreateHighPass48Khz();

        int read;
        while ((read = provider.Read(readBuffer, 0, readBuffer.Length)) > 0)
        {
            for (var index = 0; index < read; index++)
            {
                var sample = readBuffer[index];
                // The peak is taken from the unfiltered sample, the same signal the gain will
                // scale.
                peakAmplitude = Math.Max(peakAmplitude, Math.Abs(sample));
                var filtered = highPass.Process(shelf.Process(sample));
                var power = filtered * filtered;

                // Until the ring fills the sum only grows; after that, the power in the slot about
                // to be overwritten is subtracted first.
                if (bufferFill < blockSamples) bufferFill++;
                else runningSum -= buffer[bufferIndex];

                buffer[bufferIndex] = power;
                runningSum += power;
                bufferIndex = (bufferIndex + 1) % blockSamples;
                samplesSinceStep++;

                // samplesSinceStep keeps counting while the ring fills. At 48 kHz the first block
                // is therefore emitted at sample 19200, and then one every 4800 samples.
                if (bufferFill == blockSamples && samplesSinceStep >= stepSamples)
                {
                    blockEnergies.Add(runningSum / blockSamples);
                    samplesSinceStep = 0;
                }
            }
        }

        // All-zero audio, or input shorter than one full block, produces no usable measurement.
        if (peakAmplitude <= 0 || blockEnergies.Count == 0)
        {
            throw new InvalidOperationException("静音文件或音频内容过短。");
        }

        var absoluteGatedEnergies = blockEnergies.Where(energy => EnergyToLufs(energy) >= AbsoluteGateLufs).ToList();
        if (absoluteGatedEnergies.Count == 0)
        {
            throw new InvalidOperationException("静音文件。");
        }

        // The threshold comes from the mean energy, not the mean of the LUFS values. Example: a
        // gated mean of −20 LUFS sets a threshold of −30 LUFS.
        var averageEnergy = absoluteGatedEnergies.Average();
        var averageLufs = EnergyToLufs(averageEnergy);
        var relativeThreshold = averageLufs + RelativeGateLufs;
        var relativeGatedEnergies = absoluteGatedEnergies.Where(energy => EnergyToLufs(energy) >= relativeThreshold).ToList();
        if (relativeGatedEnergies.Count == 0)
        {
            throw new InvalidOperationException("无法计算有效响度。");
        }

        var integratedLufs = EnergyToLufs(relativeGatedEnergies.Average());
        // The Epsilon floor keeps Log10 finite.
        var peakDbfs = 20.0 * Math.Log10(Math.Max(peakAmplitude, double.Epsilon));
        return new AnalysisMetrics(integratedLufs, peakDbfs);
    }

    /// <summary>
    /// Example: target −16, integrated −20 and peak −2 dBFS give a gain of 4 dB, which peak
    /// protection caps at −1 − (−2) = 1 dB.
    /// </summary>
    private static double CalculateNormalizeGainDb(double integratedLufs, double peakDbfs, double targetLufs, bool peakProtectionEnabled)
    {
        var gainDb = targetLufs - integratedLufs;
        if (peakProtectionEnabled && !double.IsNaN(peakDbfs) && !double.IsInfinity(peakDbfs))
        {
            gainDb = Math.Min(gainDb, PeakProtectionCeilingDbfs - peakDbfs);
        }

        return gainDb;
    }

    private static bool IsCacheForCurrentSettings(LoudnessAnalysisCache cache, AudioNormalizationConfig config)
    {
        return Math.Abs(cache.TargetLufs - AudioNormalizationModes.GetTargetLufs(config)) < 0.001
            && cache.PeakProtectionEnabled == config.PeakProtectionEnabled;
    }

    /// <summary>
    /// Current only if the file exists and its full path (compared case-insensitively), byte length
    /// and last-write time all equal the stored values.
    /// </summary>
    private static bool IsFileSignatureCurrent(SoundClip clip, LoudnessAnalysisCache cache)
    {
        if (!File.Exists(clip.FilePath)) return false;
        var signature = GetFileSignature(clip.FilePath);
        return string.Equals(signature.FilePath, cache.FilePath, StringComparison.OrdinalIgnoreCase)
            && signature.FileSizeBytes == cache.FileSizeBytes
            && signature.FileLastWriteUtc == cache.FileLastWriteUtc;
    }

    /// <summary>
    /// The zero loudness and gain here are never used as a gain, because the callers check Status
    /// first.
    /// </summary>
    private static LoudnessAnalysisCache CreateFailedCache(FileSignature signature, double targetLufs, bool peakProtectionEnabled, string reason)
    {
        return new LoudnessAnalysisCache
        {
            Status = LoudnessAnalysisStatus.Failed,
            FilePath = signature.FilePath,
            FileSizeBytes = signature.FileSizeBytes,
            FileLastWriteUtc = signature.FileLastWriteUtc,
            AnalyzedAtUtc = DateTime.UtcNow,
            IntegratedLufs = 0,
            PeakDbfs = 0,
            NormalizeGainDb = 0,
            TargetLufs = targetLufs,
            PeakProtectionEnabled = peakProtectionEnabled,
            ErrorMessage = reason
        };
    }

    /// <summary>
    /// For a missing file, the signature holds the resolved full path, size 0 and
    /// DateTime.MinValue.
    /// </summary>
    private static FileSignature GetFileSignature(string filePath)
    {
        var info = new FileInfo(filePath);
        return new FileSignature(
            FilePath: info.Exists ? info.FullName : Path.GetFullPath(filePath),
            FileSizeBytes: info.Exists ? info.Length : 0,
            FileLastWriteUtc: info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue);
    }

    /// <summary>
    /// Converts mean-square power to LUFS; the Epsilon floor keeps zero energy from giving negative
    /// infinity.
    /// </summary>
    private static double EnergyToLufs(double energy)
    {
        return -0.691 + 10.0 * Math.Log10(Math.Max(energy, double.Epsilon));
    }

    /// <summary>
    /// Direct-form-I biquad that keeps the last two inputs and outputs, so each analysis creates
    /// fresh instances and one filter must not serve two streams.
    /// </summary>
    private sealed class KWeightingBiquad
    {
        private readonly double _b0, _b1, _b2, _a1, _a2;
        private double _x1, _x2;
        private double _y1, _y2;

        public KWeightingBiquad(double b0, double b1, double b2, double a1, double a2)
        {
            _b0 = b0;
            _b1 = b1;
            _b2 = b2;
            _a1 = a1;
            _a2 = a2;
        }

        public static KWeightingBiquad CreateHighShelf48Khz()
        {
            return new KWeightingBiquad(
                1.53512485958697,
                -2.69169618940638,
                1.19839281085285,
                -1.69065929318241,
                0.73248077421585);
        }

        public static KWeightingBiquad CreateHighPass48Khz()
        {
            return new KWeightingBiquad(
                1.0,
                -2.0,
                1.0,
                -1.99004745483398,
                0.99007225036621);
        }

        public double Process(double input)
        {
            var output = _b0 * input + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
            _x2 = _x1;
            _x1 = input;
            _y2 = _y1;
            _y1 = output;
            return output;
        }
    }

    /// <summary>
    /// Path, size and last-write time that tie a cached analysis to the file on disk.
    /// </summary>
    private readonly record struct FileSignature(string FilePath, long FileSizeBytes, DateTime FileLastWriteUtc);

    private readonly record struct AnalysisMetrics(double IntegratedLufs, double PeakDbfs);
}
