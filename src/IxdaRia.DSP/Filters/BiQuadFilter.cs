/*
 * Implements a second-order IIR filter in Direct Form I. Static factories compute coefficients for
 * peaking, shelf, low-pass, high-pass, band-pass and notch shapes. Coefficients are stored
 * unnormalised, and Transform divides every term by a0 on each sample. A Set call with smooth
 * true, once coefficients exist, only records target values. Each later Transform then moves all
 * six coefficients part of the way toward those targets until they snap into place. Only the
 * peaking, shelf and low-pass shapes have Set methods, so only they can be retuned after
 * construction.
 */
using System;

namespace IxdaRia.DSP.Filters;

/// <summary>
/// Second-order biquad filter.
/// Transfer function: H(z) = (b0 + b1*z^-1 + b2*z^-2) / (a0 + a1*z^-1 + a2*z^-2)
/// Supports smooth coefficient updates for real-time EQ slider manipulation.
/// </summary>
public class BiQuadFilter
{
    // Feedforward coefficients (current)
    private float _b0, _b1, _b2;
    // Feedback coefficients
    private float _a0, _a1, _a2;

    // State variables (Direct Form I)
    private float _x1, _x2, _y1, _y2;

    // Target coefficients for smooth transition
    private float _targetB0, _targetB1, _targetB2,
                  _targetA0, _targetA1, _targetA2;

    /// <summary>
    /// This is set by a smooth SetCoefficient call and cleared when the coefficients snap to their
    /// targets or are set directly.
    /// </summary>
    private bool _isTransitioning;
    /// <summary>
    /// Each sample closes 0.5% of the remaining gap, so the gap shrinks as 0.995^n. About 460
    /// samples cut it to 10%. If the starting gap equals the target's size, reaching the 1e-4 snap
    /// threshold takes about 1840 samples.
    /// </summary>
    private const float SmoothingFactor = 0.005f;

    /// <summary>
    /// Construction goes only through the factories, so every instance has coefficients before
    /// Transform is first called.
    /// </summary>
    private BiQuadFilter() { }

    /// <summary>
    /// Transforms an audio sample.
    /// </summary>
    public float Transform(float sample)
    {
        if (_isTransitioning)
            UpdateCoefficientForTransition();

        float result = _b0 / _a0 * sample + _b1 / _a0 * _x1 + _b2 / _a0 * _x2
                     - _a1 / _a0 * _y1 - _a2 / _a0 * _y2;

        // The input and output histories are shifted so the next call sees this sample as n-1.
        _x2 = _x1;
        _x1 = sample;
        _y2 = _y1;
        _y1 = result;

        return result;
    }

    /// <summary>
    /// Only the sample history is cleared. The coefficients and any transition in progress are
    /// kept.
    /// </summary>
    public void Reset()
    {
        _x1 = _x2 = _y1 = _y2 = 0;
    }

    private void UpdateCoefficientForTransition()
    {
        _a0 += SmoothingFactor * (_targetA0 - _a0);
        _a1 += SmoothingFactor * (_targetA1 - _a1);
        _a2 += SmoothingFactor * (_targetA2 - _a2);
        _b0 += SmoothingFactor * (_targetB0 - _b0);
        _b1 += SmoothingFactor * (_targetB1 - _b1);
        _b2 += SmoothingFactor * (_targetB2 - _b2);

        // Relative: near a coefficient's value, float steps stall about 1e-5 of it short of the target.
        if (MathF.Abs(_a0 - _targetA0) < 1e-4f * MathF.Abs(_targetA0) &&
            MathF.Abs(_b0 - _targetB0) < 1e-4f * MathF.Abs(_targetB0))
        {
            // Only a0 and b0 are tested, but all six coefficients snap together so the set stays
            // consistent.
            _b0 = _targetB0; _b1 = _targetB1; _b2 = _targetB2;
            _a0 = _targetA0; _a1 = _targetA1; _a2 = _targetA2;
            _isTransitioning = false;
        }
    }

