/*
 * Runs a touch-screen motor-skill experiment in one borderless full-screen window, stepping
 * through trials loaded from an XML config and recording several devices for each phase. After a
 * subject is chosen, the Right key moves each trial from an explanation phase (image and word
 * shown) to an active phase (image hidden, touch area live), and the Down key repeats a finished
 * active phase. Every phase start opens fresh per-phase files for microphone, eye tracker, EEG
 * and, in the active phase only, touch strokes, and every step first closes the previous ones
 * through stopRecording. Device callbacks append one XML object per line under a per-stream write
 * lock, and the eye tracker and EEG callbacks reach UI elements through the dispatcher. log
 * appends events to a main per-subject file that only exists once a subject is selected; the E key
 * replays a saved eye-tracker file and M mirrors the layout.
 */
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Emotiv2010;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Serialization;
using System.Threading;
using System.Windows.Threading;
using System.Reflection;

namespace MotorSkill
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Primary screen size in WPF device-independent units; the window and root canvas are
        /// sized to it and every position below is derived from it.
        /// </summary>
        public static readonly double screenWidth = SystemParameters.PrimaryScreenWidth;

        public static readonly double screenHeight = SystemParameters.PrimaryScreenHeight;

        /// <summary>
        /// The layout is a 20 by 20 grid of cells; on a 1920 by 1080 screen a cell is 96 wide and
        /// 54 high.
        /// </summary>
        public static readonly double deltaWidth = screenWidth / 20;

        public static readonly double deltaHeight = screenHeight / 20;

        /// <summary>
        /// Thickness of the touch-area border; touch coordinates are measured from inside this
        /// border.
        /// </summary>
        public static readonly double touchAreaBorderWidth = 5;

        /// <summary>
        /// The cast binds before the division, so the width is truncated first: 1920 gives 24, 1366
        /// gives 17.
        /// </summary>
        public static readonly int commonFontSize = (int)screenWidth / 80;

        public static readonly int wordFontSize = commonFontSize * 2;

        public static readonly int wpfDPI = 96; // default DPI for WPF

        /// <summary>
        /// Reads the system DPI from a non-public static property of SystemParameters by
        /// reflection, once, when the class is initialised.
        /// </summary>
        public static readonly int winDPI_X = (int)typeof(SystemParameters)
        .GetProperty("DpiX", BindingFlags.NonPublic | BindingFlags.Static)
        .GetValue(null, null);

        public static readonly int winDPI_Y = (int)typeof(SystemParameters)
        .GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static)
        .GetValue(null, null);

        /// <summary>
        /// Scale from device pixels to WPF units: at 144 DPI this is 96/144 = 0.667, so a gaze
        /// point at 150 pixels becomes 100 units.
        /// </summary>
        public static readonly double winToWpf_X = 1.0 * wpfDPI / winDPI_X;

        public static readonly double winToWpf_Y = 1.0 * wpfDPI / winDPI_Y;

        /// <summary>
        /// The inverse scale, from WPF units back to pixels; at 144 DPI it is 1.5.
        /// </summary>
        public static readonly double wpfToWin_X = 1.0 / winToWpf_X;

        public static readonly double wpfToWin_Y = 1.0 / winToWpf_Y;

        public static readonly string fontFamily = "Tahoma";

        public static readonly SolidColorBrush neutralStateColor = new SolidColorBrush(Colors.Black);

        public static readonly SolidColorBrush errorStateColor = new SolidColorBrush(Colors.Red);

        public static readonly SolidColorBrush okStateColor = new SolidColorBrush(Colors.Green);

        public static readonly SolidColorBrush errorStateBkColor = new SolidColorBrush(Colors.Yellow);

        public static readonly SolidColorBrush okStateBkColor = new SolidColorBrush(Colors.LightGray);

        /// <summary>
        /// Relative paths, so config, images and output folders are resolved against the process's
        /// current directory.
        /// </summary>
        public static readonly string configFileName = @"config\config.xml";

        public static readonly string imagesPath = @"img\";

        /// <summary>
        /// Not readonly because changeSubject replaces it with a per-subject folder before any
        /// recording file is created.
        /// </summary>
        public static string experimentPath = @"experiment\";

        /// <summary>
        /// Sample rate and channel count are shared by the capture stream and the wave writer so
        /// the file header matches the captured data.
        /// </summary>
        public static readonly int sampleRate = 16000;

        public static readonly int channels = 1;

        public static readonly int maxStrokes = 10000;

        /// <summary>
        /// Thickness of the drawn stroke lines; drawTouchPoint falls back to 5 if this is zero.
        /// </summary>
        public static readonly int pointWidth = 5;

        public static readonly SolidColorBrush pointColor = Brushes.Black;

        public static readonly SolidColorBrush activeTouchAreaBorderColor = Brushes.Green;

        public static readonly SolidColorBrush pasiveTouchAreaBorderColor = Brushes.Gray;

        /// <summary>
        /// Each lock guards writes to one recording file: a frame is serialized, written and
        /// flushed while its write lock is held.
        /// </summary>
        private static ReaderWriterLockSlim eyeTrackerStreamLock = new ReaderWriterLockSlim();

        private static ReaderWriterLockSlim eegStreamLock = new ReaderWriterLockSlim();

        private static ReaderWriterLockSlim microphoneStreamLock = new ReaderWriterLockSlim();

        private static ReaderWriterLockSlim touchScreenStreamLock = new ReaderWriterLockSlim();

        /// <summary>
        /// The list grows with every stroke and is never cleared, so the strokes of all trials are
        /// kept and a stroke's index is its id; maxStrokes is only the starting capacity.
        /// </summary>
        private List<List<Point>> strokes = new List<List<Point>>(maxStrokes);

        /// <summary>
        /// Maps a touch device id to the index of its current stroke in strokes; an entry is added
        /// on touch down and removed on touch up, so several fingers can draw at once.
        /// </summary>
        private IDictionary<int, int> indexOfStroke = new Dictionary<int, int>();

        private MicrophoneDataStream microphoneDataStream = null;

        private EyeTrackerDataStream eyeTrackerDataStream = null;

        /// <summary>
        /// Frames seen and the running fraction of frames with any non-zero gaze coordinate; both
        /// are reset per recording and judged in stopEyeTrackerRecording.
        /// </summary>
        private int eyeTrackerFramesCount;

        private double eyeTrackerValidFramesRatio;

        private EEGDataStream eegDataStream = null;

        /// <summary>
        /// One writer per device, replaced at each phase start and closed at each stop; the
        /// callbacks test them before writing.
        /// </summary>
        private WaveFileWriter microphoneFile;

        private StreamWriter eyeTrackerFile;

        private StreamWriter touchScreenFile;

        private StreamWriter eegFile;

        /// <summary>
        /// Stays empty until a subject is selected, and while it is empty log writes nothing.
        /// </summary>
        public string experimentMainFileName = "";

        private ExperimentConfig experimentConfig;

        /// <summary>
        /// Index of the current trial in experimentConfig.trials; reset to 0 when a subject is
        /// chosen and advanced only by goNext.
        /// </summary>
        private int experimentCounter;

        /// <summary>
        /// InitializeComponent comes first so root exists, and the config is loaded before the GUI
        /// because the subject list and the progress maximum are filled from it.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            loadConfigData();
            initializeCustomGUIComponents();
        }

        private void loadConfigData()
        {
            // A missing or malformed config file throws here, out of the constructor, before any
            // control is built.
            using (var fileStream = File.OpenRead(configFileName))
            {
                var serializer = new XmlSerializer(typeof(ExperimentConfig));
                experimentConfig = (ExperimentConfig)serializer.Deserialize(fileStream);
            }
            // Trials are loaded before initializeCustomGUIComponents reads trials.Length for the
            // progress bar.
            experimentConfig.loadTrials();
        }

        /// <summary>
        /// Set false by the startup probes; once false, startRecording and stopRecording skip that
        /// device for the rest of the session.
        /// </summary>
        private bool isMicrophoneAvailable = true;
        private bool isTouchScreenAvailable = true;
        private bool isEyeTrackerAvailable = true;
        private bool isEEGAvailable = true;
        /// <summary>
        /// When true, a gaze ellipse is added at startup and each live eye-tracker frame moves it
        /// to the mean of both eyes.
        /// </summary>
        private bool isTesting = false;

        private System.Windows.Shapes.Ellipse eyeTrackerTesting_ellipse;

        /// <summary>
        /// Builds the whole layout in code on the root canvas using the grid cells: status letters
        /// across the top row, image and word on the left, a large touch area on the right (cells 8
        /// to 20 across, 1 to 19 down), and progress along the bottom row. It also hooks the touch,
        /// key and close events and probes each device, turning its letter red and clearing its
        /// flag when the probe fails.
        /// </summary>
        private void initializeCustomGUIComponents()
        {
            this.WindowStyle = WindowStyle.None;
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Top = 0;
            this.Left = 0;
            this.Width = screenWidth;
            this.Height = screenHeight;
            this.TouchDown += onTouchDown;
            this.TouchUp += onTouchUp;
            this.TouchMove += onTouchMove;
            root.Uid = "root";
            Canvas.SetTop(root, 0);
            Canvas.SetLeft(root, 0);
            root.Height = screenHeight;
            root.Width = screenWidth;
            this.KeyDown += onKeyDown;
            this.Closed += onFormClosed;

            // Subjects
            lstSubjects = new ComboBox()
            {
                Uid = "lstSubjects",
                Width = 4 * deltaWidth,
                Height = deltaHeight,
                FontSize = commonFontSize,
                IsEditable = true,
                IsReadOnly = true,
            };
            Canvas.SetLeft(lstSubjects, 0* deltaWidth);
            Canvas.SetTop(lstSubjects, 0* deltaWidth);
            root.Children.Add(lstSubjects);
            // Subject names come from the config; picking one triggers changeSubject, which starts
            // the run.
            foreach (Subject s in experimentConfig.subjects)
            {
                lstSubjects.Items.Add(s.name);
            }
            lstSubjects.SelectionChanged += changeSubject;

            // Microphone
            tbkMicrophoneState = new TextBlock()
            {
                Uid = "tbkMicrophoneState",
                Width = deltaWidth,
                Height = deltaHeight,
                FontSize = wordFontSize,
                Foreground = neutralStateColor,
                FontWeight = FontWeights.Bold,
            };
            tbkMicrophoneState.Text = "MC";
            Canvas.SetLeft(tbkMicrophoneState, 4 * deltaWidth);
            Canvas.SetTop(tbkMicrophoneState, 0  * deltaWidth);
            root.Children.Add(tbkMicrophoneState);
            // test microphone availabilty
            try
            {
                // Any exception from the probe marks the microphone unavailable for the whole
                // session.
                MicrophoneDataStream.testAvailability();
            }
            catch (Exception)
            {
                tbkMicrophoneState.Foreground = errorStateColor;
                isMicrophoneAvailable = false;
            }

            // Touch Screen
            tbkTouchScreenState = new TextBlock()
            {
                Uid = "tbkTouchScreenState",
                Width = deltaWidth,
                Height = deltaHeight,
                FontSize = wordFontSize,
                Foreground = neutralStateColor,
                FontWeight = FontWeights.Bold,
            };
            tbkTouchScreenState.Text = "TS";
            Canvas.SetLeft(tbkTouchScreenState, 5 * deltaWidth);
            Canvas.SetTop(tbkTouchScreenState, 0  * deltaWidth);
            root.Children.Add(tbkTouchScreenState);
            try
            {
                // The touch probe reports failure by throwing, so it shares the catch pattern used
                // for the microphone and eye tracker.
                testTouchScreenAvailability();
            }
            catch (Exception)
            {
                tbkTouchScreenState.Foreground = errorStateColor;
                isTouchScreenAvailable = false;
            }

            // EyeTracker
            tbkEyeTrackerState = new TextBlock()
            {
                Uid = "tbkEyeTrackerState",
                Width = deltaWidth,
                Height = deltaHeight,
                FontSize = wordFontSize,
                Foreground = neutralStateColor,
                FontWeight = FontWeights.Bold,
            };
            tbkEyeTrackerState.Text = "ET";
            Canvas.SetLeft(tbkEyeTrackerState, 6 * deltaWidth);
            Canvas.SetTop(tbkEyeTrackerState, 0 * deltaWidth);
            root.Children.Add(tbkEyeTrackerState);
            try
            {
                EyeTrackerDataStream.testAvailability();
            }
            catch (Exception)
            {
                tbkEyeTrackerState.Foreground = errorStateColor;
                isEyeTrackerAvailable = false;
            }

            // EEG
            tbkEEGState = new TextBlock()
            {
                Uid = "tbkEEGState",
                Width = deltaWidth,
                Height = deltaHeight,
                FontSize = wordFontSize,
                Foreground = neutralStateColor,
                FontWeight = FontWeights.Bold,
            };
            tbkEEGState.Text = "EG";
            Canvas.SetLeft(tbkEEGState, 7 * deltaWidth);
            Canvas.SetTop(tbkEEGState, 0 * deltaWidth);
            root.Children.Add(tbkEEGState);
            // The EEG probe returns a flag instead of throwing, and it blocks here for about four
            // seconds while it samples the stream.
            if (!testEEGAvailability())
            {
                tbkEEGState.Foreground = errorStateColor;
                isEEGAvailable = false;
            }

            // Image
            imgModel = new Image()
            {
                Uid = "imgModel",
                Width = 7 * deltaWidth,
                Height = 16*deltaHeight,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            Canvas.SetLeft(imgModel, 0* deltaWidth);
            Canvas.SetTop(imgModel, 1*deltaHeight);
            root.Children.Add(imgModel);

            // Word
            lbWord = new Label()
            {
                Uid = "lbWord",
                Width = 8 * deltaWidth,
                Height = 2 * deltaHeight,
                Background = Brushes.Aquamarine,
                FontSize = wordFontSize,
                Visibility = Visibility.Hidden,
            };
            Canvas.SetLeft(lbWord, 0* deltaWidth);
            Canvas.SetTop(lbWord, 17* deltaHeight);
            root.Children.Add(lbWord);

            // Progress label
            lbProgress = new Label()
            {
                Uid = "lbProgress",
                Width = deltaWidth,
                Height = deltaHeight,
                FontSize = commonFontSize,
            };
            Canvas.SetLeft(lbProgress, 0* deltaWidth);
            Canvas.SetTop(lbProgress, 19* deltaHeight);
            root.Children.Add(lbProgress);

            // Progress bar
            prgProgress = new ProgressBar()
            {
                Uid = "prgProgress",
                Width = 7 * deltaWidth,
                Height = deltaHeight,
                Maximum = experimentConfig.trials.Length
            };
            Canvas.SetLeft(prgProgress, deltaWidth);
            Canvas.SetTop(prgProgress, 19* deltaHeight);
            root.Children.Add(prgProgress);

            // Touch Area
            rctTouchArea = new Rectangle()
            {
                Uid = "rctTouchArea",
                Stroke = pasiveTouchAreaBorderColor,
                StrokeThickness = touchAreaBorderWidth,
                Height = 18 * deltaHeight,
                Width = 12 * deltaWidth,
            };
            // A shape's stroke is centred on its edge, so shifting by half the thickness (2.5 for
            // 5) lines the inner edge up with the grid.
            Canvas.SetTop(rctTouchArea, 1 * deltaHeight - touchAreaBorderWidth / 2);
            Canvas.SetLeft(rctTouchArea, 8 * deltaWidth - touchAreaBorderWidth / 2);
            root.Children.Add(rctTouchArea);

            // In testing mode the ellipse is added last, so it is drawn above the other controls.
            if (isTesting)
            {
                // EyeTracker testing ellipse
                eyeTrackerTesting_ellipse = new System.Windows.Shapes.Ellipse();
                eyeTrackerTesting_ellipse.Width = 150;
                eyeTrackerTesting_ellipse.Height = 150;
                eyeTrackerTesting_ellipse.Stroke = Brushes.Black;
                eyeTrackerTesting_ellipse.Fill = Brushes.LightGray;
                root.Children.Add(eyeTrackerTesting_ellipse);
            }
        }

        /// <summary>
        /// Reflects each listed control across the vertical centre line using newLeft = screenWidth
        /// - left - width; on a 1920-wide screen the touch area at 765.5 with width 1152 moves to
        /// 2.5. Applying it twice restores the layout, and recorded touch positions stay relative
        /// to the area because they are computed from its current left edge.
        /// </summary>
        private void mirrorGUI()
        {
            Canvas.SetLeft(lstSubjects, screenWidth - Canvas.GetLeft(lstSubjects) - lstSubjects.Width);
            Canvas.SetLeft(tbkMicrophoneState, screenWidth - Canvas.GetLeft(tbkMicrophoneState) - tbkMicrophoneState.Width);
            Canvas.SetLeft(tbkEEGState, screenWidth - Canvas.GetLeft(tbkEEGState) - tbkEEGState.Width);
            Canvas.SetLeft(tbkTouchScreenState, screenWidth - Canvas.GetLeft(tbkTouchScreenState) - tbkTouchScreenState.Width);
            Canvas.SetLeft(tbkEyeTrackerState, screenWidth - Canvas.GetLeft(tbkEyeTrackerState) - tbkEyeTrackerState.Width);
            Canvas.SetLeft(imgModel, screenWidth - Canvas.GetLeft(imgModel) - imgModel.Width);
            Canvas.SetLeft(rctTouchArea, screenWidth - Canvas.GetLeft(rctTouchArea) - rctTouchArea.Width);
            Canvas.SetLeft(lbWord, screenWidth - Canvas.GetLeft(lbWord) - lbWord.Width);
            Canvas.SetLeft(lbProgress, screenWidth - Canvas.GetLeft(lbProgress) - lbProgress.Width);
            Canvas.SetLeft(prgProgress, screenWidth - Canvas.GetLeft(prgProgress) - prgProgress.Width);
        }

        /// <summary>
        /// Fixes the subject for the session by disabling the list, then creates a folder named
        /// after the subject and the current millisecond time. experimentMainFileName must be set
        /// before the log calls, since log writes nothing while it is empty. The first entries are
        /// the layout of the root and of every child, written raw because the action is empty.
        /// </summary>
        private void changeSubject(object sender, SelectionChangedEventArgs args)
        {
            lstSubjects.IsEnabled = false;
            experimentCounter = 0;
            string name = lstSubjects.SelectedItem.ToString() + " - " + ExperimentConfig.getMsDateTime();
            experimentPath = @"experiment\" + name + @"\";
            Directory.CreateDirectory(experimentPath);
            experimentMainFileName = "_" + name + ".xml";
            // GUI object layout of the main window
            log("", ExperimentConfig.convertObjectToXML(GuiObjectLayout.getGuiObjectLayoutForUIElement(root)));
            // GUI object layout of the others UI components
            foreach (UIElement component in root.Children)
            {
                log("", ExperimentConfig.convertObjectToXML(GuiObjectLayout.getGuiObjectLayoutForUIElement(component)));
            }
            // keep track of the subject in log file
            log("select subject", lstSubjects.SelectedItem.ToString());
        }

        /// <summary>
        /// E and M work at any time; Right and Down are ignored until a subject is selected,
        /// because file names and the log need the selection.
        /// </summary>
        private void onKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.E)
            {
                startEyeTrackerTesting();
            }

            if (args.Key == Key.M)
            {
                mirrorGUI();
            }

            // if at least a subject was selected
            if (lstSubjects.SelectedIndex > -1)
            {
                // if right key, then go to next
                if (args.Key == Key.Right)
                {
                    goNext();
                }
                // else if down key, repeat
                else if (args.Key == Key.Down)
                {
                    repeat();
                }
            }
        }

        /// <summary>
        /// Closes any open recording files before the final log entry.
        /// </summary>
        private void onFormClosed(object sender, EventArgs args)
        {
            stopRecording();
            log("stop app", "");
        }

        /// <summary>
        /// Steps the current trial through its states, and each call first closes whatever the
        /// previous phase opened. Trace: a trial in EXPLANATORY shows the explanation and becomes
        /// ACTIVE; the next Right runs the active phase and marks it FINISHED; the next Right
        /// advances the counter and recurses, so the following trial's explanation starts. The
        /// nested call stops again and finds the streams already released. Once the counter equals
        /// trials.Length, later calls only stop recording.
        /// </summary>
        private void goNext()
        {
            // turn off recording
            stopRecording();
            // check if we did not go past the last trial
            if (experimentCounter < experimentConfig.trials.Length)
            {
                prgProgress.Value = experimentCounter + 1;
                lbProgress.Content = (experimentCounter + 1) + "/" + experimentConfig.trials.Length;
                Trial trial = experimentConfig.trials[experimentCounter];
                // EXPLANATION phase
                if (trial.state == Trial.EXPLANATORY)
                {
                   // excute EXPLANATION
                   runExplanationPhase();
                   // mark that EXPLANATION already happened
                   trial.state = Trial.ACTIVE;
                }
                // ACTIVE phase
                else if (trial.state == Trial.ACTIVE)
                {
                    // execute ACTIVE
                    runActivePhase();
                    // mark that ACTIVE already happened
                    trial.state = Trial.FINISHED;
                }
                // FINISHED phase
                else if (trial.state == Trial.FINISHED)
                {
                    // go to next trial
                    experimentCounter++;
                    goNext();
                }
            }
        }

        /// <summary>
        /// Only a FINISHED trial can be repeated, so Down during an explanation or an active phase
        /// does nothing, and a repeat runs only the active phase, never the explanation again. The
        /// raised repetitionCounter goes into the file names of the repeated phase.
        /// </summary>
        private void repeat()
        {
            // check if we did not go to the last trial
            if (experimentCounter < experimentConfig.trials.Length)
            {
                Trial trial = experimentConfig.trials[experimentCounter];
                // if the trial was finished
                if (trial.state == Trial.FINISHED)
                {
                    // mark the trial to be active
                    trial.state = Trial.ACTIVE;
                    // increase repetition counter
                    trial.repetitionCounter++;
                    // call goNext(), so the Active phase was called again
                    goNext();
                }
            }
        }

        /// <summary>
        /// Shows the trial's image and word and starts every available device except the touch
        /// screen, which startRecording skips because the state is still EXPLANATORY.
        /// </summary>
        private void runExplanationPhase()
        {
            Trial trial = experimentConfig.trials[experimentCounter];
            // change image
            BitmapImage bitMapImg = new BitmapImage(new Uri(imagesPath + trial.condition.image, UriKind.Relative));
            imgModel.Source = bitMapImg;
            lbWord.Content = trial.condition.word;
            // set image, on
            imgModel.Visibility = Visibility.Visible;
            // set label, on
            lbWord.Visibility = Visibility.Visible;
            // start record
            startRecording();
        }

        /// <summary>
        /// Hides the image and word; the state is already ACTIVE here, so startRecording also opens
        /// the touch-stroke file.
        /// </summary>
        private void runActivePhase()
        {
            // set image, off
            imgModel.Visibility = Visibility.Hidden;
            // set label, off
            lbWord.Visibility = Visibility.Hidden;
            // start record
            startRecording();
        }

        /// <summary>
        /// The log entry comes first and records the base file name of the phase. Each started
        /// device's letter turns green with a yellow background, and the first data frame from that
        /// device turns the background light gray; the eye tracker's background is set only when it
        /// stops, from its signal quality.
        /// </summary>
        private void startRecording()
        {
            log("start recording", getCurrentFileName(""));
            // Microphone
            if (isMicrophoneAvailable)
            {
                tbkMicrophoneState.Foreground = okStateColor;
                tbkMicrophoneState.Background = errorStateBkColor;
                startMicrophoneRecording();
            }
            // EyeTracker
            if (isEyeTrackerAvailable)
            {
                tbkEyeTrackerState.Foreground = okStateColor;
                startEyeTrackerRecording();
            }
            // EEG
            if (isEEGAvailable)
            {
                tbkEEGState.Foreground = okStateColor;
                tbkEEGState.Background = errorStateBkColor;
                startEEGRecording();
            }
            // TouchScreen
            if (isTouchScreenAvailable && experimentConfig.trials[experimentCounter].state == Trial.ACTIVE)
            {
                tbkTouchScreenState.Foreground = okStateColor;
                tbkTouchScreenState.Background = errorStateBkColor;
                startTouchScreenRecording();
            }
        }

        /// <summary>
        /// Only foregrounds are reset, so backgrounds keep showing whether each device delivered
        /// data in the last phase.
        /// </summary>
        private void stopRecording()
        {
            log("stop recording", "");
            // Microphone
            if (isMicrophoneAvailable)
            {
                tbkMicrophoneState.Foreground = neutralStateColor;
                stopMicrophoneRecording();
            }
            // EyeTracker
            if (isEyeTrackerAvailable)
            {
                tbkEyeTrackerState.Foreground = neutralStateColor;
                stopEyeTrackerRecording();
            }
            // EEG
            if (isEEGAvailable)
            {
                tbkEEGState.Foreground = neutralStateColor;
                stopEEGRecording();
            }
            // TouchScreen
            if (isTouchScreenAvailable)
            {
                tbkTouchScreenState.Foreground = neutralStateColor;
                stopTouchScreenRecording();
            }
        }

        // #############################################################################

        private TextBlock tbkMicrophoneState;

        /// <summary>
        /// Status letters share one colour scheme: black foreground when idle, green when
        /// recording, red when a probe or start failed; yellow background while waiting for data,
        /// light gray once data has arrived.
        /// </summary>
        private TextBlock tbkTouchScreenState;

        private TextBlock tbkEyeTrackerState;

        private TextBlock tbkEEGState;

        private ComboBox lstSubjects;

        private Image imgModel;

        private Rectangle rctTouchArea;

        private Label lbWord;

        private Label lbProgress;

        private ProgressBar prgProgress;

        /// <summary>
        /// Looks for any tablet device of touch type and throws when none is found, so the caller's
        /// catch marks the touch screen unavailable.
        /// </summary>
        void testTouchScreenAvailability()
        {
            bool available = false;
            foreach (TabletDevice tabletDevice in Tablet.TabletDevices)
            {
                if (tabletDevice.Type == TabletDeviceType.Touch)
                {
                    available = true;
                    break;
                }
            }
            if (!available) throw new Exception("No touch screen available");
        }
        
        /// <summary>
        /// A green border signals that strokes are being saved; the file lives only for this active
        /// phase.
        /// </summary>
        private void startTouchScreenRecording()
        {
            rctTouchArea.Stroke = activeTouchAreaBorderColor;
            touchScreenFile = new StreamWriter(experimentPath + getCurrentFileName("gesture") + ".xml");
        }

        /// <summary>
        /// Strokes are cleared from the screen only when a stroke file was actually open.
        /// </summary>
        private void stopTouchScreenRecording()
        {
            rctTouchArea.Stroke = pasiveTouchAreaBorderColor;
            if (isFileEnableForWriting(touchScreenFile))
            {
                touchScreenFile.Close();
                // remove drawed points
                int children = root.Children.Count;
                // Walks backwards so removing a line does not shift the children that have not
                // been checked yet; every Line child of root is a drawn stroke segment.
                for (int i = children - 1; i >= 0; i--)
                {
                    if (root.Children[i].GetType().Name.Equals("Line"))
                    {
                        root.Children.Remove(root.Children[i]);
                    }
                }
            }
        }

        // ####################################################################################################
        // http://social.technet.microsoft.com/wiki/contents/articles/11627.window-dpi-settings-with-wpf.aspx#WPF_and_Windows
        // http://stackoverflow.com/questions/2355265/how-to-get-windows-physical-dpi-on-wpf

        private void onTouchDown(object sender, TouchEventArgs args)
        {
            // Every touch starts a new stroke, even outside recording; its index is the current
            // list length, and its first point is stored immediately so onTouchMove and
            // drawTouchPoint always have a previous point.
            int strokeIndex = strokes.Count;
            indexOfStroke[args.TouchDevice.Id] = strokeIndex;
            strokes.Add(new List<Point>());
            addTouchScreenDataFrameToStroke(args.GetTouchPoint(this), strokeIndex,ExperimentConfig.getMsDateTime());
        }

        private void onTouchUp(object sender, TouchEventArgs args)
        {
            // Writes the finished stroke if a stroke file is open, then drops the device mapping
            // so the same id starts a new stroke next time.
            saveStroke(indexOfStroke[args.TouchDevice.Id]);
            indexOfStroke.Remove(args.TouchDevice.Id);
        }

        /// <summary>
        /// Points after touch down are stored and drawn only while a stroke file is open.
        /// </summary>
        private void onTouchMove(object sender, TouchEventArgs args)
        {
            if (isFileEnableForWriting(touchScreenFile))
            {
                int id = args.TouchDevice.Id;
                int strokeIndex = indexOfStroke[id];
                // if by any chance intermediate touches were missing, then intermediate times are estimated
                TouchPointCollection ipoints = args.GetIntermediateTouchPoints(this);
                // Intermediate points get evenly spaced times between the stroke's last stored
                // time and now: last 1000 ms, now 1040 ms and 3 intermediate points give a step of
                // 10, so 1010, 1020 and 1030.
                double timestamp = strokes[strokeIndex].Last().T;
                double timestampNow = ExperimentConfig.getMsDateTime();
                double timeinterval = timestampNow - timestamp;
                double stepinterval = timeinterval / (ipoints.Count + 1);
                foreach (TouchPoint tp in ipoints)
                {
                    // Each point is drawn before it is stored, because drawTouchPoint draws from
                    // the stroke's last stored point to the new one.
                    drawTouchPoint(tp, strokeIndex);
                    timestamp += stepinterval;
                    addTouchScreenDataFrameToStroke(tp, strokeIndex, (long)timestamp);
                }
                // draw latest touch
                drawTouchPoint(args.GetTouchPoint(this), strokeIndex);
                // save latest touch
                addTouchScreenDataFrameToStroke(args.GetTouchPoint(this), strokeIndex, ExperimentConfig.getMsDateTime());
            }
        }

        /// <summary>
        /// Stores a point in touch-area coordinates, measured from the inner corner of the border:
        /// with the area's left at 765.5 and a 5 border, a touch at X 1000 is saved as 229.5. The
        /// contact's bounding size is saved too, and every value is rounded to two decimals.
        /// </summary>
        private void addTouchScreenDataFrameToStroke(TouchPoint tp, int strokeIndex, long timestamp)
        {
            // Note that WPF provides device-independent measurements whose values are set by the system DPI setting 
            // If the DPI is 120, then 60 pixels would be converted to 50 WPF device-independent coordinates.
            double left = Canvas.GetLeft(rctTouchArea) + touchAreaBorderWidth;
            double top = Canvas.GetTop(rctTouchArea) + touchAreaBorderWidth;
            strokes[strokeIndex].Add(new Point(timestamp,
                Math.Round(tp.Position.X - left,2),
                Math.Round(tp.Position.Y - top,2),
                Math.Round(tp.Bounds.Width,2),
                Math.Round(tp.Bounds.Height,2)));
            // Any stored point, even outside recording, turns the touch-screen background to its
            // data-arrived colour.
            tbkTouchScreenState.Background = okStateBkColor;
        }

        /// <summary>
        /// Adds the area offset back onto the stored previous point, so the drawn segment runs in
        /// window coordinates from that point to the new touch position.
        /// </summary>
        private void drawTouchPoint(TouchPoint p, int strokeIndex)
        {
            // Note that WPF provides device-independent measurements whose values are set by the system DPI setting 
            // If the DPI is 120, then 60 pixels would be converted to 50 WPF device-independent coordinates.
            double left = Canvas.GetLeft(rctTouchArea) + touchAreaBorderWidth;
            double top = Canvas.GetTop(rctTouchArea) + touchAreaBorderWidth;
            Line ln = new Line();
            ln.Stroke = pointColor;
            ln.StrokeThickness = pointWidth==0?5:pointWidth;
            ln.X1 = strokes[strokeIndex].Last().X + left;
            ln.X2 = p.Position.X;
            ln.Y1 = strokes[strokeIndex].Last().Y + top;
            ln.Y2 = p.Position.Y;
            root.Children.Add(ln);
        }

        /// <summary>
        /// Wraps a stroke's points in a Stroke element whose id is its global index; since strokes
        /// is never cleared and counts touches made outside recording too, ids keep rising over the
        /// session and can skip numbers within a file. Without an open file the stroke is kept in
        /// memory only.
        /// </summary>
        private void saveStroke(int strokeIndex)
        {
            if (isFileEnableForWriting(touchScreenFile))
            {
                touchScreenStreamLock.EnterWriteLock();
                touchScreenFile.WriteLine("<Stroke id=\"" + strokeIndex + "\">");
                strokes[strokeIndex].ForEach(touchScreenDataFrame => touchScreenFile.WriteLine(ExperimentConfig.convertObjectToXML(touchScreenDataFrame)));
                touchScreenFile.WriteLine("</Stroke>");
                touchScreenFile.Flush();
                touchScreenStreamLock.ExitWriteLock();
            }
            else
            {
                Console.WriteLine("gesture");
            }
        }

        // #####################################################################################################

        private void startMicrophoneRecording()
        {
            // Microphone Data Stream
            try
            {
                // The capture stream opens before the wave file is created. Any failure is logged
                // and turns the letter red for this phase only, since isMicrophoneAvailable stays
                // true and the next phase tries again.
                microphoneDataStream = new MicrophoneDataStream(onMicrophoneData, sampleRate, channels);
                microphoneDataStream.Open();
                microphoneFile = new WaveFileWriter(experimentPath + getCurrentFileName("audio") + ".wav", new WaveFormat(sampleRate, channels));
            }
            catch (Exception e)
            {
                log("error", e.Message);
                tbkMicrophoneState.Foreground = errorStateColor;
            }
        }

        /// <summary>
        /// Writes the frame's byte slice from its offset and flushes after every frame, so the wave
        /// file is current up to the last captured buffer.
        /// </summary>
        private void onMicrophoneData(MicrophoneDataFrame audioDataFrame)
        {
            if (microphoneFile != null && microphoneFile.CanWrite)
            {
                microphoneStreamLock.EnterWriteLock();
                microphoneFile.Write(audioDataFrame.data, audioDataFrame.offset, audioDataFrame.count);
                tbkMicrophoneState.Background = okStateBkColor;
                microphoneFile.Flush();
                microphoneStreamLock.ExitWriteLock();
            }
            else
            {
                Console.WriteLine("audio");
            }
            
        }

        /// <summary>
        /// The stream is closed and nulled before the file is closed, so no new frames are
        /// delivered and a second stop call does nothing.
        /// </summary>
        private void stopMicrophoneRecording()
        {
            if (microphoneDataStream != null)
            {
                microphoneDataStream.Close();
                microphoneDataStream = null;
                if (microphoneFile != null)
                {
                    microphoneFile.Close();
                }
            }
        }

        /// <summary>
        /// Starting the count at 0 makes the first frame set the ratio to exactly its own validity,
        /// because (1 * 0 + v) / 1 = v.
        /// </summary>
        private void startEyeTrackerRecording()
        {
            // EyeTracker Data Stream
            try
            {
                eyeTrackerFramesCount = 0;
                eyeTrackerValidFramesRatio = 1;
                eyeTrackerDataStream = new EyeTrackerDataStream(onEyeTrackerData, onEyeTrackerFixationData);
                eyeTrackerDataStream.Open();
                eyeTrackerFile = new StreamWriter(experimentPath + getCurrentFileName("eyeTracker") + ".xml");
            }
            catch (Exception e)
            {
                log("error", e.Message);
                tbkEyeTrackerState.Foreground = errorStateColor;
            }
        }

        private void onEyeTrackerData(EyeTrackerDataFrame eyeTrackerDataFrame)
        {
            try
            {
                if (isFileEnableForWriting(eyeTrackerFile))
                {
                    eyeTrackerStreamLock.EnterWriteLock();
                    // convert eyeTracker pixels (based on even DPI) to wpf device-independent units
                    eyeTrackerDataFrame.left_gaze_x *= winToWpf_X;
                    eyeTrackerDataFrame.left_gaze_y *= winToWpf_Y;
                    eyeTrackerDataFrame.right_gaze_x *= winToWpf_X;
                    eyeTrackerDataFrame.right_gaze_y *= winToWpf_Y;

                    // tbkEyeTrackerState background component to represent the quality of the signal
                    int isValidFrame;
                    // A frame counts as invalid only when all four gaze coordinates are zero; any
                    // single non-zero value makes it valid.
                    if (eyeTrackerDataFrame.left_gaze_x == 0 && eyeTrackerDataFrame.left_gaze_y == 0 && eyeTrackerDataFrame.right_gaze_x == 0 && eyeTrackerDataFrame.right_gaze_y == 0)
                    {
                        isValidFrame = 0; //red
                    }
                    else
                    {
                        isValidFrame = 1; //green
                    }
                    // calculate moving average
                    eyeTrackerValidFramesRatio = (eyeTrackerValidFramesRatio * eyeTrackerFramesCount + isValidFrame) / (eyeTrackerFramesCount + 1);
                    eyeTrackerFramesCount++;

                    eyeTrackerFile.WriteLine(ExperimentConfig.convertObjectToXML(eyeTrackerDataFrame));
                    eyeTrackerFile.Flush();
                    // The lock is released before the dispatcher call, so waiting on the UI thread
                    // never holds up other writers to the file.
                    eyeTrackerStreamLock.ExitWriteLock();

                    // for testing purposes
                    if (isTesting)
                    {
                        // sync access to UI thread
                        Application.Current.Dispatcher.Invoke(
                        new Action(() =>
                        {
                            eyeTrackerTesting_ellipse.SetValue(Canvas.LeftProperty, (eyeTrackerDataFrame.left_gaze_x + eyeTrackerDataFrame.right_gaze_x) / 2 - eyeTrackerTesting_ellipse.Width / 2);
                            eyeTrackerTesting_ellipse.SetValue(Canvas.TopProperty, (eyeTrackerDataFrame.left_gaze_y + eyeTrackerDataFrame.right_gaze_y) / 2 - eyeTrackerTesting_ellipse.Height / 2);
                        }
                        ));
                    }
                }
                else
                {
                    Console.WriteLine("eye tracker");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                log("error", e.Message);
            }
        }

        /// <summary>
        /// Fixation frames go to the same file as gaze frames, interleaved by arrival; the replay
        /// later separates them by type.
        /// </summary>
        private void onEyeTrackerFixationData(EyeTrackerFixationDataFrame eyeTrakerFixationDataFrame)
        {
            try
            {
                if (isFileEnableForWriting(eyeTrackerFile))
                {
                    eyeTrackerStreamLock.EnterWriteLock();
                    // DO NOT convert eyeTracker pixels (based on even DPI) to wpf device-independent units
                    // Fixation Point has no space information
                    eyeTrackerFile.WriteLine(ExperimentConfig.convertObjectToXML(eyeTrakerFixationDataFrame));
                    eyeTrackerFile.Flush();
                    eyeTrackerStreamLock.ExitWriteLock();
                }
                else
                {
                    Console.WriteLine("eye tracker fixation data");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                log("error", e.Message);
            }
        }

        /// <summary>
        /// The 100 ms pause between closing the stream and closing the file gives a frame callback
        /// still writing that time to finish. An empty file or fewer than half valid frames turns
        /// the background yellow, otherwise light gray; for example 40 valid frames out of 100
        /// gives 0.4 and a yellow background.
        /// </summary>
        private void stopEyeTrackerRecording()
        {
            if (eyeTrackerDataStream != null)
            {
                eyeTrackerDataStream.Close();
                eyeTrackerDataStream = null;
                Thread.Sleep(100);
                if (eyeTrackerFile != null)
                {
                    // Length counts bytes already written to the file, and every frame is flushed,
                    // so zero here means no frame was written in this phase.
                    if (eyeTrackerFile.BaseStream.Length == 0 || eyeTrackerValidFramesRatio < 0.50)
                    {
                        this.Dispatcher.Invoke(
                        new Action(() =>
                            {
                                tbkEyeTrackerState.Background = errorStateBkColor;
                            }
                        ));
                    }
                    else
                    {
                        this.Dispatcher.Invoke(
                        new Action(() =>
                            {
                                tbkEyeTrackerState.Background = okStateBkColor;
                            }
                        ));
                    }
                    eyeTrackerFile.Close();
                }
            }
        }

        /// <summary>
        /// Replays a saved eye-tracker file as a moving ellipse, starting with a fresh ellipse each
        /// time. Each line is parsed on its own as one XML object, matching how the recorder writes
        /// one object per line; gaze frames and fixations with a positive duration are kept.
        /// </summary>
        private void startEyeTrackerTesting()
        {
            // A replay still running is stopped and its ellipse removed before a new one starts.
            if (eyeTrackerTesting_timer != null)
            {
                eyeTrackerTesting_timer.Stop();
                root.Children.Remove(eyeTrackerTesting_ellipse);
            }
            eyeTrackerTesting_ellipse = new System.Windows.Shapes.Ellipse();
            eyeTrackerTesting_ellipse.Width = 150;
            eyeTrackerTesting_ellipse.Height = 150;
            root.Children.Add(eyeTrackerTesting_ellipse);
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Filter = "Cursor Files|*.xml";
            dlg.Title = "Select an EyeTracker data XML file";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                eyeTrackerTesting_list = new List<EyeTrackerDataFrame>();
                eyeTrackerTesting_counter = 0;
                eyeTrackerTesting_listFixation = new List<EyeTrackerFixationDataFrame>();
                eyeTrackerTesting_counterFixation = 0;
                string[] fileLines = System.IO.File.ReadAllLines(dlg.FileName);
                int lineCount = fileLines.Count();
                for (int i = 0; i < lineCount; i++)
                {
                    object objectTemp = ExperimentConfig.convertXMLToObject("MotorSkill", fileLines[i]);
                    if (objectTemp.GetType().Name.Equals("EyeTrackerDataFrame"))
                    {
                        eyeTrackerTesting_list.Add((EyeTrackerDataFrame)objectTemp);
                    }
                    if (objectTemp.GetType().Name.Equals("EyeTrackerFixationDataFrame"))
                    {
                        if (((EyeTrackerFixationDataFrame)objectTemp).duration > 0)
                        {
                            eyeTrackerTesting_listFixation.Add((EyeTrackerFixationDataFrame)objectTemp);
                        }
                    }
                }
                //http://www.codeproject.com/Articles/28436/Using-WPF-DispatcherTimer-as-animation
                eyeTrackerTesting_timer = new DispatcherTimer();
                // The first tick comes after 10 ms; every tick after that is spaced by the gap
                // between recorded timestamps, so the replay runs at the recorded pace.
                eyeTrackerTesting_timer.Interval = TimeSpan.FromMilliseconds(10);
                eyeTrackerTesting_timer.Tick += eyeTrackerTesting_timer_Tick;
                eyeTrackerTesting_timer.Start();
            }
        }

        /// <summary>
        /// Stays null until the first replay; a non-null timer means an earlier replay may still be
        /// running.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer eyeTrackerTesting_timer;

        /// <summary>
        /// Index of the gaze frame shown on the next tick.
        /// </summary>
        private int eyeTrackerTesting_counter;

        private List<EyeTrackerDataFrame> eyeTrackerTesting_list;

        /// <summary>
        /// Index of the last matched fixation; searches resume from here instead of the start of
        /// the list.
        /// </summary>
        private int eyeTrackerTesting_counterFixation;

        private List<EyeTrackerFixationDataFrame> eyeTrackerTesting_listFixation;

        /// <summary>
        /// Centres the ellipse on the mean of both eyes for the current frame and sets the next
        /// interval to the gap before the following frame: timestamps 5000 and 5016 give 16 ms.
        /// Each tick needs a following frame to time the next interval, so playback stops and the
        /// ellipse is removed once the counter reaches the last index.
        /// </summary>
        private void eyeTrackerTesting_timer_Tick(object sender, EventArgs e)
        {
            int listCount = eyeTrackerTesting_list.Count();
            int listFixationCount = eyeTrackerTesting_listFixation.Count();
            if (listCount > eyeTrackerTesting_counter + 1)
            {
                bool found = false;
                EyeTrackerDataFrame e1 = eyeTrackerTesting_list.ElementAt(eyeTrackerTesting_counter);
                EyeTrackerDataFrame e2 = eyeTrackerTesting_list.ElementAt(eyeTrackerTesting_counter + 1);
                eyeTrackerTesting_ellipse.SetValue(Canvas.LeftProperty, (e1.left_gaze_x + e1.right_gaze_x) / 2 - eyeTrackerTesting_ellipse.Width / 2);
                eyeTrackerTesting_ellipse.SetValue(Canvas.TopProperty, (e1.left_gaze_y + e1.right_gaze_y) / 2 - eyeTrackerTesting_ellipse.Height / 2);
                eyeTrackerTesting_timer.Interval = TimeSpan.FromMilliseconds(e2.timestamp - e1.timestamp);
                eyeTrackerTesting_counter++;
                //http://msdn.microsoft.com/en-us/library/system.windows.media.colors(v=vs.110).aspx
                for (int i = eyeTrackerTesting_counterFixation; i < listFixationCount; i++)
                {
                    EyeTrackerFixationDataFrame etfdf = eyeTrackerTesting_listFixation.ElementAt(i);
                    // A fixation's timestamp marks its end, so it covers timestamp - duration to
                    // timestamp: a fixation at 7000 lasting 200 covers 6800 to 7000, and a gaze
                    // frame at 6900 inside it turns the ellipse red.
                    if ((e1.timestamp >= etfdf.timestamp - etfdf.duration) && (e1.timestamp <= etfdf.timestamp))
                    {
                        found = true;
                        eyeTrackerTesting_counterFixation = i;
                        break;
                    }
                }
                if (found)
                {
                    eyeTrackerTesting_ellipse.Stroke = Brushes.Red;
                    eyeTrackerTesting_ellipse.Fill = Brushes.LightSalmon;
                }
                else
                {
                    eyeTrackerTesting_ellipse.Stroke = Brushes.Black;
                    eyeTrackerTesting_ellipse.Fill = Brushes.LightGray;
                }
            }
            else
            {
                eyeTrackerTesting_timer.Stop();
                root.Children.Remove(eyeTrackerTesting_ellipse);
            }
        }

        // #####################################################################################################

        private bool testEEGAvailability()
        {
            if (!File.Exists("edk.dll"))
            {
                Console.WriteLine("__________ Failure: no EDK dll found");
                log("error", "Failure: no EDK dll found!");
                return false;
            }

            // Read data from stream for 4 seconds
            try
            {
                eegDataStream = new EEGDataStream(onEEGRawData, onEEGEmoData);
                eegDataStream.Open();
                Thread.Sleep(4000);
                // Closing only stops the polling, so the counters can still be read below.
                eegDataStream.Close();
                // The limits are strict: 26 consecutive invalid users or null packs fail the
                // probe, while 25 still pass.
                if (eegDataStream.GetContinousInvalidUserCounter() > 25)
                {
                    this.log("error", "Failure: userID was invalid more than 25 times in a row; something is wrong with the handset access subsystem!");
                    return false;
                }
                if (eegDataStream.GetContinousNullDataPacksCounter() > 25)
                {
                    this.log("error", "Failure: data packs were null more than 25 times in a row; something is wrong with the handset pooling!");
                    return false;
                }
            }
            catch (Exception e)
            {
                this.log("error", e.Message);
                return false;
            }
            return true;
        }

        private void startEEGRecording()
        {
            // # # # # # # # # # # # # # # # # #
            // EEG Data Stream
            try
            {
                // A new stream is created for every phase, with the same callbacks as the probe; a
                // failure is logged and turns the letter red for this phase only.
                eegDataStream = new EEGDataStream(onEEGRawData, onEEGEmoData);
                eegDataStream.Open();
                eegFile = new StreamWriter(experimentPath + getCurrentFileName("EEG") + ".xml");
            }
            catch (Exception e)
            {
                log("error", e.Message);
                tbkEEGState.Foreground = errorStateColor;
            }
            // # # # # # # # # # # # # # # # # #
        }

        /// <summary>
        /// Raw and emotion frames share one file and one lock; the background update runs after the
        /// lock is released and waits for the UI thread.
        /// </summary>
        private void onEEGRawData(EEGRawDataFrame eegRawDataFrame)
        {
            if (isFileEnableForWriting(eegFile))
            {
                eegStreamLock.EnterWriteLock();
                eegFile.WriteLine(ExperimentConfig.convertObjectToXML(eegRawDataFrame));
                eegFile.Flush();
                eegStreamLock.ExitWriteLock();

                this.Dispatcher.Invoke(
                new Action(() =>
                    {
                        tbkEEGState.Background = okStateBkColor;
                    }
                ));
            }
            else
            {
                Console.WriteLine("EEG Raw");
            }
        }

        /// <summary>
        /// Emotion frames are written without a UI update, so only raw frames turn the EEG
        /// background light gray.
        /// </summary>
        private void onEEGEmoData(EEGEmoDataFrame eegEmoDataFrame)
        {
            if (isFileEnableForWriting(eegFile))
            {
                eegStreamLock.EnterWriteLock();
                eegFile.WriteLine(ExperimentConfig.convertObjectToXML(eegEmoDataFrame));
                eegFile.Flush();
                eegStreamLock.ExitWriteLock();
            }
            else
            {
                Console.WriteLine("EEG Emo");
            }
        }

        /// <summary>
        /// Same order as the other stops: the stream is closed and nulled first, then the file, so
        /// a repeated stop does nothing.
        /// </summary>
        private void stopEEGRecording()
        {
            if (eegDataStream != null)
            {
                eegDataStream.Close();
                eegDataStream = null;
                if (eegFile != null)
                {
                    eegFile.Close();
                }
            }
        }

        /// <summary>
        /// Needs a selected subject and a valid trial index, both guaranteed by the key gating. The
        /// name joins subject, trial index, condition, trial number in condition, state, repetition
        /// count, device and the current millisecond time with " - ", for example "S01 - 3 - C1 - 2
        /// - &lt;state&gt; - 0 - audio - &lt;ms&gt;". An empty device gives the base name used in
        /// the log.
        /// </summary>
        public string getCurrentFileName(string device)
        {
            Trial trial = experimentConfig.trials[experimentCounter];
            string name = lstSubjects.SelectedItem.ToString() + " - ";
            name = name + experimentCounter + " - ";
            name = name + trial.condition.name + " - ";
            name = name + trial.trialNumberInCondition + " - ";
            name = name + trial.state + " - ";
            name = name + trial.repetitionCounter + " - ";
            name = name + device + " - ";
            name = name + ExperimentConfig.getMsDateTime();
            return name;
        }

        /// <summary>
        /// An empty action appends the value as it stands, which is how the layout XML is written;
        /// any other action is wrapped in a Log object with the current millisecond time. Each
        /// entry starts with a newline, so the file holds one XML object per line.
        /// </summary>
        public void log(string action, string value)
        {
            if (experimentMainFileName.Length > 0)
            {
                if (action != "")
                {
                    File.AppendAllText(experimentPath + experimentMainFileName, Environment.NewLine + ExperimentConfig.convertObjectToXML(new Log(action, value, ExperimentConfig.getMsDateTime())));
                }
                else
                {
                    File.AppendAllText(experimentPath + experimentMainFileName, Environment.NewLine + value);
                }

            }
        }

        /// <summary>
        /// A writer that was never created or has been closed fails this test, which is how the
        /// callbacks and the stop methods tell an open recording from a finished one.
        /// </summary>
        public bool isFileEnableForWriting(StreamWriter file)
        {
            return ((file != null) && (file.BaseStream != null) && file.BaseStream.CanWrite);
        }
    }
}
