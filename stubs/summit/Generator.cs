// STAND-IN: this is not the generator's driver library. The real summit.Generator drives the
// X-ray generator on a serial port; neither the library nor the device can be had here. This
// plain stand-in keeps the generator's state in memory, answers as the generator would and
// opens no port. It has only the members that the console uses.
namespace summit
{
    /// <summary>
    /// Keeps the generator's state in plain properties and raises event flags instead of answering
    /// from a device. Most commands set GenUserEvent to 1 and return true. RequestGenParameters
    /// also fills fixed charts and a starting technique and sets GenConfEvent. AckGenErrorMessage
    /// clears the error and sets GenErrorEvent. TurnOn goes straight to PowerOnCompleted with no
    /// progress step, and OpenGeneratorComPort succeeds for any non-empty port name.
    /// </summary>
    public class Generator
    {
        public enum PowerOnOffType
        {
            Standard
        }

        public enum ePowerOnStatus
        {
            PowerOnProgress = 1,
            PowerOnCompleted = 2
        }

        public const int COMMAND_ERR_CLEAR_TYPE = 1;
        public const int COMMAND_ERR_RESET_TYPE = 2;
        public const int COMMAND_ERR_RESTART_GEN_TYPE = 3;

        // Events: set to 1 when they happen, taken by the caller with Interlocked.Exchange(ref field, 0)
        public int GenActionEvent;
        public int GenUserEvent;
        public int GenConfEvent;
        public int GenErrorEvent;
        public int GenComLostEvent;
        public int GenComReestablishedEvent;

        public int RetryCount { get; set; }
        public int PowerOnStatus { get; private set; }

        // Configuration
        public string Model { get; private set; }
        public string GenSwVersion { get; private set; }
        public string ConSwVersion { get; private set; }
        public int MaxKw { get; private set; }
        public int MinkVp { get; private set; }
        public int MaxkVp { get; private set; }
        public int[] MaSmallChart { get; private set; } = new int[0];
        public int[] MaLargeChart { get; private set; } = new int[0];
        public float[] MAsSmallChart { get; private set; } = new float[0];
        public float[] MAsLargeChart { get; private set; } = new float[0];
        public int MaxSmallMaStations => MaSmallChart.Length;
        public int MaxLargeMaStations => MaLargeChart.Length;
        public int MaxSmallmAsStations => MAsSmallChart.Length;
        public int MaxLargemAsStations => MAsLargeChart.Length;
        public int TableReceptor { get; private set; }
        public int WallReceptor { get; private set; }
        public int TableAECAvail { get; private set; }
        public int WallAECAvail { get; private set; }

        // Technique
        public int KVp { get; set; }
        public int MA { get; set; }
        public float MAs { get; set; }
        public string FocalSpot { get; set; } = string.Empty;
        public string ReceptorInuse { get; set; } = string.Empty;
        public int AecLeft { get; set; }
        public int AecCenter { get; set; }
        public int AecRight { get; set; }
        public int AecDensity { get; set; }

        // Status and errors
        public int PrepStat { get; private set; }
        public int ExposeStat { get; private set; }
        public int ResetStat { get; set; }
        public int ErrMsgType { get; private set; }
        public string GenErrMsg { get; private set; } = string.Empty;
        public float PostmAs { get; private set; }
        public int PostmAsErr { get; set; }
        public int PostmAsRx { get; set; }

        public bool OpenGeneratorComPort(string port, bool reconnect)
        {
            return !string.IsNullOrEmpty(port);
        }

        public void CloseGeneratorComPort()
        {
            // no port was opened
        }

        public bool TurnOn(PowerOnOffType type)
        {
            PowerOnStatus = (int)ePowerOnStatus.PowerOnCompleted;
            return UserEvent();
        }

        public bool TurnOff()
        {
            PowerOnStatus = 0;
            return UserEvent();
        }

        public bool RequestGenParameters()
        {
            Model = "Summit stand-in";
            GenSwVersion = "0.0";
            ConSwVersion = "0.0";
            MaxKw = 50;
            MinkVp = 40;
            MaxkVp = 150;

            MaSmallChart = new int[] { 50, 100, 160, 200 };
            MaLargeChart = new int[] { 100, 160, 200, 250, 320, 400, 500 };
            MAsSmallChart = new float[] { 0.5f, 1f, 2f, 4f, 8f, 16f, 32f };
            MAsLargeChart = new float[] { 1f, 2f, 4f, 8f, 16f, 32f, 64f, 125f };

            TableReceptor = 1;
            WallReceptor = 1;
            TableAECAvail = 1;
            WallAECAvail = 1;

            // starting technique, on the large focus charts
            FocalSpot = "L";
            KVp = 70;
            MA = MaLargeChart[2];
            MAs = MAsLargeChart[3];
            ReceptorInuse = "T";
            AecLeft = 0;
            AecCenter = 1;
            AecRight = 0;
            AecDensity = 0;

            GenConfEvent = 1;
            return UserEvent();
        }

        public bool UpdateGenTechniques() => UserEvent();

        public bool UpdateGenReceptor() => UserEvent();

        public bool UpdateGenDensity() => UserEvent();

        public bool UpdateGenAecPosition() => UserEvent();

        public bool AckGenErrorMessage()
        {
            ErrMsgType = 0;
            GenErrMsg = string.Empty;
            GenErrorEvent = 1;
            return true;
        }

        // The generator reports the state it now holds
        private bool UserEvent()
        {
            GenUserEvent = 1;
            return true;
        }
    }
}
