/*
 * Connects to an eye-tracking device through the EyeTrackingController library and turns its
 * samples and events into timestamped frames handed to caller-supplied callbacks.
 * EyeTrackerDataStream takes both callbacks at construction. Open registers its private handlers
 * and then connects, and Close disconnects. Each handler copies device struct fields into a new
 * frame stamped with ExperimentConfig.getMsDateTime. Connect or disconnect failures surface as the
 * two exception types declared here.
 */
using System;
using EyeTrackingController;

namespace MotorSkill
{
    /// <summary>
    /// Property order matches the full constructor's parameter order.
    /// ExperimentConfig.convertXMLToObject passes converted attribute values to a constructor
    /// positionally, so reordering either side breaks that round trip. Doubles are written with
    /// five decimals, so finer precision is lost.
    /// </summary>
    class EyeTrackerDataFrame
    {
        public Int64 timestamp { get; set; }        
        public double left_gaze_x { get; set; }
        public double left_gaze_y { get; set; }
        public double right_gaze_x { get; set; }
        public double right_gaze_y { get; set; }
        public double diam_left_eye { get; set; }
        public double diam_right_eye { get; set; }
        public double left_eyePosition_X { get; set; }
        public double left_eyePosition_Y { get; set; }
        public double left_eyePosition_Z { get; set; }
        public double right_eyePosition_X { get; set; }
        public double right_eyePosition_Y { get; set; }
        public double right_eyePosition_Z { get; set; }

        /// <summary>
        /// Leaves every value at zero.
        /// </summary>
        public EyeTrackerDataFrame()
        { }
        
        public EyeTrackerDataFrame(Int64 timestamp, double left_gaze_x, double left_gaze_y, double right_gaze_x, double right_gaze_y, double diam_left_eye, double diam_right_eye ,double left_eyePosition_X, double left_eyePosition_Y,  double left_eyePosition_Z,  double right_eyePosition_X,  double right_eyePosition_Y,  double right_eyePosition_Z)
        {
            this.timestamp = timestamp;            
            this.left_gaze_x = left_gaze_x;
            this.left_gaze_y = left_gaze_y;
            this.right_gaze_x = right_gaze_x;
            this.right_gaze_y = right_gaze_y;
            this.diam_left_eye = diam_left_eye;
            this.diam_right_eye = diam_right_eye;
            this.left_eyePosition_X = left_eyePosition_X;
            this.left_eyePosition_Y = left_eyePosition_Y;
            this.left_eyePosition_Z = left_eyePosition_Z;
            this.right_eyePosition_X = right_eyePosition_X;
            this.right_eyePosition_Y = right_eyePosition_Y;
            this.right_eyePosition_Z = right_eyePosition_Z;
        }
    }

    /// <summary>
    /// timestamp is the host clock when the event is handled. time_start, time_end and duration are
    /// copied unchanged from the device, so they use the device's own time base.
    /// </summary>
    class EyeTrackerFixationDataFrame
    {
        public Int64 timestamp { get; set; }

        public char eye { get; set; }
        public Int64 time_start { get; set; }
        public Int64 time_end { get; set; }
        public Int64 duration { get; set; }
        public double Pos_X { get; set; }
        public double Pos_Y { get; set; }        

        public EyeTrackerFixationDataFrame(Int64 timestamp, char eye, Int64 time_start, Int64 time_end, Int64 duration, double Pos_X, double Pos_Y)
        {
            this.timestamp = timestamp;
            this.eye = eye;
            this.time_start = time_start;
            this.time_end = time_end;
            this.duration = duration;
            this.Pos_X = Pos_X;
            this.Pos_Y = Pos_Y;
        }
    }

    class EyeTrackerDataStream 
    {
        /// <summary>
        /// Instances are kept in m_SampleCallback and m_EventCallback, so the registered delegates
        /// stay referenced for as long as this stream lives.
        /// </summary>
        private delegate void GetSampleCallback(EyeTrackingController.EyeTrackingController.SampleStruct sampleData);
        private delegate void GetEventCallback(EyeTrackingController.EyeTrackingController.EventStruct eventData);
       
        private Action<EyeTrackerDataFrame> callback;
        private Action<EyeTrackerFixationDataFrame> callbackFixation;

        private EyeTrackingController.EyeTrackingController ETDevice;

        private GetSampleCallback m_SampleCallback;
        private GetEventCallback m_EventCallback;

