/*
 * Records microphone audio, resamples it to 48000 Hz mono, cuts it into 2880-sample frames,
 * Opus-encodes each frame and sends batches of encoded frames as "audio"/"rec" commands through a
 * threaded operation executer. Start builds the encoder and the page compositer before it starts
 * capture. After that, Update polls the capture each frame, which delivers samples to
 * ReceiveMicrophoneData. The compositer packs up to 11 encoded frames into one page with a length
 * table. StopWriting, also run from OnDestroy, flushes any partial page, closes the compositer and
 * stops the microphone, while Amplitude reports the loudness of the last completed frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Dissonance.Audio.Codecs.Opus.OpusNative;
using Dissonance.Audio.Codecs.Opus;


namespace VRSketch4
{
	public class AudioClipWriter : MonoBehaviour
	{
		AudioMicrophoneCapture microphone_capture;
		OpusEncoder encoder;
		float[] micro_frame;
		int micro_frame_pos;
		int frame_size;
		AudioClipResampler resampler;
		PageCompositer page_compositer;

		public float Amplitude { get; private set; }

		/// <summary>
		/// False until Start has created the capture, then true as soon as the microphone no longer
		/// reports recording, for instance after StopCapture or when no device could be started.
		/// </summary>
		public bool Finished => microphone_capture != null && !microphone_capture.IsRecording;

		public bool StopWriting()
		{
			// Returns false on every call after the first, because SaveRecord drops the compositer
			// once it has closed it.
			bool success = SaveRecord();
			microphone_capture?.StopCapture();
			return success;
		}

		void Start()
        {
			encoder = new OpusEncoder(48000, 1, Dissonance.Audio.Codecs.Opus.OpusNative.Application.Audio);
			encoder.EnableForwardErrorCorrection = false;
			encoder.Bitrate = 24000;

			// 2880 samples at 48000 Hz is 60 ms of audio per Opus frame; micro_frame collects
			// resampled samples until it holds exactly one frame.
			frame_size = 2880;
			micro_frame = new float[frame_size];

			var executer = SceneLoader.Get<NetworkConn>().GetThreadedOperationExecuter();
			page_compositer = new PageCompositer { executer = executer };

			microphone_capture = new AudioMicrophoneCapture();
			microphone_capture.OnReceiveData = ReceiveMicrophoneData;
			microphone_capture.StartCapture();
		}


		bool SaveRecord()	// returns true if actually written somewhere
		{
			if (page_compositer != null)
            {
				// Nulling the reference makes later calls return false and makes this writer stop
				// using the closed compositer.
				bool result = page_compositer.FlushAndClose();
				page_compositer = null;
				return result;
            }
			return false;
		}

		void Update()
		{
			microphone_capture.UpdateSubscribers();
		}

		private void OnDestroy()
		{
			StopWriting();
		}

		[Serializable]
		public class KAudioSubcmdRec : KBase
		{
			/// <summary>
			/// Always equals rawdata.Length, which _Flush pads up to a multiple of 4.
			/// </summary>
			public int rawlength;  // length in bytes, which is the length of _rawdata
			internal byte[] rawdata;
			public override byte[] GetRawData() { return rawdata; }

			public string cmd = "audio";
			public string subcmd = "rec";
		}

		class PageCompositer
        {
			const int FRAMES_PER_PAGE = 11;

			/// <summary>
			/// Holds the concatenated encoded bytes of the current page; each encode call writes
			/// into the free tail starting at encoded_frames_pos.
			/// </summary>
			byte[] encoded_frames = new byte[60000];
			List<int> encoded_frames_sizes = new List<int>();
			int encoded_frames_pos = 0;
			public NetworkConn.OperationExecuter executer;

			public bool FlushAndClose()
            {
				// EncodeSegment and FlushAndClose share the buffers under this lock. A null
				// executer marks the compositer as closed, so a second close returns false, while
				// closing with nothing pending still returns true.
				lock (this)
				{
					if (executer == null)
						return false;
					if (encoded_frames_sizes.Count > 0)
						_Flush();
					executer = null;
				}
				return true;
			}

			void _Flush()
            {
				// Each frame length is stored in 255-based lacing, costing g/255+1 bytes: 300
				// becomes 255,45 (2 bytes) and 255 becomes 255,0 (2 bytes). The total must fit the
				// one-byte count written first.
				int total_page_sizes = 0;
				foreach (int g in encoded_frames_sizes)
					total_page_sizes += (g / 255 + 1);
				Debug.Assert(total_page_sizes <= 255);

				// Page layout is one count byte, then the lacing table, then the frame bytes,
				// rounded up to a multiple of 4. For example, 1+11+1000=1012 stays 1012 and 1013
				// becomes 1016; the padding bytes are zero.
				int x = 1 + total_page_sizes + encoded_frames_pos;
				x = (x + 3) & ~3;
				byte[] rawdata = new byte[x];

				int rawdata_pos = 0;
				rawdata[rawdata_pos++] = (byte)total_page_sizes;

				foreach (int g in encoded_frames_sizes)
				{
					int remaining = g;
					while (remaining >= 255)
					{
						rawdata[rawdata_pos++] = 255;
						remaining -= 255;
					}
					rawdata[rawdata_pos++] = (byte)remaining;
				}
				Debug.Assert(rawdata_pos == 1 + total_page_sizes);

				Array.Copy(encoded_frames, 0, rawdata, rawdata_pos, encoded_frames_pos);

				// The page state is reset before the command is sent, so the next frame starts a
				// fresh page.
				encoded_frames_pos = 0;
				encoded_frames_sizes.Clear();

				executer.Invoke(new KAudioSubcmdRec { rawlength = rawdata.Length, rawdata = rawdata });
			}


			public void EncodeSegment(Func<ArraySegment<byte>,int> encode)
            {
				lock (this)
				{
					if (executer == null)
						return;

					// The destination covers all remaining buffer space; encode returns how many
					// bytes it wrote there, and that count becomes the frame's size.
					var dest_segment = new ArraySegment<byte>(encoded_frames, encoded_frames_pos, encoded_frames.Length - encoded_frames_pos);
					int encoded_size = encode(dest_segment);

					encoded_frames_sizes.Add(encoded_size);
					encoded_frames_pos += encoded_size;

					// A full page of 11 frames, about 660 ms of audio, is sent immediately.
					if (encoded_frames_sizes.Count >= FRAMES_PER_PAGE)
						_Flush();
				}
			}
		}




		/// <summary>
		/// Averages the absolute sample values, raises the mean to the power 0.175 and clamps the
		/// result to 0..1. For example, a mean of 0.01 gives about 0.45, so quiet input still shows
		/// a visible level.
		/// </summary>
		public static float GetAmplitude(ArraySegment<float> frame48000)
		{
			float result = 0;
			for (int i = 0; i < frame48000.Count; i++)
			{
				float m = frame48000.Array[frame48000.Offset + i];
				result += Mathf.Abs(m);
			}
			result /= frame48000.Count;

			return Mathf.Clamp01(Mathf.Pow(result, 0.175f));
		}

		private void ReceiveMicrophoneData(ArraySegment<float> buffer, int sample_rate)
		{
			// The resampler is rebuilt whenever the incoming rate differs, so a device change
			// mid-recording still yields 48000 Hz output.
			if (resampler == null || resampler.SourceRate != sample_rate)
				resampler = new AudioClipResampler(sample_rate, 48000);

			buffer = resampler.PushData(buffer);

			// Copies as much as fits in the current frame and encodes each frame as it fills. For
			// example, 960-sample chunks complete a 2880-sample frame every third chunk, and any
			// leftover samples start the next frame.
			while (buffer.Count > 0)
			{
				int copy = micro_frame.Length - micro_frame_pos;
				if (copy > buffer.Count)
					copy = buffer.Count;

				Array.Copy(buffer.Array, buffer.Offset, micro_frame, micro_frame_pos, copy);
				buffer = new ArraySegment<float>(buffer.Array, buffer.Offset + copy, buffer.Count - copy);
				micro_frame_pos += copy;

				if (micro_frame_pos == micro_frame.Length)
				{
					var micro_segment = new ArraySegment<float>(micro_frame);
					Amplitude = GetAmplitude(micro_segment);
					// The lambda runs synchronously inside the compositer's lock, so micro_frame
					// is encoded before its position is reset and it is refilled.
					page_compositer.EncodeSegment(encoding_segment => encoder.EncodeFloats(micro_segment, encoding_segment));
					micro_frame_pos = 0;
				}
			}
		}

		

		
	}
}
