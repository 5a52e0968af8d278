/*
 * Tests EyeTrackerDataStream against the stub tracker, checking gaze and fixation delivery and
 * that callbacks stop with Close. They also check that frames survive the XML line round trip the
 * replay uses.
 */
using System.Collections.Concurrent;
using System.Threading;
using Xunit;

namespace MotorSkill
{
    public class EyeTrackerTests
    {
        [Fact]
        public void StreamDeliversGazeAndFixationsUntilClosed()
        {
            // Must not throw while the stub is in use.
            EyeTrackerDataStream.testAvailability();
            var gaze = new ConcurrentQueue<EyeTrackerDataFrame>();
            var fixations = new ConcurrentQueue<EyeTrackerFixationDataFrame>();
            var stream = new EyeTrackerDataStream(gaze.Enqueue, fixations.Enqueue);

            stream.Open();
            // The stub ends a fixation every 15 samples at 60 a second, about every 250 ms, so two
            // come in about half a second. SpinUntil gives up after 5 s, and then the assert below
            // fails.
            SpinWait.SpinUntil(() => fixations.Count >= 2, 5000);
            stream.Close();
            int gazeCount = gaze.Count, fixationCount = fixations.Count;
            // The counts are taken right after Close and checked again 200 ms later. Equal counts
            // show Close returns only after the last callback.
            Thread.Sleep(200);

            Assert.True(fixationCount >= 2);
            Assert.Equal(gazeCount, gaze.Count);
            Assert.Equal(fixationCount, fixations.Count);
            Assert.Contains(gaze, f => f.left_gaze_x != 0 && f.right_gaze_y != 0);
            // the replay matches gaze frames to a fixation by [timestamp - duration, timestamp] in ms
            fixations.TryPeek(out EyeTrackerFixationDataFrame fixation);
            // 15 samples with a 16 ms sleep each come to about 240 ms.
            Assert.InRange(fixation.duration, 100, 1000);
            // This holds only if gaze and fixation timestamps come from the same millisecond
            // clock.
            Assert.Contains(gaze, f => f.timestamp >= fixation.timestamp - fixation.duration && f.timestamp <= fixation.timestamp);
        }

        [Fact]
        public void RecordedLinesReadBackAsTheReplayDoes()
        {
            var gaze = new EyeTrackerDataFrame(638000000000000, 1.234567, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12.5);
            var fixation = new EyeTrackerFixationDataFrame(638000000000100, 'l', 1000, 1250, 250, 960.123456, 540);

            var gazeBack = (EyeTrackerDataFrame)ExperimentConfig.convertXMLToObject("MotorSkill", ExperimentConfig.convertObjectToXML(gaze));
            var fixationBack = (EyeTrackerFixationDataFrame)ExperimentConfig.convertXMLToObject("MotorSkill", ExperimentConfig.convertObjectToXML(fixation));

            Assert.Equal(gaze.timestamp, gazeBack.timestamp);
            // 1.234567 reads back as 1.23457, so the XML line keeps five decimals; 960.123456
            // likewise becomes 960.12346.
            Assert.Equal(1.23457, gazeBack.left_gaze_x);
            Assert.Equal(12.5, gazeBack.right_eyePosition_Z);
            Assert.Equal('l', fixationBack.eye);
            // The long fields read back exactly.
            Assert.Equal(new long[] { 638000000000100, 1000, 1250, 250 }, new[] { fixationBack.timestamp, fixationBack.time_start, fixationBack.time_end, fixationBack.duration });
            Assert.Equal(960.12346, fixationBack.Pos_X);
            Assert.Equal(540, fixationBack.Pos_Y);
        }
    }
}
