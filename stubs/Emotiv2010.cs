// Stand-in for the EEG headset's SDK, which can't be had here: it reads no headset. Once connected
// it reports one headset user, makes up the samples of every channel at the headset's rate of 128
// a second, handed out by each fetch since the one before, and an emotional state once a second.
using System;
using System.Diagnostics;

namespace Emotiv2010
{
    public class HeadsetEngine
    {
        public const int invalidUserId = -1;
        public const int channelCount = 14;
        private const int samplesPerSecond = 128;

        private Stopwatch clock;
        private long samplesFetched;
        private long emotionalStatesFetched;

        public void Connect()
        {
            clock = Stopwatch.StartNew();
            samplesFetched = 0;
            emotionalStatesFetched = 0;
        }

        public void Disconnect()
        {
            clock = null;
        }

        public int GetUserId()
        {
            return clock == null ? invalidUserId : 0;
        }

        /// <returns>the samples since the last fetch, one array of channelCount values each; null
        /// when there is none yet</returns>
        public double[][] GetData(int userId)
        {
            long samplesDue = (long)(clock.Elapsed.TotalSeconds * samplesPerSecond);
            if (samplesDue == samplesFetched)
            {
                return null;
            }
            double[][] pack = new double[samplesDue - samplesFetched][];
            for (int i = 0; i < pack.Length; i++)
            {
                double t = (double)(samplesFetched + i) / samplesPerSecond;
                pack[i] = new double[channelCount];
                for (int channel = 0; channel < channelCount; channel++)
                {
                    // a 10 Hz wave around the headset's 4200 µV offset, shifted per channel
                    pack[i][channel] = 4200 + 30 * Math.Sin(2 * Math.PI * 10 * t + channel);
                }
            }
            samplesFetched = samplesDue;
            return pack;
        }

        /// <returns>a new state once a second, else null</returns>
        public EmotionalState GetEmotionalState(int userId)
        {
            long secondsElapsed = clock.ElapsedMilliseconds / 1000;
            if (secondsElapsed == emotionalStatesFetched)
            {
                return null;
            }
            emotionalStatesFetched = secondsElapsed;
            double phase = secondsElapsed / 10.0;
            return new EmotionalState()
            {
                excitement = 0.5 + 0.4 * Math.Sin(phase),
                engagement = 0.5 + 0.4 * Math.Cos(phase),
                frustration = 0.5 - 0.4 * Math.Sin(phase),
                meditation = 0.5 - 0.4 * Math.Cos(phase),
            };
        }
    }

    public class EmotionalState
    {
        public double excitement;
        public double engagement;
        public double frustration;
        public double meditation;
    }
}
