/*
 * Checks EEGDataStream against the stub engine. Frames go into concurrent queues because the
 * callbacks run on the polling thread. The test then checks what arrives while open and that
 * nothing more arrives after Close.
 */
using System.Collections.Concurrent;
using System.Threading;
using Xunit;

namespace MotorSkill
{
    public class EEGTests
    {
        [Fact]
        public void StreamDeliversRawAndEmotionalFramesUntilClosed()
        {
            var raw = new ConcurrentQueue<EEGRawDataFrame>();
            var emo = new ConcurrentQueue<EEGEmoDataFrame>();
            var stream = new EEGDataStream(raw.Enqueue, emo.Enqueue);

            stream.Open();
            Thread.Sleep(1500);

            Assert.Equal(0, stream.GetContinousInvalidUserCounter());
            Assert.Equal(0, stream.GetContinousNullDataPacksCounter());
            // At 128 samples a second, 1.5 s gives about 190 frames, so 100 leaves a margin.
            Assert.True(raw.Count >= 100);
            // The stub makes one emotional state per elapsed second, so 1.5 s yields at least one.
            Assert.NotEmpty(emo);
            // The stub shifts each channel's phase, so channel 0 and channel 13 differ.
            Assert.Contains(raw, f => f.AF3 != f.AF4);
            // every frame is written to the EEG file with convertObjectToXML
            Assert.StartsWith("<EEGRawDataFrame timestamp=", ExperimentConfig.convertObjectToXML(raw.ToArray()[0]));
            Assert.StartsWith("<EEGEmoDataFrame timestamp=", ExperimentConfig.convertObjectToXML(emo.ToArray()[0]));

            stream.Close();
            // This lets any pass still running after Close finish before the queues are counted.
            Thread.Sleep(300);
            int rawCount = raw.Count, emoCount = emo.Count;
            Thread.Sleep(1200);
            Assert.Equal(rawCount, raw.Count);
            Assert.Equal(emoCount, emo.Count);
        }
    }
}