    private void SetCoefficient(float b0, float b1, float b2, float a0, float a1, float a2, bool smooth = false)
    {
        // A fresh instance still has a0 == 0. Its first call therefore always sets the
        // coefficients directly, even when smoothing is requested, which avoids gliding from an
        // all-zero filter.
        if (smooth && _a0 != 0)
        {
            _targetB0 = b0; _targetB1 = b1; _targetB2 = b2;
            _targetA0 = a0; _targetA1 = a1; _targetA2 = a2;

            _isTransitioning = true;
        }
        else
        {
            _b0 = b0; _b1 = b1; _b2 = b2;
            _a0 = a0; _a1 = a1; _a2 = a2;

            // The targets are kept equal to the live values, so any transition in progress ends
            // here.
            _targetB0 = b0; _targetB1 = b1; _targetB2 = b2;
            _targetA0 = a0; _targetA1 = a1; _targetA2 = a2;

            _isTransitioning = false;
        }
    }

    public static BiQuadFilter PeakingEQ(float sampleRate, float centreFrequency, float q, float dbGain)
    {
        var f = new BiQuadFilter();
        f.SetPeakingEQ(sampleRate, centreFrequency, q, dbGain);
        return f;
    }

    /// <summary>
    /// Updates the filter as a peaking EQ (parametric bell curve).
    /// Safe to call from the audio thread during playback.
    /// </summary>
    public void SetPeakingEQ(float sampleRate, float centreFrequency, float q, float dbGain, bool smooth = false)
    {
        // A is the square root of the linear gain. For example, +6 dB gives A ≈ 1.413, and 0 dB
        // gives A = 1, which makes the filter a pass-through. For w0, 1 kHz at 48 kHz gives about
        // 0.1309 rad.
        float A = MathF.Pow(10f, dbGain / 40f);
        float w0 = 2f * MathF.PI * centreFrequency / sampleRate;
        float cosW0 = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);

        float b0 = 1f + alpha * A;
        float b1 = -2f * cosW0;
        float b2 = 1f - alpha * A;
        float a0 = 1f + alpha / A;
        float a1 = -2f * cosW0;
        float a2 = 1f - alpha / A;

