namespace IxdaRia.DSP.Analysis;

using System;
using System.Numerics;

/// <summary>
/// Real-time FFT analyzer that computes spectrum data for visualization.
/// Uses a fixed FFT size for consistent frequency resolution.
/// </summary>
public class FftAnalyzer
{
    private readonly int _fftSize;
    private readonly float[] _window;
    private readonly float[] _inputBuffer;
    private readonly float[] _real;
    private readonly float[] _imag;
    private readonly object _lock = new();
    private int _writeIndex;
    
    // Display bands (64 bands)
    private readonly float[] _spectrumDb;
    private readonly float[] _displaySpectrum = new float[64];

    /// <summary>Latest spectrum data in dB.</summary>
    public float[] SpectrumDb => _spectrumDb;
    
    /// <summary>Peak level of the input signal (0-1).</summary>
    public float PeakLevel { get; private set; }
    
    /// <summary>RMS level of the input signal (0-1).</summary>
    public float RmsLevel { get; private set; }

    /// <summary>
    /// Creates a new FFT analyzer.
    /// </summary>
    /// <param name="fftSize">FFT size (must be power of 2). Default is 2048.</param>
    public FftAnalyzer(int fftSize = 2048)
    {
        _fftSize = fftSize;
        _inputBuffer = new float[fftSize];
        _real = new float[fftSize];
        _imag = new float[fftSize];
        _spectrumDb = new float[fftSize / 2];
        
        // Create Hann window
        _window = new float[fftSize];
        for (int i = 0; i < fftSize; i++)
        {
            _window[i] = 0.5f * (1f - MathF.Cos(2 * MathF.PI * i / (fftSize - 1)));
        }
    }

    /// <summary>
    /// Add audio samples to the analysis buffer.
    /// </summary>
    public void AddSamples(ReadOnlySpan<float> buffer, int channels)
    {
        // Mix to mono if stereo/multi-channel
        lock (_lock)
        {
            for (int i = 0; i < buffer.Length; i += channels)
            {
                float mono = 0;
                for (int ch = 0; ch < channels && i + ch < buffer.Length; ch++)
                {
                    mono += buffer[i + ch];
                }
                mono /= channels;
            
                _inputBuffer[_writeIndex] = mono;
                _writeIndex = (_writeIndex + 1) % _fftSize;
            }
        }
    }

    /// <summary>
    /// Compute the FFT spectrum from accumulated samples.
    /// Call this periodically (e.g., 30-60Hz) for real-time display.
    /// </summary>
    public void ComputeSpectrum()
    {
        // Apply window and copy to FFT buffers
        float peak = 0f;
        float sumSq = 0f;
        
        lock (_lock)
        {
            for (int i = 0; i < _fftSize; i++)
            {
                int idx = (_writeIndex + i) % _fftSize;
                float sample = _inputBuffer[idx];
                _real[i] = sample * _window[i];
                _imag[i] = 0;
                
                float absVal = MathF.Abs(sample);
                if (absVal > peak) peak = absVal;
                sumSq += sample * sample;
            }
        }
        
        PeakLevel = peak;
        RmsLevel = MathF.Sqrt(sumSq / _fftSize);

        // Perform FFT (Cooley-Tukey radix-2)
        FFT(_real, _imag, false);

        // Compute magnitude in dB
        int halfSize = _fftSize / 2;
        for (int i = 0; i < halfSize; i++)
        {
            float magnitude = MathF.Sqrt(_real[i] * _real[i] + _imag[i] * _imag[i]) / halfSize;
            
            // Convert to dB
            if (magnitude > 1e-10f)
            {
                _spectrumDb[i] = 20 * MathF.Log10(magnitude);
            }
            else
            {
                _spectrumDb[i] = -100;
            }
        }
    }

    /// <summary>
    /// Get the spectrum mapped to display bands (linear scale).
    /// </summary>
    /// <param name="outputBins">Number of output bins (default 64).</param>
    /// <returns>Normalized values 0-1 suitable for visualization.</returns>
    public float[] GetDisplaySpectrum(int outputBins = 64)
    {
        // Return reference to pre-allocated buffer if standard size to avoid GC
        float[] output = outputBins == 64 ? _displaySpectrum : new float[outputBins];
        
        int fftBins = _fftSize / 2;
        float binsPerOutput = (float)fftBins / outputBins;
        
        for (int i = 0; i < outputBins; i++)
        {
            int startBin = (int)(i * binsPerOutput);
            int endBin = (int)((i + 1) * binsPerOutput);
            endBin = Math.Min(endBin, fftBins);
            
            // Find peak in this band
            float peak = -100;
            for (int j = startBin; j < endBin; j++)
            {
                if (_spectrumDb[j] > peak)
                    peak = _spectrumDb[j];
            }
            
            // Convert dB to normalized 0-1 (range -100dB to 0dB)
            output[i] = Math.Clamp((peak + 100) / 100, 0, 1);
        }
        
        return output;
    }

    /// <summary>
    /// Simple Cooley-Tukey radix-2 FFT implementation.
    /// </summary>
    private static void FFT(float[] real, float[] imag, bool inverse)
    {
        int n = real.Length;
        int levels = (int)MathF.Log2(n);
        
        // Bit-reversal permutation
        for (int i = 0; i < n; i++)
        {
            int j = ReverseBits(i, levels);
            if (j > i)
            {
                (real[i], real[j]) = (real[j], real[i]);
                (imag[i], imag[j]) = (imag[j], imag[i]);
            }
        }

        // Cooley-Tukey FFT
        for (int size = 2; size <= n; size *= 2)
        {
            int halfsize = size / 2;
            float angle = (inverse ? 2 : -2) * MathF.PI / size;
            float wReal = MathF.Cos(angle);
            float wImag = MathF.Sin(angle);
            
            for (int start = 0; start < n; start += size)
            {
                float curReal = 1;
                float curImag = 0;
                
                for (int j = 0; j < halfsize; j++)
                {
                    int even = start + j;
                    int odd = start + j + halfsize;
                    
                    float tReal = curReal * real[odd] - curImag * imag[odd];
                    float tImag = curReal * imag[odd] + curImag * real[odd];
                    
                    real[odd] = real[even] - tReal;
                    imag[odd] = imag[even] - tImag;
                    real[even] = real[even] + tReal;
                    imag[even] = imag[even] + tImag;
                    
                    float newCurReal = curReal * wReal - curImag * wImag;
                    curImag = curReal * wImag + curImag * wReal;
                    curReal = newCurReal;
                }
            }
        }

        // Scale for inverse
        if (inverse)
        {
            for (int i = 0; i < n; i++)
            {
                real[i] /= n;
                imag[i] /= n;
            }
        }
    }

    private static int ReverseBits(int x, int bits)
    {
        int result = 0;
        for (int i = 0; i < bits; i++)
        {
            result = (result << 1) | (x & 1);
            x >>= 1;
        }
        return result;
    }
}
