using System;
using System.Linq;
using UnityEngine;
using VRSketch4;
using System.IO;


namespace VRSketch4
{
	/// <summary>
	/// A class for reading in and playing back files recorded for saving VRSketch datasets.
	/// </summary>
	public class VideoReader : VideoReaderWriter {

		/// <summary>
		/// NegativeInfinity marks that playback timing has not started yet.
		/// </summary>
		double time_delta = double.NegativeInfinity;
		string filename;

		BinaryReader reader;
		byte[] video_frame;
		BaroqueUI.Timed.Time next_time;
		SerializeVRTools serialize_vr_tools;

		public Vector3 current_position { get; private set; }
		public Quaternion current_rotation { get; private set; }
		public float current_scale { get; private set; }

		public int[] ctrl_buttons;

		public override void Open(string filename)
		{
			Transform t = SceneLoader.Get<Model>().transform;
			// The reader takes this stream, so closing the reader in Close also closes the file.
			Open(filename, new FileStream(filename, FileMode.Open), t);
		}

		public void Open(string filename, System.IO.Stream stream, Transform parent)
		{
			this.filename = filename;
			reader = new BinaryReader(stream);

			Byte[] header = reader.ReadBytes(HEADER.Length);
			if (!HEADER.SequenceEqual(header))
				throw new System.IO.IOException("Not a VRSketch video file: " + filename);

			serialize_vr_tools = new SerializeVRTools(parent);
			ctrl_buttons = null;
            
			current_scale = 1f;
		}

		public override void Close()
		{
			reader.Close();
			if (serialize_vr_tools != null)
				serialize_vr_tools.ShutDown();
		}

		Byte[] ReadExactly(int length)
		{
			Byte[] ret = reader.ReadBytes(length);
			if (ret.Length != length)
				throw new System.IO.EndOfStreamException("Truncated file: " + filename);
			return ret;
		}

		double ReadNextVideoFrame()
		{
			if (ctrl_buttons == null)
				ctrl_buttons = new int[2];

			int type, length;
			double record_time;
			Byte[] data;

			while (true)
			{
				video_frame = null;
				// Only an end of file exactly at a chunk tag counts as a normal finish. An end
				// inside a chunk header or body throws.
				try {
					type = reader.ReadInt32();
				}
				catch (System.IO.EndOfStreamException) {
					//got to the end of the file
					record_time = double.PositiveInfinity;
					break;
				}

				length = reader.ReadInt32();
				data = ReadExactly(length);

				switch (type)
				{
				case 1347635524:
					video_frame = data;
					//the first float of the frame is its recording time
					float[] timeVal = new float[1];
					// Frames shorter than four bytes make this copy throw.
					Buffer.BlockCopy(video_frame, 0, timeVal, 0, 4);
					return timeVal[0];
				case 1280463939: 
					// Control chunks must hold at least eight bytes.
					Buffer.BlockCopy(data, 0, ctrl_buttons, 0, 2 * sizeof(int));
					break;
				case 1145919053:
					//position, rotation and scale of the model
					float[] float_array = new float[length / sizeof(float)];

					Buffer.BlockCopy(data, 0, float_array, 0, float_array.Length * sizeof(float));
					SetMoveModelData(float_array);
					break;
				default:
					Debug.Log("Unknown tag in file " + filename);
					break;
				}
			}
			return record_time;
		}

		public override void DoFixedUpdate()
		{
			if (time_delta == double.NegativeInfinity)
			{
				//Wait for loading
				if (!Selection.IsReady())
					return;

				next_time = BaroqueUI.Timed.time;
				//time_delta = the processor time that would line up with time zero in the recording
				time_delta = ReadNextVideoFrame() - next_time.seconds;
				// Without this, an empty recording would still apply a null frame on the next
				// update.
				if (time_delta == double.PositiveInfinity)
					next_time.seconds = double.PositiveInfinity;
			}

			//check to see if the processor time is greater than the time of the next frame
			if (BaroqueUI.Timed.time >= next_time)
			{
				current_scale = serialize_vr_tools.SetRemotePosition(video_frame);
				// At the end of the file, infinity minus the delta stays infinity, so playback
				// stops.
				next_time.seconds = ReadNextVideoFrame() - time_delta;
			}
		}

		public bool ReplayFinished()
		{
			return next_time.seconds == double.PositiveInfinity;
		}

		void SetMoveModelData(float[] mmd)
		{
			current_position = new Vector3(mmd[0], mmd[1], mmd[2]);
			current_rotation = Quaternion.Euler(mmd[3], mmd[4], mmd[5]);
			current_scale = mmd[6];
		}
	}
}
