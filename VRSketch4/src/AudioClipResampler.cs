/*
 * Converts a mono float stream between two sample rates with NAudio's WdlResampler, either pushing
 * a known input block through (PushData) or pulling a known output block (PullData) from a
 * callback that supplies the input. When both rates are equal no resampler is created and both
 * methods hand the data straight through. Each call sets the resampler's feed mode first, since
 * push and pull fix opposite ends of the conversion.
 */
using System;
using NAudio.Dsp;


namespace VRSketch4
{
    public class AudioClipResampler
    {
        WdlResampler _resampler;
        float[] _out_buffer;
        float _expansion_ratio;

        public readonly int SourceRate;
        public readonly int TargetRate;

        public AudioClipResampler(int source_rate, int target_rate)
        {
            SourceRate = source_rate;
            TargetRate = target_rate;

            if (source_rate != target_rate) {
                _resampler = new WdlResampler();
                _resampler.SetMode(true, 2, false, 64, 32);
                _resampler.SetFilterParms(0.693f, 0.707f);
                _resampler.SetRates(source_rate, target_rate);
                _out_buffer = Array.Empty<float>();
                _expansion_ratio = (float)target_rate / (float)source_rate;
            }
        }

        /// <summary>
        /// Returns a segment of _out_buffer that the next PushData overwrites; when no resampling
        /// is needed it returns the input itself.
        /// </summary>
        public ArraySegment<float> PushData(ArraySegment<float> samples)
        {
            if (_resampler is null)
                return samples;

            _resampler.SetFeedMode(true);
            int inBufferOffset;
            float[] inBuffer;
            // In feed mode the input count is fixed and the resampler reports how many frames it
            // accepts; only that many are copied.
            int frames = _resampler.ResamplePrepare(samples.Count, 1, out inBuffer, out inBufferOffset);
            Array.Copy(samples.Array, samples.Offset, inBuffer, inBufferOffset, frames);

            const int LEEWAY = 512;       // extra samples needed to handle things like phase and read ahead. Can be essentially arbitrary
            // Twice the expected output plus LEEWAY. Example 48000 → 44100 with 960 input samples:
            // 960 × 0.91875 × 2 + 512 = 2276, and a smaller buffer is replaced by one of 2276 +
            // 512 = 2788. The buffer only grows.
            int required_size = (int)(samples.Count * _expansion_ratio * 2.0f + LEEWAY);
            if (_out_buffer.Length < required_size) {
                _out_buffer = new float[required_size + LEEWAY];
            }

            int outFrames = _resampler.ResampleOut(_out_buffer, 0, frames, required_size, 1);

            return new ArraySegment<float>(_out_buffer, 0, outFrames);
        }

        /// <summary>
        /// out_samples is filled completely. fill_in receives exactly the input frames the
        /// resampler needs and must write all of them, since the segment is the resampler's own
        /// input buffer and is resampled as it stands.
        /// </summary>
        public void PullData(ArraySegment<float> out_samples, Action<ArraySegment<float>> fill_in)
        {
            if (_resampler is null) {
                fill_in(out_samples);
                return;
            }

            _resampler.SetFeedMode(false);
            int inBufferOffset;
            float[] inBuffer;

            // Ask resampler how many frames need to be supplied
            int frames = _resampler.ResamplePrepare(out_samples.Count, 1, out inBuffer, out inBufferOffset);

            // Allow caller to fill the buffer with these frames
            var buffer = new ArraySegment<float>(inBuffer, inBufferOffset, frames);
            fill_in(buffer);

            // Resample
            _resampler.ResampleOut(out_samples.Array, out_samples.Offset, frames, out_samples.Count, 1);
        }
    }
}
