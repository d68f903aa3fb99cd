using IxdaRia.Core.Interfaces;
using IxdaRia.Core.Models;
using System;
using System.Collections.Generic;

namespace IxdaRia.DSP.Filters;

/// <summary>
/// Multi-band parametric EQ using cascaded biquad filters.
/// Each band is a peaking filter with independent Q and gain control.
/// All bands can be updated while audio is playing.
/// </summary>
public class CascadingEqualizer : IDspProcessor
{
    /// <summary>
    /// The index is channel × bandCount + band. For example, with 10 bands, channel 1 band 3 is at
    /// 13.
    /// </summary>
    private BiQuadFilter[] _filters; // One per band per channel
    private int _channels;
    private int _sampleRate;
    private int _bandCount;

    // Band parameters shared between the UI thread and the audio thread.
    private readonly object _updateLock = new();
    private List<EqualizerBand> _currentBands = new();

    public string Name => nameof(CascadingEqualizer);

    public bool IsEnabled { get; set; } = true;

    public int Order => 10;

    public IReadOnlyList<EqualizerBand> CurrentBands => _currentBands;

    public CascadingEqualizer(int sampleRate, int channels, IReadOnlyList<EqualizerBand> bands)
    {
        _sampleRate = sampleRate;
        _channels = channels;
        _bandCount = bands.Count;
        _filters = new BiQuadFilter[channels * bands.Count];
        // The bands are cloned so later edits to the caller's list do not change the stored bands.
        _currentBands = new List<EqualizerBand>(bands.Select(b => b.Clone()));

        // Build initial filters
        for (int b = 0; b < bands.Count; b++)
            for (int c = 0; c < channels; c++)
                _filters[c * bands.Count + b] = BiQuadFilter.PeakingEQ(
                    sampleRate, bands[b].Frequency, bands[b].Q, bands[b].Gain);
    }

    /// <summary>
    /// Updates a single band's gain from the UI thread while playing.
    /// The audio thread will pick this up at the start of its next block.
    /// </summary>
    public void SetBandGain(int bandIndex, float gainDb)
    {
        // Out-of-range indices are ignored without any error.
        if (bandIndex < 0 || bandIndex >= _bandCount) return;

        // One filter per channel, only the gain changes
        lock (_updateLock)
        {
            // A smooth update, so the gain glides instead of jumping.
            for (int c = 0; c < _channels; c++)
                _filters[c * _bandCount + bandIndex].SetPeakingEQ(
                    _sampleRate,
                    _currentBands[bandIndex].Frequency,
                    _currentBands[bandIndex].Q,
                    gainDb, true);

            // The stored band is replaced, not changed in place. Frequency and Q are kept and only
            // the gain is new.
            _currentBands[bandIndex] = new EqualizerBand(
                _currentBands[bandIndex].Frequency, gainDb, _currentBands[bandIndex].Q);
        }
    }

    public void SetAllBands(IReadOnlyList<EqualizerBand> bands)
    {
        lock (_updateLock)
        {
            // New filters start with empty history, so this path can click. The same-count path
            // below glides instead.
            if (bands.Count != _bandCount)
            {
                // Band count changed — must rebuild (small glitch, acceptable for preset load)
                _bandCount = bands.Count;
                _filters = new BiQuadFilter[_channels * bands.Count];
                for (int b = 0; b < bands.Count; b++)
                    for (int c = 0; c < _channels; c++)
                        _filters[c * bands.Count + b] = BiQuadFilter.PeakingEQ(
                            _sampleRate, bands[b].Frequency, bands[b].Q, bands[b].Gain);
            }
            else
            {
                for (int b = 0; b < bands.Count; b++)
                    for (int c = 0; c < _channels; c++)
                        _filters[c * bands.Count + b].SetPeakingEQ(
                            _sampleRate, bands[b].Frequency, bands[b].Q, bands[b].Gain, true); 
            }
            // Stored as clones so the caller keeps ownership of its list.
            _currentBands = [.. bands.Select(b => b.Clone())];
        }
    }

    // -------------------------------------------------------------------------
    // Processing
    // -------------------------------------------------------------------------

    public void Process(Span<float> buffer, int channels, int sampleRate)
    {
        if (!IsEnabled) return;

        // The lock is held for the whole block, so band updates take effect only between blocks.
        lock (_updateLock)
        {
            // With zero bands the audio passes through untouched.
            if (_bandCount == 0) return;

            // If sample rate changed, recalculate band peaking filters.
            if (sampleRate != _sampleRate)
            {
                _sampleRate = sampleRate;
                // Re-entering SetAllBands under the same lock is allowed because C# locks are
                // re-entrant. The count is unchanged, so the filters are retuned by gliding.
                if (_currentBands.Count > 0)
                    SetAllBands(_currentBands);
            }

            for (int i = 0; i < buffer.Length; i++)
            {
                int channelIndex = i % channels;
                float sample = buffer[i];
                int baseIndex = channelIndex * _bandCount;

                // The bands run in series in band order, each feeding the next.
                for (int b = 0; b < _bandCount; b++)
                    sample = _filters[baseIndex + b].Transform(sample);

                buffer[i] = sample;
            }
        }
    }

    public void Reset()
    {
        lock (_updateLock)
        {
            // Only the history is cleared. Coefficients and band settings stay.
            for (int c = 0; c < _channels; c++)
                for (int b = 0; b < _bandCount; b++)
                    _filters[c * _bandCount + b].Reset();
        }
    }
}