        /// <summary>
        /// Only stores the callbacks and prepares the device object and handler delegates; nothing
        /// connects until Open.
        /// </summary>
        public EyeTrackerDataStream(Action<EyeTrackerDataFrame> callback, Action<EyeTrackerFixationDataFrame> callbackFixation)        
        {
            this.callback = callback;
            this.callbackFixation = callbackFixation;
            ETDevice = new EyeTrackingController.EyeTrackingController();
            m_SampleCallback = GetSampleCallbackFunction;
            m_EventCallback = GetEventCallbackFunction;
        }


        /// <summary>
        /// Uses a separate device object and throws EyeTrackerFailedToOpenException unless
        /// connecting returns 1; the disconnect status is not checked.
        /// </summary>
        public static void testAvailability()
        {
            EyeTrackingController.EyeTrackingController ETDevice = new EyeTrackingController.EyeTrackingController();
            if (ETDevice.iV_Connect() != 1)
            {
                throw new EyeTrackerFailedToOpenException();
            }
            else
            {
                ETDevice.iV_Disconnect();
            }
        }


        /// <summary>
        /// Handlers are registered before iV_Connect, so they are in place once the connection is
        /// up.
        /// </summary>
        public void Open()
        {
            int statusCode = 0;
           
            ETDevice.iV_SetSampleCallback(m_SampleCallback);
            ETDevice.iV_SetEventCallback(m_EventCallback);
            statusCode = ETDevice.iV_Connect();
            if (statusCode != 1)
            {
                throw new EyeTrackerFailedToOpenException();
            }
        }

        /// <summary>
        /// Copies gaze, pupil diameter and eye position for both eyes into a frame stamped at
        /// handling time, then passes it to the sample callback.
        /// </summary>
        private void GetSampleCallbackFunction(EyeTrackingController.EyeTrackingController.SampleStruct sampleData)
        {
            double left_gaze_x        = sampleData.leftEye.gazeX;
            double left_gaze_y        = sampleData.leftEye.gazeY;
            double right_gaze_x       = sampleData.rightEye.gazeX;
            double right_gaze_y       = sampleData.rightEye.gazeY;
            double diam_left_eye      = sampleData.leftEye.diam;
            double diam_right_eye     = sampleData.rightEye.diam;
            double left_eyePosition_X = sampleData.leftEye.eyePositionX;
            double left_eyePosition_Y = sampleData.leftEye.eyePositionY;
            double left_eyePosition_Z = sampleData.leftEye.eyePositionZ;
            double right_eyePosition_X = sampleData.rightEye.eyePositionX;
            double right_eyePosition_Y = sampleData.rightEye.eyePositionY;
            double right_eyePosition_Z = sampleData.rightEye.eyePositionZ;
            EyeTrackerDataFrame et = new EyeTrackerDataFrame(ExperimentConfig.getMsDateTime(), left_gaze_x, left_gaze_y, right_gaze_x, right_gaze_y, diam_left_eye, diam_right_eye, left_eyePosition_X, left_eyePosition_Y, left_eyePosition_Z, right_eyePosition_X, right_eyePosition_Y, right_eyePosition_Z);
            callback(et);
        }

         /// <summary>
         /// Copies the event's eye, start, end, duration and position into a fixation frame for
         /// callbackFixation.
         /// </summary>
         private void GetEventCallbackFunction(EyeTrackingController.EyeTrackingController.EventStruct eventData)
        {
            char eye = eventData.eye;
            long time_start = eventData.startTime;
            long time_end = eventData.endTime;
            long duration = eventData.duration;
            double posX = eventData.positionX;
            double posY = eventData.positionY;
            
            EyeTrackerFixationDataFrame etf = new EyeTrackerFixationDataFrame(ExperimentConfig.getMsDateTime(),  eye,  time_start,  time_end,  duration,  posX,  posY);
            callbackFixation(etf);
        }



        /// <summary>
        /// Writes the device object's text to the console, then throws
        /// EyeTrackerFailedToCloseException unless disconnecting returns 1.
        /// </summary>
        public void Close()
        {
            int statusCode = 0;
            Console.WriteLine(ETDevice.ToString());
            statusCode = ETDevice.iV_Disconnect();
            if (statusCode != 1)
            {
                throw new EyeTrackerFailedToCloseException();
            }
        }
    }

    /// <summary>
    /// Thrown by Open and testAvailability when connecting returns anything but 1.
    /// </summary>
    public class EyeTrackerFailedToOpenException : Exception
    {
        public EyeTrackerFailedToOpenException() : base() { }
    }

    public class EyeTrackerFailedToCloseException : Exception
    {
        public EyeTrackerFailedToCloseException() : base() { }
    }
}
