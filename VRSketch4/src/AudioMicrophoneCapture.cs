/*
 * Records from the default Unity microphone into a 10-second looping clip and, when polled, hands
 * newly written samples to OnReceiveData in blocks of one fiftieth of a second, together with the
 * clip's sample rate. StartCapture must succeed before UpdateSubscribers does anything.
 * StopCapture ends recording and destroys the clip.
 */
using System;
using UnityEngine;

namespace VRSketch4
{
	// Reads data (at the given sample rate) and invokes a callback.
	public class AudioMicrophoneCapture
	{
		const string _micName = null;
		AudioClip _clip;
		int _readHead;
		int _frequency;
		bool _started;

		// Used for pulling from microphone
		float[] _frame;

		// Invokes callback every time data is received from the microphone
		public delegate void ReceiveData(ArraySegment<float> buffer, int sample_rate);
		public ReceiveData OnReceiveData;

		public bool IsRecording => Microphone.IsRecording(_micName);

		void Error(string text)
		{
			NetworkConn.SetErrorTextOnController(text);
		}

		public void StartCapture()
		{
			if (Microphone.devices.Length == 0)
			{
				Error("No mic");
				return;
			}

			Microphone.GetDeviceCaps(_micName, out int minFreq, out int maxFreq);
			// Caps of 0/0 mean any rate is accepted, so 48000 is requested. Otherwise 48000 is
			// clamped into the device range, for example 8000–44100 gives 44100.
			var desiredFreq = (minFreq == 0 && maxFreq == 0) ? 48000 : Mathf.Clamp(48000, minFreq, maxFreq);
			_clip = Microphone.Start(_micName, true, 10, desiredFreq);
			if (_clip == null)
			{
				Error("Mic error");
				return;
			}
			_frequency = _clip.frequency;

			// A block of frequency/50 samples is 20 ms of audio, for example 960 samples at 48000
			// Hz.
			_frame = new float[_frequency / 50];
		}


        public void StopCapture()
		{
			Microphone.End(_micName);
			_started = false;

			if (_clip != null)
			{
				GameObject.Destroy(_clip);
				_clip = null;
			}
		}



		public void UpdateSubscribers()
		{
			if (_clip == null) return;

			if (!_started)
			{
				_readHead = Microphone.GetPosition(_micName);
				// Reading waits until the write position has moved past 0, then starts from sample
				// 1.
				_started = _readHead > 0;
				if (!_started) return;
				_readHead = 1;
			}

			if (_clip.samples == 0)
			{
				Debug.LogWarning("Unknown microphone capture error (zero length clip)");
				return;
			}

			DrainMicSamples();
		}

		void DrainMicSamples()
		{
			var writeHead = Microphone.GetPosition(_micName);
			// Circular distance from the read head to the write head. For example, with 480000
			// samples, write 100 and read 479000, the result is (480000+100-479000)%480000 = 1100.
			var remainingMicSamples = (_clip.samples + writeHead - _readHead) % _clip.samples;

			while (remainingMicSamples >= _frame.Length)
			{
				_clip.GetData(_frame, _readHead);

				_readHead = (_readHead + _frame.Length) % _clip.samples;
				remainingMicSamples -= _frame.Length;

				// The same _frame array is reused for every block, so a receiver must consume or
				// copy the data before it returns.
				OnReceiveData(new ArraySegment<float>(_frame), _frequency);
			}
		}
	}
}
