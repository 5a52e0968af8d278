using System;
using NAudio.Wave;

namespace MotorSkill
{
    /// <summary>
    /// One captured buffer; only the first count bytes from offset hold audio.
    /// </summary>
    class MicrophoneDataFrame
    {
        public byte[] data { get; set; }
        public int offset { get; set; }
        public int count { get; set; }

        public MicrophoneDataFrame(byte[] data, int offset, int count)
        {
            this.data = data;
            this.offset = offset;
            this.count = count;
        }
    }

    class MicrophoneDataStream
    {
        private Action<MicrophoneDataFrame> callback;
        private int sampleRate;
        private int channels;
        private WaveIn waveIn;

        public MicrophoneDataStream(Action<MicrophoneDataFrame> callback, int sampleRate, int channels)
        {
            this.callback = callback;
            this.sampleRate = sampleRate;
            this.channels = channels;
        }

        /// <summary>
        /// Throws when the system has no capture device.
        /// </summary>
        public static void testAvailability()
        {
            if (WaveIn.DeviceCount == 0)
            {
                throw new Exception("No microphone available");
            }
        }

        /// <summary>
        /// WaveIn's default callbacks come through a window on the thread that calls Open, so the
        /// buffers arrive on the UI thread.
        /// </summary>
        public void Open()
        {
            waveIn = new WaveIn();
            waveIn.WaveFormat = new WaveFormat(sampleRate, channels);
            waveIn.DataAvailable += (sender, args) => callback(new MicrophoneDataFrame(args.Buffer, 0, args.BytesRecorded));
            waveIn.StartRecording();
        }

        /// <summary>
        /// The buffers still held are handed to the callback before StopRecording returns.
        /// </summary>
        public void Close()
        {
            waveIn.StopRecording();
            waveIn.Dispose();
        }
    }
}
