/*
 * Turns the headset engine's output into frames for two callbacks. Open connects the engine and
 * starts a background thread that polls it every 100 ms until Close clears the flag. Each poll
 * checks for a user. If there is one, every sample in the fetched pack becomes a raw frame, and
 * any new emotional state becomes an emotional frame. All frames are stamped by
 * ExperimentConfig.getMsDateTime when they are delivered, not when they were measured, and the
 * callbacks run on the polling thread. The two counters count consecutive failed polls, are
 * written only by that thread, and go back to zero on the next success.
 */
using System;
using System.Threading;
using Emotiv2010;

namespace MotorSkill
{
    /// <summary>
    /// One sample of every headset channel; the property order matches the constructor parameters.
    /// </summary>
    class EEGRawDataFrame
    {
        /// <summary>
        /// Set in poll at delivery time, so samples from one pack carry nearly equal stamps.
        /// </summary>
        public Int64 timestamp { get; set; }
        /// <summary>
        /// The channel properties take sample values s[0] (AF3) through s[13] (AF4) in this order.
        /// </summary>
        public double AF3 { get; set; }
        public double F7 { get; set; }
        public double F3 { get; set; }
        public double FC5 { get; set; }
        public double T7 { get; set; }
        public double P7 { get; set; }
        public double O1 { get; set; }
        public double O2 { get; set; }
        public double P8 { get; set; }
        public double T8 { get; set; }
        public double FC6 { get; set; }
        public double F4 { get; set; }
        public double F8 { get; set; }
        public double AF4 { get; set; }

        public EEGRawDataFrame(Int64 timestamp, double AF3, double F7, double F3, double FC5, double T7, double P7, double O1, double O2, double P8, double T8, double FC6, double F4, double F8, double AF4)
        {
            this.timestamp = timestamp;
            this.AF3 = AF3;
            this.F7 = F7;
            this.F3 = F3;
            this.FC5 = FC5;
            this.T7 = T7;
            this.P7 = P7;
            this.O1 = O1;
            this.O2 = O2;
            this.P8 = P8;
            this.T8 = T8;
            this.FC6 = FC6;
            this.F4 = F4;
            this.F8 = F8;
            this.AF4 = AF4;
        }
    }

    /// <summary>
    /// One emotional-state update of the headset engine.
    /// </summary>
    class EEGEmoDataFrame
    {
        public Int64 timestamp { get; set; }
        public double excitement { get; set; }
        public double engagement { get; set; }
        public double frustration { get; set; }
        public double meditation { get; set; }

        public EEGEmoDataFrame(Int64 timestamp, double excitement, double engagement, double frustration, double meditation)
        {
            this.timestamp = timestamp;
            this.excitement = excitement;
            this.engagement = engagement;
            this.frustration = frustration;
            this.meditation = meditation;
        }
    }

    class EEGDataStream
    {
        /// <summary>
        /// The stub engine makes 128 samples a second, so each poll's pack holds about 12 or 13
        /// samples.
        /// </summary>
        private static readonly int pollingInterval = 100; // ms

        private Action<EEGRawDataFrame> callbackRaw;
        private Action<EEGEmoDataFrame> callbackEmo;

        /// <summary>
        /// Created once per stream; Open connects it and the polling thread disconnects it.
        /// </summary>
        private HeadsetEngine engine = new HeadsetEngine();
        /// <summary>
        /// Volatile so that a Close on another thread is seen by the loop in poll.
        /// </summary>
        private volatile bool isOpen;

        private int continousInvalidUserCounter;
        private int continousNullDataPacksCounter;

        public EEGDataStream(Action<EEGRawDataFrame> callbackRaw, Action<EEGEmoDataFrame> callbackEmo)
        {
            this.callbackRaw = callbackRaw;
            this.callbackEmo = callbackEmo;
        }

        /// <summary>
        /// Connects to the headset engine and polls it on a background thread, so the data keep
        /// coming while the calling thread sleeps.
        /// </summary>
        public void Open()
        {
            engine.Connect();
            isOpen = true;
            // A background thread does not keep the process alive if Close is never called.
            new Thread(poll) { IsBackground = true }.Start();
        }

        private void poll()
        {
            // The flag is read only at the top of the loop, so after Close one pass, callbacks
            // included, can still run before Disconnect.
            while (isOpen)
            {
                int userId = engine.GetUserId();
                // The stub reports the invalid id only while it is not connected.
                if (userId == HeadsetEngine.invalidUserId)
                {
                    continousInvalidUserCounter++;
                }
                else
                {
                    continousInvalidUserCounter = 0;
                    double[][] dataPack = engine.GetData(userId);
                    if (dataPack == null)
                    {
                        continousNullDataPacksCounter++;
                    }
                    else
                    {
                        continousNullDataPacksCounter = 0;
                        foreach (double[] s in dataPack)
                        {
                            // Each sample needs at least 14 values; an exception here is not
                            // caught in poll.
                            callbackRaw(new EEGRawDataFrame(ExperimentConfig.getMsDateTime(), s[0], s[1], s[2], s[3], s[4], s[5], s[6], s[7], s[8], s[9], s[10], s[11], s[12], s[13]));
                        }
                    }
                    // Fetched on every poll with a valid user, even when the raw pack was null.
                    EmotionalState emotionalState = engine.GetEmotionalState(userId);
                    if (emotionalState != null)
                    {
                        callbackEmo(new EEGEmoDataFrame(ExperimentConfig.getMsDateTime(), emotionalState.excitement, emotionalState.engagement, emotionalState.frustration, emotionalState.meditation));
                    }
                }
                // The sleep also runs after an invalid user, so retries keep the same 100 ms pace.
                Thread.Sleep(pollingInterval);
            }
            // Disconnect happens here on the polling thread, after the last pass, rather than in
            // Close.
            engine.Disconnect();
        }

        public int GetContinousInvalidUserCounter()
        {
            return continousInvalidUserCounter;
        }

        public int GetContinousNullDataPacksCounter()
        {
            return continousNullDataPacksCounter;
        }

        /// <summary>
        /// Tells the polling thread to stop and returns without waiting for it: the raw callback
        /// may be waiting on the caller's thread.
        /// </summary>
        public void Close()
        {
            isOpen = false;
        }
    }
}
