/*
 * Plays a voice clip that arrives as numbered pages of Opus packets, decoding it on Unity's audio
 * thread. StartPlaying sizes the page table and builds a fresh mono 48 kHz decoder, resampler and
 * page parser. It starts an AudioSource once the starting page is present; AddPage stores pages as
 * they arrive and starts the source if the awaited page just came in. OnAudioFilterRead pulls
 * resampled samples through _ReadData, which gets packets from PageDecompositer, decodes them into
 * frame and copies them out, writing silence whenever the next page is missing. Amplitude,
 * CurrentPage and Finished expose progress to other threads.
 */
using System;
using Dissonance.Audio.Codecs.Opus.OpusNative;
using UnityEngine;

namespace VRSketch4
{
    public class AudioClipReader
        : MonoBehaviour
    {
        // Inspired by the Dissonance code.
        // *Based* on a byte[][] with each byte[] being a "page" of data. Other classes
        // need to fill pages of audio data that this class is reading.
        // Implementation as a MonoBehaviour to add it from Unity to the audio listeners,
        // in AudioFilterRead().


        bool playing;

        /// <summary>
        /// Decoded samples of the current Opus packet, 2 × 1440 floats; allocated only when still
        /// null, so it is kept across StartPlaying calls.
        /// </summary>
        float[] frame;
        /// <summary>
        /// frame_pos is the next unread sample in frame and frame_end the count decoded; when they
        /// are equal _ReadData decodes another packet, so both being 0 at start forces a decode on
        /// the first read.
        /// </summary>
        int frame_pos, frame_end;       // 0 length before the first frame; but can have len 0 later

        /// <summary>
        /// Replaced in StartPlaying under audio_settings_lock, which OnAudioFilterRead also holds
        /// while decoding, so the audio thread never uses a decoder and resampler from different
        /// StartPlaying calls.
        /// </summary>
        Dissonance.Audio.Codecs.Opus.OpusNative.OpusDecoder decoder;
        AudioClipResampler resampler;
        object audio_settings_lock = new object();

        /// <summary>
        /// One slot per page, null until AddPage stores it; guarded by all_pages_lock because the
        /// audio thread reads it in PageDecompositer while other threads add pages.
        /// </summary>
        byte[][] all_pages;
        object all_pages_lock = new object();

        /// <summary>
        /// Parsing position inside the current page; rebuilt on every StartPlaying so packets left
        /// from the previous play are discarded.
        /// </summary>
        PageDecompositer page_decompositer;


        public float Amplitude { get => amplitude; }
        public int CurrentPage { get => current_page; }
        public bool Finished { get => finished; }

        /// <summary>
        /// Written on the audio thread (amplitude in _ReadData, current_page and finished in
        /// PageDecompositer) and read through the properties above from other threads, hence
        /// volatile.
        /// </summary>
        volatile float amplitude;
        volatile int current_page;
        volatile bool finished;


        /// <summary>
        /// current_page is the page to begin from and num_pages the table size. When num_pages
        /// equals the existing table length the table is reused, so pages already added survive a
        /// replay of a clip with the same page count.
        /// </summary>
        public void StartPlaying(int current_page, int num_pages)
        {
            StopPlaying();
            Dissonance.Log log = Dissonance.Logs.Create(Dissonance.LogCategory.Playback, "Custom Replayer");
            log.Debug("Starting");

            // Locks are nested in the same order (settings, then pages) as on the audio thread,
            // where OnAudioFilterRead holds audio_settings_lock and PageDecompositer then takes
            // all_pages_lock.
            lock (audio_settings_lock) {
                lock (all_pages_lock) {
                    this.current_page = current_page;
                    this.amplitude = 0.0f;
                    this.finished = false;
                    if (all_pages == null || all_pages.Length != num_pages)
                        all_pages = new byte[num_pages][];
                    if (frame == null)
                        frame = new float[2 * 1440];

                    page_decompositer = new PageDecompositer(this);

                    const int DECODER_RATE = 48000;     // seems to work only with 48kHz
                    // Mono output, matching the single-channel path through the resampler and the
                    // channel spreading in OnAudioFilterRead.
                    decoder = new OpusDecoder(DECODER_RATE, 1) {
                        EnableForwardErrorCorrection = false
                    };
                    // Converts the decoder's 48 kHz to the device rate; when they match the
                    // resampler passes data through unchanged.
                    resampler = new AudioClipResampler(
                        DECODER_RATE, AudioSettings.outputSampleRate);
                }
            }

            playing = true;
            // If the starting page has not arrived yet, AddPage starts the source when it does.
            if (all_pages[current_page] != null)
                StartNow();
        }

        /// <summary>
        /// Only stops output; pages, decoder and position stay, and a later StartPlaying rebuilds
        /// the decoding state.
        /// </summary>
        public void StopPlaying()
        {
            playing = false;
            AudioSource audio = this.gameObject.GetComponent<AudioSource>();
            if (audio != null)
                audio.Stop();
        }

        void OnDestroy()
        {
            StopPlaying();
        }

        /// <summary>
        /// Pages outside the table, or any page before the first StartPlaying, are dropped; a page
        /// already stored is overwritten.
        /// </summary>
        public void AddPage(int page, byte[] data)
        {
            lock (all_pages_lock) {
                if (all_pages == null || page < 0 || page >= all_pages.Length)
                    return;
                all_pages[page] = data;
            }

            // Only the page the parser is waiting on triggers a start; other pages are just
            // stored.
            if (playing && page == current_page)
                StartNow();     // may play audio that is not from this clip, you hear noises till it resync
        }

        /// <summary>
        /// True only for an in-range page that has not been added yet; always false before
        /// StartPlaying allocates the table.
        /// </summary>
        public bool ShouldAskForPage(int page)
        {
            return (all_pages != null && page >= 0 && page < all_pages.Length && all_pages[page] == null);
        }

        /// <summary>
        /// Adds a priority-0 AudioSource on first use and (re)starts it; no clip is assigned here,
        /// the samples come from OnAudioFilterRead.
        /// </summary>
        void StartNow()
        {
            if (GetComponent<AudioSource>() == null)
            {
                AudioSource audioSource = this.gameObject.AddComponent<AudioSource>();
                audioSource.priority = 0;         // "most important"
            }
            GetComponent<AudioSource>().Play();
        }

        /// <summary>
        /// Unity passes data interleaved with channels values per sample frame. The mono signal is
        /// first written into the first num_frames slots, then spread out in place.
        /// </summary>
        public void OnAudioFilterRead(float[] data, int channels)
        {
            int num_frames = data.Length / channels;
            lock (audio_settings_lock) {
                resampler.PullData(new ArraySegment<float>(data, 0, num_frames), _ReadData);
            }
            // non-interleaved copy, @channels-1 times
            if (channels == 2) {
                // Walks backwards so each mono value data[i] is read before any write lands on it:
                // with 4 frames, i=3 fills data[6], data[7] from data[3], and i=0 last fills
                // data[0], data[1] from data[0]. With channels == 1 nothing needs spreading.
                for (int i = num_frames - 1; i >= 0; i--)
                    data[i * 2] = data[i * 2 + 1] = data[i];
            }
            else if (channels > 1) {
                // Same backward spreading for more than two channels: frame i goes to
                // data[i*channels] through data[i*channels+channels-1], all at or after index i.
                for (int i = num_frames -1; i >= 0; i--) {
                    int c = i * channels;
                    float f = data[i];
                    for (int j = 0; j < channels; j++)
                        data[c + j] = f;
                }
            }
        }

        /// <summary>
        /// Fills the segment the resampler asks for. Example with 960-sample frames and a
        /// 512-sample request: the first call decodes a packet and copies 512 samples; the next
        /// copies the remaining 448, then decodes another packet for the rest.
        /// </summary>
        void _ReadData(ArraySegment<float> samples)
        {
            while (samples.Count > 0)
            {
                if (frame_pos == frame_end) {
                    if (!page_decompositer.TryGetNextFrame(out ArraySegment<byte> data)) {
                        // No packet is available (page missing, clip finished or bad data): the
                        // rest of the request becomes silence, and since frame_pos still equals
                        // frame_end the next callback tries again.
                        Array.Clear(samples.Array, samples.Offset, samples.Count);
                        return;
                    }
                    var buffer = new Dissonance.Audio.Codecs.EncodedBuffer(
                        new ArraySegment<byte>?(data), false);
                    // frame_end becomes the number of samples decoded from this one packet.
                    frame_end = decoder.DecodeFloats(buffer, new ArraySegment<float>(frame));
                    Debug.Assert(frame_end > 0);
                    frame_pos = 0;
                    // Amplitude is refreshed once per decoded packet, not per callback.
                    amplitude = AudioClipWriter.GetAmplitude(new ArraySegment<float>(frame, 0, frame_end));
                }
                // Copies the smaller of what is left in frame and what is still requested, then
                // advances both.
                int count = frame_end - frame_pos;
                if (count > samples.Count)
                    count = samples.Count;

                Array.Copy(frame, frame_pos, samples.Array, samples.Offset, count);
                samples = new ArraySegment<float>(
                    samples.Array, samples.Offset + count, samples.Count - count);
                frame_pos += count;
            }
        }


        /// <summary>
        /// Splits a page into packets. Byte 0 holds N, the number of length bytes that follow; each
        /// packet length is a run of 0xff bytes worth 255 each, closed by one byte below 0xff that
        /// is added on. Packet data starts right after the N length bytes, packets back to back.
        /// Example: a page starting 3, 0xff, 10, 20 has packet lengths 265 and 20, with data from
        /// offset 4.
        /// </summary>
        class PageDecompositer
        {
            AudioClipReader reader;
            byte[] current_page;
            int next_frame_offset;
            int next_packet_index;
            int end_packet_indices;

            public PageDecompositer(AudioClipReader reader)
            {
                this.reader = reader;
            }

            /// <summary>
            /// Shows an error on the controller and ends playback: indices are reset so the next
            /// call enters the page-loading branch, where finished makes it return false.
            /// </summary>
            bool PageError(out ArraySegment<byte> frame)
            {
                NetworkConn.SetErrorTextOnController("bad audio\ndata");
                frame = default(ArraySegment<byte>);
                next_packet_index = end_packet_indices = 0;
                reader.finished = true;
                return false;
            }

            public bool TryGetNextFrame(out ArraySegment<byte> frame)
            {
                // All packets of the current page have been returned, or no page has been loaded
                // yet.
                if (next_packet_index >= end_packet_indices) {    // done going through this page
                    if (reader.finished) {
                        frame = default(ArraySegment<byte>);
                        return false;
                    }

                    lock (reader.all_pages_lock) {      // don't forget this!
                        int page = reader.current_page;
                        // Past the last page the clip is complete; finished is set so later calls
                        // stop early.
                        if (page < reader.all_pages.Length) {
                            this.current_page = reader.all_pages[page];
                        }
                        else {
                            current_page = null;
                            reader.finished = true;
                        }

                        // A page not yet added leaves reader.current_page unchanged, so the next
                        // call retries the same page while _ReadData outputs silence.
                        if (current_page == null || current_page.Length == 0) {
                            frame = default(ArraySegment<byte>);
                            return false;
                        }
                        
                        // The published CurrentPage moves on as soon as a page starts decoding, so
                        // it names the next page to load.
                        reader.current_page = page + 1;
                    }

                    next_packet_index = 1;
                    // current_page[0] is a byte, so a page lists at most 255 length bytes.
                    end_packet_indices = 1 + current_page[0];
                    next_frame_offset = end_packet_indices;
                    // Rejects a page whose length bytes run past its end, or whose N is 0.
                    if (end_packet_indices > current_page.Length || next_packet_index >= end_packet_indices)
                        return PageError(out frame);
                }

                int data_size = 0;
                // Each 0xff adds 255 and moves to the next length byte; a run that reaches the end
                // of the length bytes without a closing byte is an error.
                while (current_page[next_packet_index] == 0xff) {
                    data_size += 0xff;
                    next_packet_index++;
                    if (next_packet_index >= end_packet_indices)
                        return PageError(out frame);
                }
                data_size += current_page[next_packet_index++];

                // A packet extending past the end of the page is an error rather than a short
                // read.
                if (next_frame_offset + data_size > current_page.Length) {
                    return PageError(out frame);
                }

                // The returned segment points into the stored page array.
                frame = new ArraySegment<byte>(current_page, next_frame_offset, data_size);
                next_frame_offset += data_size;

                return true;
            }
        }
    }
}
