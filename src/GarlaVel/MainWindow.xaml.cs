/*
 * Bridges an operator console window, a serial-port generator driver and a VGI service. Button
 * clicks and incoming VGI commands both edit the shared Generator object and then call the
 * UpdateGen* helpers to transmit the change. A 20 ms dispatcher timer drains event flags raised by
 * the generator, mirrors its state into the view model, and reports it back to VGI through the
 * VGINotify* methods. The WaitingForGenReply flag makes the guarded helpers skip while another
 * generator request runs. Loaded must succeed first: it opens the port, creates the VGI service,
 * registers the callback and starts the timers. Closing powers the generator off, closes the port
 * and destroys the service.
 */
using NLog;
using summit;
using System;
using System.IO;
using System.Media;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Xml;
using BraroRio;
using static BraroRio.Protocol_VGI;

namespace GarlaVel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Width of the console strip in device-independent pixels. The window is pinned to the
        /// screen's left edge at this width, and VGINotifyGUIInfo asks the VGI GUI to start at this
        /// x offset and fill the rest of the screen.
        /// </summary>
        private static double CONSOLE_WINDOW_WIDTH = 480;
        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared generator state and driver. UI handlers and the VGI callback both write its
        /// technique, receptor and AEC fields first, then ask it to transmit through the UpdateGen*
        /// helpers.
        /// </summary>
        private Generator SummitGen = new Generator();

        /// <summary>
        /// Assigned as the window's DataContext in the constructor, so bindings read the LED flags,
        /// button states and console text set on it here.
        /// </summary>
        private MainWindowViewModel model = new MainWindowViewModel();

        /// <summary>
        /// Started in MainWindow_Loaded with a 20 ms interval. Each tick consumes the generator's
        /// pending event flags on the dispatcher thread.
        /// </summary>
        private DispatcherTimer generatorEventPollTimer = new DispatcherTimer();

        /// <summary>
        /// Three-second timer that clears the post-exposure mAs readout. UpdateActionInfo starts
        /// it, and its Tick handler stops it again after one firing.
        /// </summary>
        private DispatcherTimer postMasDisplayTimer = new DispatcherTimer();

        /// <summary>
        /// True until the first tick that finds VGI connected. That tick sends the ready status and
        /// the default dose once, then clears this flag.
        /// </summary>
        private bool isFirstConnectionToVGI = true;

        /// <summary>
        /// Raised while a generator request is running. The UpdateGen* helpers, power buttons and
        /// error acknowledges skip their request while it is set, and the reset path in the poll
        /// tick waits for it to drop.
        /// </summary>
        private bool WaitingForGenReply = false;
        /// <summary>
        /// Latched to 1 when a beam-on is seen and set back to 0 by postMasDisplayTimer. While it
        /// is 1, an idle PrepStat does not trigger the first console clear in UpdateActionInfo.
        /// </summary>
        private int lastSummitGenExposeStat = 0;
        string postMasErrorValue = string.Empty;


        /// <summary>
        /// VGI server taken from BraroRio's static accessor. It delivers incoming commands to
        /// vgiOnRecvDataDelgate and carries every GSVGI_* notification out.
        /// </summary>
        private BraroRio.VGIGSReplay vgiServer = BraroRio.VGIGSReplay.GetVGIGSReplay;
        /// <summary>
        /// Exposure tone: it loops while ExposeStat is 1 and stops on any action event without a
        /// beam.
        /// </summary>
        SoundPlayer beamOnTone;

        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = model;
            this.Loaded += MainWindow_Loaded;
            this.Closed += MainWindow_Closed;
            // Load reads the WAV resource synchronously now, so PlayLooping at beam-on does not
            // have to load it first.
            beamOnTone = new SoundPlayer(Properties.Resources.BeamOnTone);
            beamOnTone.Load();
        }

        /// <summary>
        /// Runs on every close, including closes requested by VGI through COMMAND_CLOSE or
        /// COMMAND_EXIT. A generator with a nonzero power status is turned off while its port is
        /// still open; the port is then closed and the VGI service destroyed last.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            logger.Trace("Software Console Window Closed");
            if (SummitGen.PowerOnStatus > 0)
            {
                SummitGen.TurnOff();
            }
            SummitGen.CloseGeneratorComPort();
            vgiServer.DestroyService();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Primary screen height becomes the window height, so the console spans the full
            // screen vertically at its fixed width.
            var height = SystemParameters.PrimaryScreenHeight;

            Application.Current.Dispatcher.Invoke(() =>
            {
                // SizeToContent is switched to Manual first so the explicit Width and Height below
                // decide the window size instead of its content.
                Application.Current.MainWindow.SizeToContent = SizeToContent.Manual;
                Application.Current.MainWindow.Top = 0;
                Application.Current.MainWindow.Left = 0;
                Application.Current.MainWindow.Width = CONSOLE_WINDOW_WIDTH;
                Application.Current.MainWindow.Height = height;
            });

            logger.Info("+++++++++                                        +++++++++");
            logger.Info("+++++++++  Starting Quavorix SM Software Console  +++++++++");
            logger.Info("+++++++++                                        +++++++++");

            // Set on the driver before the port is opened, so it already applies to the parameter
            // request made at the end of this handler.
            SummitGen.RetryCount = 2;

            // The COM port name comes from application settings, for example "COM3".
            var portToUse = Properties.Settings.Default.COM_PORT;
            logger.Info("Openning connection to Generator on {0}", portToUse);

            // If the port cannot be opened, the window is disabled and an exception leaves this
            // handler. In that case the VGI service, its callback and both timers are never set
            // up.
            if (!SummitGen.OpenGeneratorComPort(portToUse, true))
            {
                logger.Error("Could not open communication with generator on: {0}", portToUse);
                this.IsEnabled = false;
                throw new Exception("Could not open Serial Communication Port");
            }

            // The VGI service and its receive callback are set up only after the generator port
            // opened, so every command reaching vgiOnRecvDataDelgate has an open port to send
            // through.
            vgiServer.CreateService();
            vgiServer.SetRecvDataCallBack(vgiOnRecvDataDelgate);


            generatorEventPollTimer.Tick += generatorEventPollTimer_Tick;
            generatorEventPollTimer.Interval = new TimeSpan(0, 0, 0, 0, 20);
            generatorEventPollTimer.Start();

            postMasDisplayTimer.Interval = new TimeSpan(0, 0, 3);
            // Clears the console (kept if an error is pending), drops lastSummitGenExposeStat so
            // an idle prep state may clear again, and stops this timer. UpdateActionInfo restarts
            // it for each new post-exposure reading.
            postMasDisplayTimer.Tick += (senderObj, args) =>
            {
                clearConsole();
                lastSummitGenExposeStat = 0;
                ((DispatcherTimer)senderObj).Stop();
            };

            // Runs on a thread-pool thread, so the Loaded handler returns without waiting for the
            // generator's reply.
            Task.Run(() => SummitGen.RequestGenParameters());
        }

        /// <summary>
        /// Writes the generator's kVp limits and its large-focus mA and mAs charts to an XML file.
        /// The file name is the first command-line argument with its extension changed to .xml. The
        /// result has the shape
        /// &lt;GeneratorInfo&gt;&lt;KV&gt;&lt;Min&gt;40&lt;/Min&gt;&lt;Max&gt;150&lt;/Max&gt;&lt;/KV&gt;&lt;MA&gt;100,200,320&lt;/MA&gt;&lt;MAS&gt;...&lt;/MAS&gt;&lt;Density&gt;...&lt;/Density&gt;&lt;/GeneratorInfo&gt;.
        /// UpdateConfigInfo calls it, so every configuration event rewrites the file.
        /// </summary>
        private void WriteVGIConfigFile()
        {
            XmlWriter writer = XmlWriter.Create(Path.ChangeExtension(Environment.GetCommandLineArgs()[0], ".xml"));

            writer.WriteStartDocument();
            writer.WriteStartElement("GeneratorInfo");

            writer.WriteStartElement("KV");
            writer.WriteElementString("Min", Convert.ToString(SummitGen.MinkVp));
            writer.WriteElementString("Max", Convert.ToString(SummitGen.MaxkVp));
            writer.WriteEndElement();

            writer.WriteStartElement("MA");
            // Chart entries are joined with bare commas; for example, {100, 200, 320} is written
            // as 100,200,320.
            var maChartString = String.Join(",", SummitGen.MaLargeChart);
            writer.WriteString(maChartString);
            writer.WriteEndElement();

            writer.WriteStartElement("MAS");
            var masChartString = String.Join(",", SummitGen.MAsLargeChart);
            writer.WriteString(masChartString);
            writer.WriteEndElement();

            writer.WriteStartElement("Density");
            // Same seven levels as densityTable in VGINotifyDoseTable and the ±75 limits, in steps
            // of 25, used by the density handlers.
            writer.WriteString("-75, -50, -25, 0, 25, 50, 75");
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();
            // Close flushes the buffered XML to the file and releases it.
            writer.Close();
        }

        #region VGI Protocol Implementation
        /// <summary>
        /// Handles each message delivered by the VGI service. The common header is read first, and
        /// its nIDOM selects one branch of this chain. GET commands answer through the matching
        /// VGINotify* method, SET commands change SummitGen fields and then call the UpdateGen*
        /// helper that transmits them, and commands the generator lacks are only logged, with no
        /// reply. A value set while a generator request is running stays on SummitGen
        /// untransmitted, because the helpers skip while WaitingForGenReply is set.
        /// </summary>
        void vgiOnRecvDataDelgate(Byte[] pData, int nSize)
        {
            VGI_HEADER sHead = Utils.ByteToStruct<VGI_HEADER>(pData);

            if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_FOCUS)
            {
                VGINotifyFocalSpot();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_FOCUS)
            {
                Protocol_VGI.VGI_COMMAND_SET_FOCUS msg = Utils.ByteToStruct<Protocol_VGI.VGI_COMMAND_SET_FOCUS>(pData);

                // The spot changes only when the request differs from the current spot. A request
                // for the spot already in use, or any request while FocalSpot is neither "L" nor
                // "S", goes to the error log, but the technique is still sent below.
                if (SummitGen.FocalSpot == "L" && msg.bFocalSpot == Protocol_VGI.VGI_FOCUS_SET.FOCAL_S)
                {
                    SummitGen.FocalSpot = "S";
                }
                else if (SummitGen.FocalSpot == "S" && msg.bFocalSpot == Protocol_VGI.VGI_FOCUS_SET.FOCAL_L)
                {
                    SummitGen.FocalSpot = "L";
                }
                else
                {
                    logger.Error("Unexpected Focal Spot Selection: Generator is {0}, Requested is {1:x}", SummitGen.FocalSpot, msg.bFocalSpot);
                }

                UpdateGenTechnique();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_KV)
            {
                VGINotifyKv();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_KV_UP)
            {
                // kV moves in steps of 1 and is stepped back if it passes MaxkVp. With MaxkVp 150,
                // a value of 150 becomes 151 and returns to 150, and the unchanged technique is
                // still sent.
                SummitGen.KVp += 1;

                if (SummitGen.KVp > SummitGen.MaxkVp)
                {
                    SummitGen.KVp--; // set the kVp back so we don't go beyond the max allowed
                }
                UpdateGenTechnique();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_KV_DOWN)
            {
                // Lower bound mirrors the upper one. With MinkVp 40, a value of 40 becomes 39 and
                // returns to 40.
                SummitGen.KVp -= 1;
                if (SummitGen.KVp < SummitGen.MinkVp)
                {
                    SummitGen.KVp++; // set the kVp back so we don't go below the min allowed
                }
                UpdateGenTechnique();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_MA)
            {
                VGINotifyMa();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_MA_UP)
            {
                // mA moves to the neighbouring entry in the chart for the current focal spot.
                // FindNextMaStation holds the clamping and not-found rules.
                SummitGen.MA = FindNextMaStation(SearchDirection.Up);
                UpdateGenTechnique();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_MA_DOWN)
            {
                SummitGen.MA = FindNextMaStation(SearchDirection.Down);
                UpdateGenTechnique();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_MS)
            {
                // Exposure time is not adjustable on this generator path. This branch and the two
                // that follow only log, and no reply goes back to VGI.
                logger.Error("Unsupported Command: COMMAND_GET_MS");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_MS_UP)
            {
                logger.Error("Unsupported Command: COMMAND_SET_MS_UP");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_MS_DOWN)
            {
                logger.Error("Unsupported Command: COMMAND_SET_MS_DOWN");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_MAS)
            {
                VGINotifyMas();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_MAS_UP)
            {
                // mAs moves to the neighbouring chart entry. If the mAs charts are empty, the 0
                // returned by FindNextMasStation is stored as the new mAs.
                SummitGen.MAs = FindNextMasStation(SearchDirection.Up);
                UpdateGenTechnique();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_MAS_DOWN)
            {
                SummitGen.MAs = FindNextMasStation(SearchDirection.Down);
                UpdateGenTechnique();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_DENSITY)
            {
                VGINotifyAecDensity();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_DENSITY_UP)
            {
                // With no AEC chamber selected, density is pinned to 0 and resent. Otherwise it
                // moves by 25 within -75..75: 50 becomes 75 and is sent, while 75 becomes 100, is
                // clamped back to 75, and nothing is sent.
                if ((SummitGen.AecLeft == 0) && (SummitGen.AecRight == 0) && (SummitGen.AecCenter == 0))
                {
                    SummitGen.AecDensity = 0;
                    UpdateGenDensity();
                }
                else
                {
                    SummitGen.AecDensity += 25;
                    if (SummitGen.AecDensity > 75)
                    {
                        SummitGen.AecDensity = 75;
                    }
                    else
                    {
                        UpdateGenDensity();
                    }
                }
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_DENSITY_DOWN)
            {
                // Mirror of the up step: -50 becomes -75 and is sent, while -75 becomes -100, is
                // clamped to -75, and nothing is sent.
                if ((SummitGen.AecLeft == 0) && (SummitGen.AecRight == 0) && (SummitGen.AecCenter == 0))
                {
                    SummitGen.AecDensity = 0;
                    UpdateGenDensity();
                }
                else
                {
                    SummitGen.AecDensity -= 25;
                    if (SummitGen.AecDensity < -75)
                    {
                        SummitGen.AecDensity = -75;
                    }
                    else
                    {
                        UpdateGenDensity();
                    }
                }
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_DENSITY)
            {
                VGI_COMMAND_SET_DENSITY msg = Utils.ByteToStruct<Protocol_VGI.VGI_COMMAND_SET_DENSITY>(pData);
                // Only multiples of 25 are accepted: 50 is stored and sent, while 30 leaves 30 %
                // 25 = 5 and is logged and ignored.
                if ((msg.densityValue % 25) != 0)
                {
                    logger.Error("Protocol_VGI.COMMAND_SET_DENSITY - Error setting density value to {0}", msg.densityValue);
                }
                else
                {
                    SummitGen.AecDensity = Convert.ToInt32(msg.densityValue);
                    logger.Info("Setting Density to {0}", SummitGen.AecDensity);
                    UpdateGenDensity();
                }
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_DOSEMODE)
            {
                // The reply is always 2-point dose mode, whatever the generator state.
                vgiServer.GSVGI_NotifyDOSEMode(Protocol_VGI.DOSE_MODE_2P);
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_DOSEMODE)
            {
                // only supports 2 point mode
                logger.Error("Ignored Command: COMMAND_SET_DOSEMODE (The generator supports DOSE_MODE_2P Only)");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_AEC_FIELD)
            {
                VGINotifyAECField();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_AEC_FIELD)
            {
                VGI_COMMAND_SET_AEC_FIELD msg = Utils.ByteToStruct<Protocol_VGI.VGI_COMMAND_SET_AEC_FIELD>(pData);

                uint usAecRawValue = msg.aecFieldValue;
                uint type = msg.type;

                // AEC_NO_CHAMBER clears all three chambers. AEC_CHAMBER decodes each chamber from
                // its own bit in aecFieldValue, so a value with the center and left bits set
                // selects those two and clears right. Any other type changes nothing.
                if (type == Protocol_VGI.AEC_NO_CHAMBER)//AEC_NO_CHAMBER
                {
                    SummitGen.AecCenter = 0;
                    SummitGen.AecLeft = 0;
                    SummitGen.AecRight = 0;
                    UpdateGenAecPosition();
                    logger.Trace("VGI AEC Type set to AEC_NO_CHAMBER");
                }
                else if (type == Protocol_VGI.AEC_CHAMBER)//AEC_CHAMBER
                {
                    SummitGen.AecCenter = (usAecRawValue & Protocol_VGI.AEC_CHAMBER_CENTER) != Protocol_VGI.AEC_NO_CHAMBER ? 1 : 0;
                    SummitGen.AecLeft = (usAecRawValue & Protocol_VGI.AEC_CHAMBER_L) != Protocol_VGI.AEC_NO_CHAMBER ? 1 : 0;
                    SummitGen.AecRight = (usAecRawValue & Protocol_VGI.AEC_CHAMBER_R) != Protocol_VGI.AEC_NO_CHAMBER ? 1 : 0;

                    logger.Info("Setting AEC Chambers: Right={0}, Left={1}, Center={2}", SummitGen.AecRight, SummitGen.AecLeft, SummitGen.AecCenter);
                    UpdateGenAecPosition();
                }
                else
                {
                    logger.Error("Unexpected AEC Type: {0}", type);
                }
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_AEC_FILM)
            {
                logger.Error("Unsupported Command: COMMAND_GET_AEC_FILM");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_AEC_FILM)
            {
                logger.Error("Unsupported Command: COMMAND_SET_AEC_FILM");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_DAP_STATUS)
            {
                logger.Error("Unsupported Command: COMMAND_GET_DAP_STATUS");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_RESET_DAP)
            {
                logger.Error("Unsupported Command: COMMAND_RESET_DAP");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_FUNCTION)
            {
                VGINotifyFunction();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_RESET_ERROR)
            {
                VGINotifyResetError();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_RECEPTOR)
            {
                VGINotifyReceptor();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_LIST_RECEPTOR)
            {
                // Receptors are offered to VGI as one backslash-separated string. The names match
                // the prefixes that COMMAND_SET_RECEPTOR parses and that VGINotifyReceptor sends
                // back.
                vgiServer.GSVGI_NotifyReceptorList("Wall\\Table\\Table Top");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_RECEPTOR)
            {
                // Read by hand rather than as a fixed struct: three 32-bit header fields take 12
                // bytes, and the rest of the buffer is a UTF-16 receptor name with trailing NUL
                // padding trimmed.
                MemoryStream ms = new MemoryStream(pData);
                BinaryReader br = new BinaryReader(ms);

                // Deserialize header
                VGI_COMMAND_SET_RECEPTOR msg= new VGI_COMMAND_SET_RECEPTOR();
                msg.head.Signature = br.ReadUInt32();
                msg.head.nSize = br.ReadUInt32();
                msg.head.nIDOM = br.ReadUInt32();

                byte[] byBuffer = new byte[ms.Length - 12];
                ms.Read(byBuffer, 0, byBuffer.Length);

                msg.receptor = System.Text.Encoding.Unicode.GetString(byBuffer).TrimEnd('\0');

                logger.Info("Setting Receptor to {0}", msg.receptor);

                // "Table Top" is tested before "Table" because a name starting with "Table Top"
                // also starts with "Table" and would otherwise map to T. Codes are N for table
                // top, T for table and W for wall. An unknown name leaves the receptor unchanged
                // and sends nothing.
                if (msg.receptor.StartsWith("Table Top"))
                {
                    SummitGen.ReceptorInuse = "N";
                    UpdateGenReceptor();
                }
                else if (msg.receptor.StartsWith("Table"))
                {
                    SummitGen.ReceptorInuse = "T";
                    UpdateGenReceptor();
                }
                else if (msg.receptor.StartsWith("Wall"))
                {
                    SummitGen.ReceptorInuse = "W";
                    UpdateGenReceptor();
                }
                else
                {
                    logger.Warn("Unknown  Receptor {0}", msg.receptor);
                }


            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_APR)
            {
                // BinaryReader reads little-endian fields in wire order. After the 12-byte header
                // come doseMode (1 byte), kvp (4), ma, ms and mas (8 each), focus and aecField (4
                // each), density (8) and filmSpeed (1). The UTF-16 receptor name therefore starts
                // at byte 58 and runs to the end of the buffer.
                MemoryStream ms = new MemoryStream(pData);
                BinaryReader br = new BinaryReader(ms);

                // Deserialize header
                VGI_COMMAND_SET_APR msg = new VGI_COMMAND_SET_APR();
                msg.head.Signature = br.ReadUInt32();
                msg.head.nSize = br.ReadUInt32();
                msg.head.nIDOM = br.ReadUInt32();

                msg.doseMode = br.ReadByte();
                msg.kvp = br.ReadInt32();
                msg.ma = br.ReadDouble();
                msg.ms = br.ReadDouble();
                msg.mas = br.ReadDouble();
                msg.focus = br.ReadInt32();
                msg.aecField = br.ReadInt32();
                msg.density = br.ReadDouble();
                msg.filmSpeed = br.ReadByte();

                byte[] byBuffer = new byte[ms.Length - ms.Position];
                ms.Read(byBuffer, 0, byBuffer.Length);

                msg.receptor = System.Text.Encoding.Unicode.GetString(byBuffer).TrimEnd('\0');

                logger.Trace("=============== APR Parameters ===================");
                logger.Trace("Dose Mode: {0}", msg.doseMode);
                logger.Trace("kVp: {0}", msg.kvp);
                logger.Trace("mA: {0}", msg.ma);
                logger.Trace("mAs: {0}", msg.mas);
                logger.Trace("ms: {0}", msg.ms);
                logger.Trace("focus: {0}", msg.focus);
                logger.Trace("AEC Fields: {0}", msg.aecField);
                logger.Trace("Density: {0}", msg.density);
                logger.Trace("Film Speed: {0}", msg.filmSpeed);
                logger.Trace("Receptor: {0}", msg.receptor);


                // Parse the Dose Values in the order given to match the protocol implementation
                SummitGen.KVp = msg.kvp;

                float mas;
                // A double outside the float range becomes infinity on conversion. It is then
                // clamped to the largest finite float of the same sign, so 1e40 becomes
                // float.MaxValue.
                mas = Convert.ToSingle(msg.mas); // the API is expecting a Single, so cast the Double to a Single

                if (float.IsPositiveInfinity(mas))
                {
                    mas = Single.MaxValue; // Per above, the generator must take a Single, so cast to Single Max
                }
                else if (float.IsNegativeInfinity(mas))
                {
                    mas = Single.MinValue; // Per above, the generator must take a Single, so cast to Single Min
                }
                SummitGen.MAs = mas;
                // Convert.ToInt32 rounds to the nearest integer with ties to even: 2.5 gives 2 and
                // 3.5 gives 4.
                SummitGen.MA = Convert.ToInt32(msg.ma);

                // Focal Spot Selection Logic
                if (SummitGen.FocalSpot == "L" && msg.focus == Protocol_VGI.VGI_FOCUS_SET.FOCAL_S)
                {
                    SummitGen.FocalSpot = "S";
                }
                else if (SummitGen.FocalSpot == "S" && msg.focus == Protocol_VGI.VGI_FOCUS_SET.FOCAL_L)
                {
                    SummitGen.FocalSpot = "L";
                }

                // AEC Field Selection Logic
                int usAecRawValue = msg.aecField;

                // No type field is read here. The chamber bits alone decide, so a value with no
                // bits set turns all three chambers off.
                SummitGen.AecCenter = (usAecRawValue & Protocol_VGI.AEC_CHAMBER_CENTER) != Protocol_VGI.AEC_NO_CHAMBER ? 1 : 0;
                SummitGen.AecLeft = (usAecRawValue & Protocol_VGI.AEC_CHAMBER_L) != Protocol_VGI.AEC_NO_CHAMBER ? 1 : 0;
                SummitGen.AecRight = (usAecRawValue & Protocol_VGI.AEC_CHAMBER_R) != Protocol_VGI.AEC_NO_CHAMBER ? 1 : 0;

                logger.Info("Setting AEC Chambers: Right={0}, Left={1}, Center={2}", SummitGen.AecRight, SummitGen.AecLeft, SummitGen.AecCenter);
                

                // A density that is not a multiple of 25 is logged and the old density kept, while
                // the rest of the message still applies. For example, 37.5 leaves AecDensity
                // unchanged.
                if ((msg.density % 25) != 0)
                {
                    logger.Error("Protocol_VGI.COMMAND_SET_DENSITY - Error setting density value to {0}", msg.density);
                }
                else
                {
                    SummitGen.AecDensity = Convert.ToInt32(msg.density);
                    logger.Info("Setting Density to {0}", SummitGen.AecDensity);

                }

                logger.Info("Setting Receptor to {0}", msg.receptor);

                // Same receptor mapping and prefix order as COMMAND_SET_RECEPTOR. Here only the
                // field is set, and transmission happens once at the end.
                if (msg.receptor.StartsWith("Table Top"))
                {
                    SummitGen.ReceptorInuse = "N";
                }
                else if (msg.receptor.StartsWith("Table"))
                {
                    SummitGen.ReceptorInuse = "T";
                }
                else if (msg.receptor.StartsWith("Wall"))
                {
                    SummitGen.ReceptorInuse = "W";
                }
                else
                {
                    logger.Warn("Unknown  Receptor {0}", msg.receptor);
                }

                // VGI is told the stored values first. The generator then receives technique, AEC
                // chambers, density and receptor, in that order. Each send is skipped if power-on
                // has not completed, an error is pending or a request is running, so VGI can show
                // values the generator has not yet received.
                VGINotifyKv();
                VGINotifyMa();
                VGINotifyMas();                

                VGINotifyAECField();
                VGINotifyAecDensity();
                VGINotifyReceptor();


                UpdateGenTechnique();
                UpdateGenAecPosition();
                UpdateGenDensity();
                UpdateGenReceptor();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_EXPOSURED_DOSE)
            {
                throw new Exception("COMMAND_GET_EXPOSURED_DOSE not implemented.");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_DOSE)
            {
                VGI_COMMAND_SET_DOSE msg = Utils.ByteToStruct<Protocol_VGI.VGI_COMMAND_SET_DOSE>(pData);

                // Only fields whose bit is set in validFields are copied. The mAs conversion below
                // clamps infinities the same way COMMAND_SET_APR does.
                if ((msg.validFields & Protocol_VGI.DOSE_KVP_VALID) != 0)
                {
                    SummitGen.KVp = msg.kvp;
                }

                if ((msg.validFields & Protocol_VGI.DOSE_MAS_VALID) != 0)
                {
                    float mas;
                    mas = Convert.ToSingle(msg.mas); // the gen API is expecting a Single, so cast the Double to a Single

                    if (Single.IsPositiveInfinity(mas))
                    {
                        mas = Single.MaxValue; // Per above, the generator must take a Single, so cast to Single Max

                    }
                    else if (Single.IsNegativeInfinity(mas))
                    {
                        mas = Single.MinValue; // Per above, the generator must take a Single, so cast to Single Min
                    }
                    SummitGen.MAs = mas;
                }

                if ((msg.validFields & Protocol_VGI.DOSE_MA_VALID) != 0)
                {
                    SummitGen.MA = Convert.ToInt32(msg.ma);
                }

                // An exposure-time request is only logged; any other valid fields in the same
                // message still apply.
                if ((msg.validFields & Protocol_VGI.DOSE_MS_VALID) != 0)
                // The generator does not support the cutting and processing exposure time
                // therefore, we don't allow this field to be set
                {
                    logger.Error("The exposure time cannot be controlled [msg.validFields & Protocol_VGI.DOSE_MS_VALID]");
                }

                // Focus is outside validFields. It is compared on every message and counts as a
                // change only when it actually switches spot.
                bool focalSpotChanged = false;
                if (SummitGen.FocalSpot == "L" && msg.focus == Protocol_VGI.VGI_FOCUS_SET.FOCAL_S)
                {
                    SummitGen.FocalSpot = "S";
                    focalSpotChanged = true;
                }
                else if (SummitGen.FocalSpot == "S" && msg.focus == Protocol_VGI.VGI_FOCUS_SET.FOCAL_L)
                {
                    SummitGen.FocalSpot = "L";
                    focalSpotChanged = true;
                }


                // The technique is sent and kV, mA and mAs echoed to VGI if any of those three was
                // valid or the spot switched. Otherwise nothing is sent or echoed.
                if (((msg.validFields & Protocol_VGI.DOSE_KVP_VALID) != 0) |
                    ((msg.validFields & Protocol_VGI.DOSE_MAS_VALID) != 0) |
                    ((msg.validFields & Protocol_VGI.DOSE_MA_VALID) != 0) |
                    focalSpotChanged == true)
                {
                    logger.Info("Setting Generator Technique to: {0}kV, {1}mA, {2}mAs, FocalSpot: {3}", SummitGen.KVp, SummitGen.MA, SummitGen.MAs, SummitGen.FocalSpot);
                    UpdateGenTechnique();
                    VGINotifyKv();
                    VGINotifyMa();
                    VGINotifyMas();
                }

            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_HU)
            {
                logger.Error("Unsupported Command: COMMAND_GET_HU");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_STATUS)
            {
                logger.Warn("This Command has not been implemented: COMMAND_GET_STATUS");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_GUI_INFO)
            {
                VGINotifyGUIInfo();
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_PREPARATION)
            {
                logger.Error("Unsupported Command: COMMAND_SET_PREPARATION");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_EXPOSURE)
            {
                logger.Error("Unsupported Command: COMMAND_SET_EXPOSURE");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_RECEPTOR)
            {
                logger.Error("Unsupported Command: COMMAND_SET_RECEPTOR");                
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_CLOSE)
            {
                // VGI wants us to close
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Close is marshalled through the application dispatcher. It raises Closed,
                    // which powers the generator off, closes the port and destroys the VGI
                    // service.
                    Application.Current.MainWindow.Close();
                });
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_EXIT)
            {
                // VGI wants us to close
                logger.Info("VGI Requested Exit");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.MainWindow.Close();
                });

            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_BODY_SIZE)
            {
                logger.Error("Unsupported Command: COMMAND_SET_BODY_SIZE");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_SET_CM_SIZE)
            {
                logger.Error("Unsupported Command: COMMAND_SET_CM_SIZE");
            
            
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_BODY_SIZE)
            {
                logger.Error("Unsupported Command: COMMAND_GET_BODY_SIZE");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_CM_SIZE)
            {
                logger.Error("Unsupported Command: COMMAND_GET_CM_SIZE");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_APR)
            {
                logger.Error("Unsupported Command: COMMAND_GET_CM_SIZE");
            }
            else if (sHead.nIDOM == Protocol_VGI.COMMAND_GET_DOSE_TABLE)
            {
                VGINotifyDoseTable();
            }
            else
            {
                logger.Error("Received unexpected message");
            }
        }

        /// <summary>
        /// Places the VGI GUI to the right of the console. On a 1920x1080 screen this gives left
        /// 480, width 1440 and height 1080. On a 1280x800 screen the width of 800 is below 1024, so
        /// the resolution error is logged, but the request is still sent.
        /// </summary>
        private void VGINotifyGUIInfo()
        {
            double h,w,left,top;
            int intWidth, intHeight;
            
            h = SystemParameters.PrimaryScreenHeight;            
            w = SystemParameters.PrimaryScreenWidth;

            
            top = 0;
            left = Convert.ToInt32(CONSOLE_WINDOW_WIDTH);            
            intWidth = Convert.ToInt32(w - CONSOLE_WINDOW_WIDTH);
            intHeight = Convert.ToInt32(h);

            logger.Info("Current Screen Parameters -- Screen Size (w,h):{0}, {1}",w,h);
            logger.Info("Requesting VGI GUI options -- Top: {0}, Left:{1}, Width: {2}, Height {3}",top,left,intWidth,intHeight);
            
            if ((intWidth<1024) || (intHeight<768))
            {
                logger.Error("The screen resolution does not accomodate the minimum window size of 1024x768: Screen Size: {0}, {1}, Request VGI Size: {2}, {3}", w,h,intWidth,intHeight);
            }

            vgiServer.GSVGI_NotifyGuiOption(Protocol_VGI.VGI_GUIOPTION_SET_2D, 0, (int)left, intWidth, intHeight);
        }

        private void VGINotifyKv()
        {
            vgiServer.GSVGI_NotifyKV(SummitGen.KVp);
        }

        private void VGINotifyMa()
        {
            // The integer mA is widened to double for the protocol call.
            vgiServer.GSVGI_NotifyMA(Convert.ToDouble(SummitGen.MA));
        }
        private void VGINotifyMas()
        {
            vgiServer.GSVGI_NotifyMAS(SummitGen.MAs);
        }
        private void VGINotifyMs()
        {
            // Exposure time is always reported as 0.
            vgiServer.GSVGI_NotifyMS(0);
        }

        private void VGINotifyFunction()
        {
            // Sends a fixed function value that does not depend on generator state.
            vgiServer.GSVGI_NotifyFunction(0x0014BCAE);

        }

        private void VGINotifyAecDensity()
        {
            // Convert.ToSByte throws OverflowException outside -128..127. The density button and
            // up/down handlers clamp AecDensity to -75..75.
            sbyte densityValue = Convert.ToSByte(SummitGen.AecDensity);
            vgiServer.GSVGI_NotifyDensity(densityValue);
        }

        /// <summary>
        /// Builds the chamber bitmask from the three 0/1 flags, setting one bit per selected
        /// chamber. The type is 1 when any bit is set and 0 when none is.
        /// </summary>
        private void VGINotifyAECField()
        {
            uint usAecRawValue = 0;
            byte type = 1;
            if (SummitGen.AecCenter == 1)
            {
                usAecRawValue |= AEC_CHAMBER_CENTER;
            }
            if (SummitGen.AecLeft == 1)
            {
                usAecRawValue |= AEC_CHAMBER_L;
            }
            if (SummitGen.AecRight == 1)
            {
                usAecRawValue |= AEC_CHAMBER_R;
            }
            if (usAecRawValue == 0)
            {
                type = 0;
            }

            vgiServer.GSVGI_NotifyAECField(type, usAecRawValue);
        }

        private void VGINotifyDoseValue()
        {
            // Dose value sent with exposure time 0, because time is not adjustable here.
            vgiServer.GSVGI_NotifyDOSEValue(SummitGen.KVp, Convert.ToDouble(SummitGen.MA), Convert.ToDouble(SummitGen.MAs), 0);
        }

        private void VGINotifyFocalSpot()
        {
            // Any value other than "S", including an empty string, is reported as the large spot.
            byte focus = SummitGen.FocalSpot == "S" ? Protocol_VGI.VGI_FOCUS_SET.FOCAL_S : Protocol_VGI.VGI_FOCUS_SET.FOCAL_L; // default to large
            vgiServer.GSVGI_NotifyFocus(focus);
        }

        /// <summary>
        /// Inverse of the receptor mapping used by the set commands. A code other than N, T or W
        /// sends nothing.
        /// </summary>
        private void VGINotifyReceptor()
        {

            if (SummitGen.ReceptorInuse == "N")
            {
                vgiServer.GSVGI_NotifyReceptor("Table Top");

            }
            else if (SummitGen.ReceptorInuse == "T")
            {
                vgiServer.GSVGI_NotifyReceptor("Table");
            }
            else if (SummitGen.ReceptorInuse == "W")
            {
                vgiServer.GSVGI_NotifyReceptor("Wall");
            }
        }




        /// <summary>
        /// Builds the dose table for the current focal spot: "S" uses the small charts and any
        /// other value the large ones. Each station count sizes its array, so five mA stations give
        /// a five-entry maTable. The exposure-time table is sent empty with length 0, and density
        /// uses the fixed seven levels.
        /// </summary>
        private void VGINotifyDoseTable()
        {
            float[] maTable;
            int[] densityTable = { -75, -50, -25, 0, 25, 50, 75 };

            int totalMAStations;
            float[] mAs;
            float[] mET;

            mET = new float[0];

            if (SummitGen.FocalSpot == "S")
            {
                totalMAStations = SummitGen.MaxSmallMaStations;
                maTable = new float[totalMAStations];
                for (int idx = 0; idx < totalMAStations; idx++)
                {
                    maTable[idx] = Convert.ToSingle(SummitGen.MaSmallChart[idx]);
                }

                int totalMasStations = SummitGen.MaxSmallmAsStations;
                mAs = new float[totalMasStations];
                for (int idx = 0; idx < totalMasStations; idx++)
                {
                    mAs[idx] = Convert.ToSingle(SummitGen.MAsSmallChart[idx]);
                }
            }
            else
            {
                totalMAStations = SummitGen.MaxLargeMaStations;
                maTable = new float[totalMAStations];
                for (int idx = 0; idx < totalMAStations; idx++)
                {
                    maTable[idx] = Convert.ToSingle(SummitGen.MaLargeChart[idx]);
                }

                int totalMasStations = SummitGen.MaxLargemAsStations;
                mAs = new float[totalMasStations];
                for (int idx = 0; idx < totalMasStations; idx++)
                {
                    mAs[idx] = Convert.ToSingle(SummitGen.MAsLargeChart[idx]);
                }
            }

            vgiServer.GSVGI_NotifyDoseTable(SummitGen.MinkVp, SummitGen.MaxkVp, mET.Length, mET, densityTable.Length, densityTable, totalMAStations, maTable, mAs.Length, mAs);
        }

        private void VGINotifyResetError()
        {
            // The error is acknowledged only when no request is running and an error is pending.
            // In every other case, including while a request is running, VGI is told there is no
            // error.
            if ((WaitingForGenReply == false) && (SummitGen.ErrMsgType != 0))
            {
                // WaitingForGenReply is raised around the acknowledge so the guarded helpers skip
                // while it runs.
                WaitingForGenReply = true;
                if (!SummitGen.AckGenErrorMessage())
                {
                    logger.Error("Generator Failed Error Acknowledge");
                    model.ConsoleMessage = "Generator Failed Error Acknowledge";
                }
                WaitingForGenReply = false;
            }
            else
            {
                vgiServer.GSVGI_NotifyError(0, "No Error", "No Error Msg");
            }
        }
        #endregion


        /// <summary>
        /// Runs on a generator user event. It copies focal spot, technique, receptor, AEC and power
        /// state into the view model and notifies VGI after each group, so the console and VGI both
        /// show the generator's current values.
        /// </summary>
        private void UpdateUserInfo()
        {
            logger.Trace("Updating User Info");

            // Update Focal Spot
            logger.Trace("Selected Focal Spot: {0}", SummitGen.FocalSpot);
            if (SummitGen.FocalSpot == "S")
            {
                model.SelectedFocalSpot = FocalSpot.Small;
            }
            else if (SummitGen.FocalSpot == "L")
            {
                model.SelectedFocalSpot = FocalSpot.Large;
            }
            else
            {
                model.SelectedFocalSpot = FocalSpot.None;
            }
            VGINotifyFocalSpot();

            // Update Tech
            logger.Trace("Technique: KV({0}), MAS({1}), MA({2})", SummitGen.KVp, SummitGen.MAs, SummitGen.MA);
            // Values are stored as strings with the general format. When communication is
            // re-established, generatorEventPollTimer_Tick parses these strings back into
            // SummitGen.
            model.Kvp = SummitGen.KVp.ToString("G");
            model.Mas = SummitGen.MAs.ToString("G");
            model.Ma = SummitGen.MA.ToString("G");
            VGINotifyDoseValue();

            // Update Receptor      
            logger.Trace("Workstation In Use: {0}", SummitGen.ReceptorInuse);
            // Table and wall buttons follow the generator's receptor availability fields; the
            // table-top choice has no availability check here.
            WsTableBtn.IsEnabled = SummitGen.TableReceptor != 0;
            model.IsWsTable = (SummitGen.ReceptorInuse == "T") ? true : false;
            WsWallBtn.IsEnabled = SummitGen.WallReceptor != 0;
            model.IsWsWall = (SummitGen.ReceptorInuse == "W") ? true : false;
            model.IsWsTableTop = (SummitGen.ReceptorInuse == "N") ? true : false;
            VGINotifyReceptor();

            // Update AEC
            logger.Trace("Enabled AEC Chambers: Center({0}), Left({1}), Right({2})", SummitGen.AecCenter, SummitGen.AecLeft, SummitGen.AecRight);
            logger.Info("Table AEC Available: {0}, Wall AEC Available {1}", SummitGen.TableAECAvail == 0 ? "FALSE" : "TRUE", SummitGen.WallAECAvail == 0 ? "FALSE" : "TRUE");


            model.IsAecChamberCenterEnabled = (SummitGen.AecCenter == 1) ? true : false;
            model.IsAecChamberLeftEnabled = (SummitGen.AecLeft == 1) ? true : false;
            model.IsAecChamberRightEnabled = (SummitGen.AecRight == 1) ? true : false;

            model.AecDensityLevel = SummitGen.AecDensity;
            VGINotifyAECField();
            VGINotifyAecDensity();
            VGINotifyFunction();

            // AEC controls are enabled only when the selected receptor has AEC available.
            // UpdateGenReceptor applies the same rule after a receptor change.
            if (SummitGen.ReceptorInuse.Equals("T") && SummitGen.TableAECAvail == 1)
            {
                model.IsAecControlEnabled = true;
            }
            else if (SummitGen.ReceptorInuse.Equals("W") && SummitGen.WallAECAvail == 1)
            {
                model.IsAecControlEnabled = true;
            }
            else
            {
                model.IsAecControlEnabled = false;
            }




            // Update Power Status
            logger.Trace("Power Status is {0}", SummitGen.PowerOnStatus);
            // Only status 0 counts as off. Completed and in-progress power-on each drive their own
            // flag, and any other status sets none of the three.
            model.IsGeneratorOff = (SummitGen.PowerOnStatus == 0) ? true : false;
            model.IsGeneratorOn = (SummitGen.PowerOnStatus == (int)Generator.ePowerOnStatus.PowerOnCompleted) ? true : false;
            model.IsGeneratorBusy = (SummitGen.PowerOnStatus == (int)Generator.ePowerOnStatus.PowerOnProgress) ? true : false;






            // VGI sees READY only after power-on has completed. Every other status, including
            // power-up still in progress, is reported as STAND_BY.
            vgiServer.GSVGI_NotifyGeneratorStatus(SummitGen.PowerOnStatus == (int)Generator.ePowerOnStatus.PowerOnCompleted ? Protocol_VGI.VGI_GENERATOR_STATUS.GENERATOR_READY : Protocol_VGI.VGI_GENERATOR_STATUS.GENERATOR_STAND_BY);
        }

        /// <summary>
        /// Runs on a generator action event and maps PrepStat (0 idle, 1 preparing, 2 ready) and
        /// ExposeStat (1 beam on) to the LEDs, console text, tone and VGI exposure status. The
        /// three blocks run in order, so the beam block overrides the prep LEDs and message, and
        /// the post-mAs text is written last.
        /// </summary>
        private void UpdateActionInfo()
        {
            // Update Prepare LEDs
            if (SummitGen.PrepStat == 0)
            {
                // While lastSummitGenExposeStat is 1 this first clear is skipped. The flag returns
                // to 0 when postMasDisplayTimer fires.
                if (lastSummitGenExposeStat != 1)
                    clearConsole();

                model.XrayOnSignal = false;
                model.PrepOnSignal = false;
                model.PrepOnSignalFlashing = false;

                vgiServer.GSVGI_NotifyExposureStatus(Protocol_VGI.VGI_GENERATOR_EXPOSURE_STATUS.EXPOSURE_STATUS_READY);
            }
            else if (SummitGen.PrepStat == 1)
            {
                model.ConsoleMessage = "Generator Preparing for Exposure";

                model.PrepOnSignalFlashing = true;
                model.PrepOnSignal = false;
                model.XrayOnSignal = false;

            }
            else if (SummitGen.PrepStat == 2)
            {
                model.ConsoleMessage = "Generator Ready for Exposure";

                model.PrepOnSignalFlashing = false;
                model.PrepOnSignal = true;
                model.XrayOnSignal = false;
                vgiServer.GSVGI_NotifyExposureStatus(1);
            }

            // Update Expose Status
            if (SummitGen.ExposeStat == 1)
            {
                // The tone starts looping and lastSummitGenExposeStat is latched to 1 until
                // postMasDisplayTimer resets it.
                beamOnTone.PlayLooping();
                lastSummitGenExposeStat = SummitGen.ExposeStat;

                model.ConsoleMessage = "X-Ray - Exposure in Progress";
                model.PrepOnSignalFlashing = false;
                model.PrepOnSignal = false;
                model.XrayOnSignal = true;
                vgiServer.GSVGI_NotifyExposureStatus(Protocol_VGI.VGI_GENERATOR_EXPOSURE_STATUS.EXPOSURE_STATUS_BEAM_ON);
            }
            else
            {
                beamOnTone.Stop();
                model.XrayOnSignal = false;
            }

            // When idle with no beam and no error, the console is cleared and READY sent. This
            // runs before the post-mAs block, so a reading received in the same event is shown
            // rather than cleared.
            if ((SummitGen.PrepStat == 0) && (SummitGen.ExposeStat == 0) && (SummitGen.ErrMsgType == 0))
            {
                clearConsole();
                vgiServer.GSVGI_NotifyExposureStatus(Protocol_VGI.VGI_GENERATOR_EXPOSURE_STATUS.EXPOSURE_STATUS_READY);
            }


            // Update Post mAs
            if ((SummitGen.PostmAsErr == 0) && (SummitGen.PostmAsRx == 1))
            {
                // A reading without error is shown to two decimals, so 12.5 becomes "P-mAs:
                // 12.50", and the timer clears it three seconds later. PostmAsRx is reset so the
                // same reading is shown once. A reading that arrives together with an error event
                // is shown by UpdateErrorInfo.
                model.ConsoleMessage = String.Format("P-mAs: {0:N2}", SummitGen.PostmAs);
                postMasDisplayTimer.Start();
                SummitGen.PostmAsRx = 0;
            }
        }

        private void UpdateConfigInfo()
        {
            logger.Info("--------------------------------------------------");
            logger.Info("####            Configuration Info            ####");
            logger.Info("--------------------------------------------------");
            logger.Info("Generator Software Version: {0}", SummitGen.GenSwVersion);
            logger.Info("Console Module Software Version: {0}", SummitGen.ConSwVersion);
            logger.Info("Generator Model: {0}", SummitGen.Model);
            logger.Info("Max Kw: {0}", SummitGen.MaxKw);
            logger.Info("Max kVp: {0}", SummitGen.MaxkVp);
            logger.Info("Min kVp: {0}", SummitGen.MinkVp);
            logger.Info("--------------------------------------------------");

            // Every configuration event rewrites the XML file, so it follows any change in the
            // generator's kV limits or charts.
            WriteVGIConfigFile();
        }

        /// <summary>
        /// With no error type, the error state and console are cleared and VGI is told the error is
        /// gone. Otherwise the console shows the generator's message, and the error type selects
        /// the reset action offered on the console and the VGI error code.
        /// </summary>
        private void UpdateErrorInfo()
        {
            if (SummitGen.ErrMsgType == 0)
            {
                model.GeneratorErrorCondition = GeneratorErrorResetType.None;
                clearConsole();
                vgiServer.GSVGI_NotifyClearError();
            }
            else
            {
                string msg = SummitGen.GenErrMsg;
                // A pending post-exposure mAs is appended to the error text, and both flags are
                // cleared so UpdateActionInfo does not show the reading again.
                if (SummitGen.PostmAsErr == 1 || SummitGen.PostmAsRx == 1)
                {
                    model.ConsoleMessage = $"Error: {msg}\nP-mAs {SummitGen.PostmAs:N2}";
                    SummitGen.PostmAsErr = 0;
                    SummitGen.PostmAsRx = 0;
                }
                else
                {
                    model.ConsoleMessage = String.Format("Error: {0}", msg);
                }

                if (SummitGen.ErrMsgType == Generator.COMMAND_ERR_CLEAR_TYPE)
                {
                    logger.Info("Received Generator Error(CLEAR) with Message: {0}", msg);
                    model.GeneratorErrorCondition = GeneratorErrorResetType.Clear;
                    // CLEAR and RESET errors are both reported to VGI as ERROR_CLEAR; only the
                    // console's reset type differs between them.
                    vgiServer.GSVGI_NotifyError(Protocol_VGI.VGI_GENERATOR_ERROR.ERROR_CLEAR, "0", model.ConsoleMessage);
                }
                else if (SummitGen.ErrMsgType == Generator.COMMAND_ERR_RESET_TYPE)
                {
                    logger.Info("Received Generator Error(RESET) with Message: {0}", msg);
                    model.GeneratorErrorCondition = GeneratorErrorResetType.Reset;
                    vgiServer.GSVGI_NotifyError(Protocol_VGI.VGI_GENERATOR_ERROR.ERROR_CLEAR, "0", model.ConsoleMessage);
                }
                else if (SummitGen.ErrMsgType == Generator.COMMAND_ERR_RESTART_GEN_TYPE)
                {
                    logger.Info("Received Generator Error(RESTART_GENERATOR) with Message: {0}", msg);
                    model.GeneratorErrorCondition = GeneratorErrorResetType.Restart;
                    // Only a restart-type error asks VGI for ERROR_NEED_REBOOT. An unknown type is
                    // logged, and VGI gets no error notification.
                    vgiServer.GSVGI_NotifyError(Protocol_VGI.VGI_GENERATOR_ERROR.ERROR_NEED_REBOOT, "0", model.ConsoleMessage);
                }
                else
                {
                    logger.Error("Received Unknown Generator Type: {0} with Message: {1}", SummitGen.ErrMsgType, msg);
                }
            }
        }

        /// <summary>
        /// Checks the flags in a fixed order: action, user, configuration, error, communication
        /// lost, then communication re-established. Interlocked.Exchange reads each flag and sets
        /// it to 0 in one step, so a flag set by the generator between ticks is handled once. A
        /// flag set again after the exchange is handled on the next tick.
        /// </summary>
        private void generatorEventPollTimer_Tick(object sender, EventArgs e)
        {
            if (isFirstConnectionToVGI && vgiServer.Connected())
            {
                logger.Debug("First connection to VGI, sending generator status.");
                isFirstConnectionToVGI = false;
                // Sent once per run on the first tick that sees a connection, whatever the
                // generator's actual power state. Later status updates come from UpdateUserInfo.
                vgiServer.GSVGI_NotifyGeneratorStatus(Protocol_VGI.VGI_GENERATOR_STATUS.GENERATOR_READY); // Notify VGI that the generator is ready
                VGINotifyDefaultDoseValue();
            }

            if (1 == System.Threading.Interlocked.Exchange(ref SummitGen.GenActionEvent, 0))
            {
                logger.Trace("Received Generator Action Event");
                UpdateActionInfo();

                // A reset event means the generator is initializing, so its parameters are
                // requested again. This runs synchronously here, unlike the background request
                // made at load.
                if (SummitGen.ResetStat == 1)
                {
                    logger.Info("Generator is initializing, received reset event.");

                    // Wait for any pending communications to end,
                    logger.Trace("Entering generatorEventPollTimer busy wait...");
                    // Sleeps on this thread in 10 ms steps until WaitingForGenReply is false, then
                    // claims the flag for the parameter request.
                    do
                    {
                        System.Threading.Thread.Sleep(10);
                    } while (WaitingForGenReply == true);
                    logger.Trace("Exiting generatorEventPollTimer busy wait...");

                    WaitingForGenReply = true;
                    model.ConsoleMessage = "Generator is Initializing, Please Wait";

                    if (!SummitGen.RequestGenParameters())
                    {
                        logger.Error("Failed to request generator parameters");
                        model.ConsoleMessage = "Generator is not ready";
                    }
                    clearConsole();
                    WaitingForGenReply = false;
                    // ResetStat is cleared only after the request finishes, so a later action
                    // event does not repeat the request while it is still running.
                    SummitGen.ResetStat = 0;

                }

            }
            if (1 == System.Threading.Interlocked.Exchange(ref SummitGen.GenUserEvent, 0))
            {
                logger.Trace("Received Generator User Event");
                UpdateUserInfo();
            }
            if (1 == System.Threading.Interlocked.Exchange(ref SummitGen.GenConfEvent, 0))
            {
                logger.Trace("Received Generator Configuration Event");
                UpdateConfigInfo();
            }
            if (1 == System.Threading.Interlocked.Exchange(ref SummitGen.GenErrorEvent, 0))
            {
                logger.Trace("Received Generator Error Event");
                UpdateErrorInfo();
            }
            if (1 == System.Threading.Interlocked.Exchange(ref SummitGen.GenComLostEvent, 0))
            {
                logger.Error("Communication with Generator was lost");
                model.ConsoleMessage = "Communication with Generator was Lost";
            }
            if (1 == System.Threading.Interlocked.Exchange(ref SummitGen.GenComReestablishedEvent, 0))
            {
                logger.Info("Received Communication with the Generator Reestablished Event");
                model.ConsoleMessage = "Communication was Re-established";

                // Only after power-on has completed are the console's last values pushed back to
                // the generator, in this order: technique, receptor, AEC chambers, density. Focal
                // spot None becomes an empty string, and a receptor that is neither table nor wall
                // becomes table top.
                if (SummitGen.PowerOnStatus == (int)Generator.ePowerOnStatus.PowerOnCompleted)
                {
                    // update generator with parameters from the display/vgi

                    // Update technique
                    SummitGen.KVp = int.Parse(model.Kvp);
                    SummitGen.MA = int.Parse(model.Ma);
                    SummitGen.MAs = float.Parse(model.Mas);

                    if (model.SelectedFocalSpot == FocalSpot.Small)
                    {
                        SummitGen.FocalSpot = "S";
                    }
                    else if (model.SelectedFocalSpot == FocalSpot.Large)
                    {
                        SummitGen.FocalSpot = "L";
                    }
                    else
                    {
                        SummitGen.FocalSpot = "";
                    }
                    UpdateGenTechnique();

                    // Update Receptor
                    if (model.IsWsTable == true)
                    {
                        SummitGen.ReceptorInuse = "T";
                    }
                    else if (model.IsWsWall == true)
                    {
                        SummitGen.ReceptorInuse = "W";
                    }
                    else
                    {
                        SummitGen.ReceptorInuse = "N";
                    }
                    UpdateGenReceptor();

                    // Update AEC
                    SummitGen.AecCenter = model.IsAecChamberCenterEnabled ? 1 : 0;
                    SummitGen.AecLeft = model.IsAecChamberLeftEnabled ? 1 : 0;
                    SummitGen.AecRight = model.IsAecChamberRightEnabled ? 1 : 0;
                    SummitGen.AecDensity = model.AecDensityLevel;
                    UpdateGenAecPosition();

                    // Update Density
                    UpdateGenDensity();

                }
            }
        }

        private void VGINotifyDefaultDoseValue()
        {
            // Sends the default dose with the current kV, mA, mAs and density. The other three
            // fields are sent as 0.
            vgiServer.GSVGI_NotifyDefaultDoseValue(SummitGen.KVp, Convert.ToDouble(SummitGen.MA), Convert.ToDouble(SummitGen.MAs), 0, 0, Convert.ToDouble(SummitGen.AecDensity), 0);
        }

        /// <summary>
        /// The console is cleared only when no error is pending, so error text stays until
        /// UpdateErrorInfo sees ErrMsgType return to 0.
        /// </summary>
        private void clearConsole()
        {
            if (SummitGen.ErrMsgType == 0)
            {
                model.ConsoleMessage = string.Empty;
            }
        }



        private void PowerOnBtn_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while another request is running. The flag is raised around TurnOn so the
            // guarded helpers skip while the generator powers up.
            if (WaitingForGenReply == false)
            {
                WaitingForGenReply = true;
                model.ConsoleMessage = "Generator Powering Up - Please Wait";

                if (!SummitGen.TurnOn(Generator.PowerOnOffType.Standard))
                {
                    model.ConsoleMessage = "Generator Failed to turn On";

                }
                clearConsole();
                WaitingForGenReply = false;

            }
        }

        private void PowerOffBtn_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while another request is running. A failure leaves its text on the console.
            if (WaitingForGenReply == false)
            {
                WaitingForGenReply = true;
                if (!SummitGen.TurnOff())
                {
                    model.ConsoleMessage = "Generator Failed to Turn Off";
                }
                WaitingForGenReply = false;
            }
        }


        private void KvpUpBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same one-step clamp as the VGI kV up command: with MaxkVp 150, a value of 150 stays
            // at 150, and the technique is sent either way.
            SummitGen.KVp += 1;

            if (SummitGen.KVp > SummitGen.MaxkVp)
            {
                SummitGen.KVp--; // set the kVp back so we don't go beyond the max allowed
            }
            UpdateGenTechnique();
        }

        private void KvpDownBtn_Click(object sender, RoutedEventArgs e)
        {
            SummitGen.KVp -= 1;
            if (SummitGen.KVp < SummitGen.MinkVp)
            {
                SummitGen.KVp++; // set the kVp back so we don't go below the min allowed
            }
            UpdateGenTechnique();
        }

        /// <summary>
        /// Returns the mAs station next to the current one in the chart for the current focal spot;
        /// "L" uses the large chart and any other value the small one. If either chart has no
        /// stations, 0 is returned. The current mAs is found by exact float equality, so a value
        /// not in the chart is returned unchanged. With chart {10, 12.5, 16}: 12.5 Up gives 16, 16
        /// Up stays 16, and 10 Down stays 10.
        /// </summary>
        private float FindNextMasStation(SearchDirection dir)
        {
            if (SummitGen.MaxLargemAsStations == 0 || SummitGen.MaxSmallmAsStations == 0)
            {
                logger.Error("mAs Charts are not available");
                return 0;
            }

            int mAsIndex;
            float[] masChart;
            int masIndexMax;
            if (SummitGen.FocalSpot == "L")
            {
                mAsIndex = Array.IndexOf(SummitGen.MAsLargeChart, SummitGen.MAs);
                masChart = SummitGen.MAsLargeChart;
                masIndexMax = SummitGen.MaxLargemAsStations - 1;
            }
            else
            {
                mAsIndex = Array.IndexOf(SummitGen.MAsSmallChart, SummitGen.MAs);
                masChart = SummitGen.MAsSmallChart;
                masIndexMax = SummitGen.MaxSmallmAsStations - 1;
            }

            if (mAsIndex != -1)
            {
                if (dir == SearchDirection.Up)
                {
                    mAsIndex += 1;
                    if (mAsIndex > masIndexMax)
                        mAsIndex = masIndexMax;
                }
                else
                {
                    mAsIndex -= 1;
                    if (mAsIndex < 0)
                        mAsIndex = 0;
                }
                return masChart[mAsIndex];
            }

            return SummitGen.MAs;
        }

        /// <summary>
        /// Returns the mA station next to the current one, using the same chart choice, clamping
        /// and not-found rules as FindNextMasStation. With chart {100, 200, 320}: 200 Up gives 320,
        /// 320 Up stays 320, a current 250 is returned unchanged, and either chart being empty
        /// returns 0.
        /// </summary>
        private int FindNextMaStation(SearchDirection dir)
        {
            if (SummitGen.MaxLargeMaStations == 0 || SummitGen.MaxSmallMaStations == 0)
            {
                logger.Error("mA Charts are not available");
                return 0;
            }

            int maIndex;
            int[] maChart;
            int maIndexMax;
            if (SummitGen.FocalSpot == "L")
            {
                maIndex = Array.IndexOf(SummitGen.MaLargeChart, SummitGen.MA);
                maChart = SummitGen.MaLargeChart;
                maIndexMax = SummitGen.MaxLargeMaStations - 1;
            }
            else
            {
                maIndex = Array.IndexOf(SummitGen.MaSmallChart, SummitGen.MA);
                maChart = SummitGen.MaSmallChart;
                maIndexMax = SummitGen.MaxSmallMaStations - 1;
            }

            if (maIndex != -1)
            {
                if (dir == SearchDirection.Up)
                {
                    maIndex += 1;
                    if (maIndex > maIndexMax)
                        maIndex = maIndexMax;
                }
                else
                {
                    maIndex -= 1;
                    if (maIndex < 0)
                        maIndex = 0;
                }
                return maChart[maIndex];
            }

            return SummitGen.MA;
        }

        private void WsWallBtn_Click(object sender, RoutedEventArgs e)
        {
            // Receptor buttons set the same codes as the VGI receptor commands: W wall, T table, N
            // table top.
            SummitGen.ReceptorInuse = "W";
            UpdateGenReceptor();

        }

        private void WsTableBtn_Click(object sender, RoutedEventArgs e)
        {
            SummitGen.ReceptorInuse = "T";
            UpdateGenReceptor();
        }

        private void WsTableTopBtn_Click(object sender, RoutedEventArgs e)
        {
            SummitGen.ReceptorInuse = "N";
            UpdateGenReceptor();

        }

        /// <summary>
        /// Sends the technique only when no request is running, power-on has completed and no error
        /// is pending. Otherwise the new values stay on SummitGen and are not retried here. The
        /// flag is raised around the call so other callers skip while it runs.
        /// </summary>
        private void UpdateGenTechnique()
        {
            if (WaitingForGenReply == false && SummitGen.PowerOnStatus == (int)Generator.ePowerOnStatus.PowerOnCompleted && SummitGen.ErrMsgType == 0)
            {
                WaitingForGenReply = true;
                if (!SummitGen.UpdateGenTechniques())
                {
                    logger.Error("Generator Failed to update technique");
                    model.ConsoleMessage = "Generator Failed to update Technique";
                }
                WaitingForGenReply = false;
            }
        }

        private void UpdateGenReceptor()
        {
            // Same guard as UpdateGenTechnique. AEC control availability is updated only when the
            // receptor is actually sent.
            if (WaitingForGenReply == false && SummitGen.PowerOnStatus == (int)Generator.ePowerOnStatus.PowerOnCompleted && SummitGen.ErrMsgType == 0)
            {
                WaitingForGenReply = true;
                if (!SummitGen.UpdateGenReceptor())
                {
                    logger.Error("Generator Failed to update Receptor");
                    model.ConsoleMessage = "Generator Failed to update Receptor";
                }

                if (SummitGen.ReceptorInuse.Equals("T") && SummitGen.TableAECAvail == 1)
                {
                    model.IsAecControlEnabled = true;
                }
                else if (SummitGen.ReceptorInuse.Equals("W") && SummitGen.WallAECAvail == 1)
                {
                    model.IsAecControlEnabled = true;
                }
                else
                {
                    model.IsAecControlEnabled = false;
                }
                WaitingForGenReply = false;
            }
        }

        private void UpdateGenDensity()
        {
            // Same guard as UpdateGenTechnique. A failure is logged and shown on the console.
            if (WaitingForGenReply == false && SummitGen.PowerOnStatus == (int)Generator.ePowerOnStatus.PowerOnCompleted && SummitGen.ErrMsgType == 0)
            {
                WaitingForGenReply = true;
                if (!SummitGen.UpdateGenDensity())
                {
                    logger.Error("Generator Failed to update Density");
                    model.ConsoleMessage = "Generator Failed to update Density";
                }
                WaitingForGenReply = false;
            }
        }

        private void UpdateGenAecPosition()
        {
            // Same guard as UpdateGenTechnique, applied to the three chamber flags.
            if (WaitingForGenReply == false && SummitGen.PowerOnStatus == (int)Generator.ePowerOnStatus.PowerOnCompleted && SummitGen.ErrMsgType == 0)
            {
                WaitingForGenReply = true;
                if (!SummitGen.UpdateGenAecPosition())
                {
                    logger.Error("Generator Failed to update AEC Chamber Selection");
                    model.ConsoleMessage = "Generator Failed to update AEC Position";
                }
                WaitingForGenReply = false;
            }
        }



        private void mAsDownBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same station stepping as the VGI mAs commands, using the chart for the current focal
            // spot.
            SummitGen.MAs = FindNextMasStation(SearchDirection.Down);
            UpdateGenTechnique();

        }

        private void mAsUpBtn_Click(object sender, RoutedEventArgs e)
        {
            SummitGen.MAs = FindNextMasStation(SearchDirection.Up);
            UpdateGenTechnique();
        }

        private void mADownBtn_Click(object sender, RoutedEventArgs e)
        {
            SummitGen.MA = FindNextMaStation(SearchDirection.Down);
            UpdateGenTechnique();
        }

        private void mAUpBtn_Click(object sender, RoutedEventArgs e)
        {
            SummitGen.MA = FindNextMaStation(SearchDirection.Up);
            UpdateGenTechnique();
        }

        private void FocalSpotSelectSmallBtn_Click(object sender, RoutedEventArgs e)
        {
            // Switches only from large to small. The technique is resent either way, even when the
            // spot was already small or empty.
            if (SummitGen.FocalSpot == "L")
            {
                SummitGen.FocalSpot = "S";
            }
            UpdateGenTechnique();
        }

        private void FocalSpotSelectLargeBtn_Click(object sender, RoutedEventArgs e)
        {
            // Switches only from small to large, and the technique is resent either way.
            if (SummitGen.FocalSpot == "S")
            {
                SummitGen.FocalSpot = "L";
            }
            UpdateGenTechnique();
        }

        private void AecLeftBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the left chamber between 1 and 0 and sends it. If all three chambers end up
            // off, density is reset to 0 and sent as well, the same rule the density handlers
            // apply.
            SummitGen.AecLeft = SummitGen.AecLeft == 1 ? 0 : 1;

            UpdateGenAecPosition();

            if ((SummitGen.AecLeft == 0) && (SummitGen.AecRight == 0) && (SummitGen.AecCenter == 0))
            {

                SummitGen.AecDensity = 0;
                UpdateGenDensity();
            }
        }

        private void AecCenterBtn_Click(object sender, RoutedEventArgs e)
        {

            // Same toggle-and-reset rule as the left chamber, applied to the center chamber.
            SummitGen.AecCenter = SummitGen.AecCenter == 1 ? 0 : 1;
            UpdateGenAecPosition();
            if ((SummitGen.AecLeft == 0) && (SummitGen.AecRight == 0) && (SummitGen.AecCenter == 0))
            {
                SummitGen.AecDensity = 0;
                UpdateGenDensity();
            }
        }

        private void AecRightBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle-and-reset rule as the left chamber, applied to the right chamber.
            SummitGen.AecRight = SummitGen.AecRight == 1 ? 0 : 1;
            UpdateGenAecPosition();
            if ((SummitGen.AecLeft == 0) && (SummitGen.AecRight == 0) && (SummitGen.AecCenter == 0))
            {
                SummitGen.AecDensity = 0;
                UpdateGenDensity();
            }
        }

        private void AecDensityUpBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as the VGI density up command: pinned to 0 with no chamber selected,
            // otherwise +25 up to 75, and no send when clamped.
            if ((SummitGen.AecLeft == 0) && (SummitGen.AecRight == 0) && (SummitGen.AecCenter == 0))
            {
                SummitGen.AecDensity = 0;
                UpdateGenDensity();
            }
            else
            {
                SummitGen.AecDensity += 25;
                if (SummitGen.AecDensity > 75)
                {
                    SummitGen.AecDensity = 75;
                }
                else
                {
                    UpdateGenDensity();
                }
            }
        }

        private void AecDensityDownBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same rule as the VGI density down command: pinned to 0 with no chamber selected,
            // otherwise -25 down to -75, and no send when clamped.
            if ((SummitGen.AecLeft == 0) && (SummitGen.AecRight == 0) && (SummitGen.AecCenter == 0))
            {
                SummitGen.AecDensity = 0;
                UpdateGenDensity();
            }
            else
            {
                SummitGen.AecDensity -= 25;
                if (SummitGen.AecDensity < -75)
                {
                    SummitGen.AecDensity = -75;
                }
                else
                {
                    UpdateGenDensity();
                }
            }
        }

        private void btnErrorOk_Click(object sender, RoutedEventArgs e)
        {
            // Acknowledges the pending generator error unless another request is running. The
            // error state itself is cleared only when a later error event reports ErrMsgType 0.
            if (WaitingForGenReply == false)
            {
                WaitingForGenReply = true;
                if (!SummitGen.AckGenErrorMessage())
                {
                    logger.Error("Generator Failed Error Acknowledge");
                    model.ConsoleMessage = "Generator Failed Error Acknowledge";
                }
                WaitingForGenReply = false;
            }

        }
    }
}