        SetCoefficient(b0, b1, b2, a0, a1, a2, smooth);
    }

    public static BiQuadFilter LowShelf(float sampleRate, float cutoffFrequency, float q, float dbGain)
    {
        var f = new BiQuadFilter();
        f.SetLowShelf(sampleRate, cutoffFrequency, q, dbGain);
        return f;
    }

    /// <summary>
    /// Low shelf filter — boosts/cuts low frequencies below the cut-off.
    /// </summary>
    public void SetLowShelf(float sampleRate, float cutoffFrequency, float q, float dbGain, bool smooth = false)
    {
        float A = MathF.Pow(10f, dbGain / 40f);
        float w0 = 2f * MathF.PI * cutoffFrequency / sampleRate;
        float cosW0 = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);
        // The 2·sqrt(A)·alpha term is where q enters the shelf coefficients.
        float amp = MathF.Sqrt(A);

        float b0 = A * ((A + 1f) - (A - 1f) * cosW0 + 2f * amp * alpha);
        float b1 = 2f * A * ((A - 1f) - (A + 1f) * cosW0);
        float b2 = A * ((A + 1f) - (A - 1f) * cosW0 - 2f * amp * alpha);
        float a0 = (A + 1f) + (A - 1f) * cosW0 + 2f * amp * alpha;
        float a1 = -2f * ((A - 1f) + (A + 1f) * cosW0);
        float a2 = (A + 1f) + (A - 1f) * cosW0 - 2f * amp * alpha;

        SetCoefficient(b0, b1, b2, a0, a1, a2, smooth);
    }

    public static BiQuadFilter HighShelf(float sampleRate, float cutoffFrequency, float q, float dbGain)
    {
        var f = new BiQuadFilter();
        f.SetHighShelf(sampleRate, cutoffFrequency, q, dbGain);
        return f;
    }

    /// <summary>
    /// High shelf filter — boosts/cuts high frequencies above the cut-off.
    /// </summary>
    public void SetHighShelf(float sampleRate, float cutoffFrequency, float q, float dbGain, bool smooth = false)
    {
        float A = MathF.Pow(10f, dbGain / 40f);
        float w0 = 2f * MathF.PI * cutoffFrequency / sampleRate;
        float cosW0 = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);
        float amp = MathF.Sqrt(A);

        float b0 = A * ((A + 1f) + (A - 1f) * cosW0 + 2f * amp * alpha);
        float b1 = -2f * A * ((A - 1f) + (A + 1f) * cosW0);
        float b2 = A * ((A + 1f) + (A - 1f) * cosW0 - 2f * amp * alpha);
        float a0 = (A + 1f) - (A - 1f) * cosW0 + 2f * amp * alpha;
        float a1 = 2f * ((A - 1f) - (A + 1f) * cosW0);
        float a2 = (A + 1f) - (A - 1f) * cosW0 - 2f * amp * alpha;

        SetCoefficient(b0, b1, b2, a0, a1, a2, smooth);
    }

    public static BiQuadFilter LowPass(float sampleRate, float cutoffFrequency, float q)
    {
        var f = new BiQuadFilter();
        f.SetLowPass(sampleRate, cutoffFrequency, q);
        return f;
    }

    public void SetLowPass(float sampleRate, float cutoffFrequency, float q, bool smooth = false)
    {
        float w0 = 2f * MathF.PI * cutoffFrequency / sampleRate;
        float cosW0 = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);

        // At DC (z = 1) the numerator sums to 2(1 − cos w0). The denominator sums to the same
        // value, so the gain there is exactly 1.
        float b0 = (1f - cosW0) / 2f;
        float b1 = 1f - cosW0;
        float b2 = (1f - cosW0) / 2f;
        float a0 = 1f + alpha;
        float a1 = -2f * cosW0;
        float a2 = 1f - alpha;

        SetCoefficient(b0, b1, b2, a0, a1, a2, smooth);
    }

    /// <summary>
    /// This has no smooth option and no Set counterpart, so changing the cutoff means building a
    /// new filter.
    /// </summary>
    public static BiQuadFilter HighPass(float sampleRate, float cutoffFrequency, float q)
    {
        var f = new BiQuadFilter();

        float w0 = 2f * MathF.PI * cutoffFrequency / sampleRate;
        float cosW0 = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);

        // At Nyquist (z = −1), b0 − b1 + b2 and a0 − a1 + a2 both equal 2(1 + cos w0), which gives
        // unity gain there.
        float b0 = (1f + cosW0) / 2f;
        float b1 = -(1f + cosW0);
        float b2 = (1f + cosW0) / 2f;
        float a0 = 1f + alpha;
        float a1 = -2f * cosW0;
        float a2 = 1f - alpha;

        f.SetCoefficient(b0, b1, b2, a0, a1, a2);
        return f;
    }

    /// <summary>Band-pass filter, passes frequencies near centreFrequency, attenuates others.</summary>
    public static BiQuadFilter BandPass(float sampleRate, float centreFrequency, float q)
    {
        var f = new BiQuadFilter();

        float w0 = 2f * MathF.PI * centreFrequency / sampleRate;
        float cosW0 = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);

        // With b1 = 0 and b2 = −b0, the numerator cancels at both DC and Nyquist. With b0 = alpha,
        // the peak gain at the centre is 1.
        float b0 = alpha;
        float b1 = 0f;
        float b2 = -alpha;
        float a0 = 1f + alpha;
        float a1 = -2f * cosW0;
        float a2 = 1f - alpha;

        f.SetCoefficient(b0, b1, b2, a0, a1, a2);
        return f;
    }

    /// <summary> Notch filter, removes/attenuates frequencies near centreFrequency. </summary>
    public static BiQuadFilter Notch(float sampleRate, float centreFrequency, float q)
    {
        var f = new BiQuadFilter();

        float w0 = 2f * MathF.PI * centreFrequency / sampleRate;
        float cosW0 = MathF.Cos(w0);
        float alpha = MathF.Sin(w0) / (2f * q);

        // The numerator's zeros sit on the unit circle at ±w0, so the response at centreFrequency
        // is exactly zero.
        float b0 = 1f;
        float b1 = -2f * cosW0;
        float b2 = 1f;
        float a0 = 1f + alpha;
        float a1 = -2f * cosW0;
        float a2 = 1f - alpha;

        f.SetCoefficient(b0, b1, b2, a0, a1, a2);
        return f;
    }
}
