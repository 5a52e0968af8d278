// Stand-in for the eye tracker's device SDK, which can't be had here: it drives no device. Once
// connected it makes up gaze on a background thread, 60 samples a second, that dwells at a point
// (a fixation) and then jumps to the next one, and reports each fixation when it ends.
using System;
using System.Diagnostics;
using System.Threading;

namespace EyeTrackingController
{
    public class EyeTrackingController
    {
        public struct EyeDataStruct
        {
            public double gazeX;
            public double gazeY;
            public double diam;
            public double eyePositionX;
            public double eyePositionY;
            public double eyePositionZ;
        }

        public struct SampleStruct
        {
            public EyeDataStruct leftEye;
            public EyeDataStruct rightEye;
        }

        public struct EventStruct
        {
            public char eye;
            public long startTime;
            public long endTime;
            public long duration;
            public double positionX;
            public double positionY;
        }

        private const int samplesPerSecond = 60;
        private const int samplesPerFixation = 15;

        private Delegate sampleCallback;
        private Delegate eventCallback;
        private Thread samplingThread;
        private volatile bool isConnected;

        public void iV_SetSampleCallback(Delegate callback)
        {
            sampleCallback = callback;
        }

        public void iV_SetEventCallback(Delegate callback)
        {
            eventCallback = callback;
        }

        /// <returns>1 on success</returns>
        public int iV_Connect()
        {
            isConnected = true;
            samplingThread = new Thread(sample) { IsBackground = true };
            samplingThread.Start();
            return 1;
        }

        /// <summary>
        /// Returns once the sampling thread has ended, so no callback comes after it.
        /// </summary>
        /// <returns>1 on success</returns>
        public int iV_Disconnect()
        {
            isConnected = false;
            samplingThread.Join();
            return 1;
        }

        private void sample()
        {
            // Tracker time in ms since connecting; fixations are timed on it.
            Stopwatch trackerClock = Stopwatch.StartNew();
            Random random = new Random();
            int fixationSamples = 0;
            long fixationStart = 0;
            double x = 0, y = 0;
            while (isConnected)
            {
                if (fixationSamples == 0)
                {
                    x = 100 + random.NextDouble() * 1700;
                    y = 100 + random.NextDouble() * 900;
                    fixationStart = trackerClock.ElapsedMilliseconds;
                }
                EyeDataStruct leftEye = new EyeDataStruct() { gazeX = x - 2, gazeY = y, diam = 3.5, eyePositionX = -30, eyePositionY = 0, eyePositionZ = 600 };
                EyeDataStruct rightEye = new EyeDataStruct() { gazeX = x + 2, gazeY = y, diam = 3.6, eyePositionX = 30, eyePositionY = 0, eyePositionZ = 600 };
                if (sampleCallback != null)
                {
                    sampleCallback.DynamicInvoke(new SampleStruct() { leftEye = leftEye, rightEye = rightEye });
                }
                fixationSamples++;
                if (fixationSamples == samplesPerFixation)
                {
                    fixationSamples = 0;
                    long fixationEnd = trackerClock.ElapsedMilliseconds;
                    if (eventCallback != null)
                    {
                        eventCallback.DynamicInvoke(new EventStruct() { eye = 'l', startTime = fixationStart, endTime = fixationEnd, duration = fixationEnd - fixationStart, positionX = x, positionY = y });
                    }
                }
                Thread.Sleep(1000 / samplesPerSecond);
            }
        }
    }
}
