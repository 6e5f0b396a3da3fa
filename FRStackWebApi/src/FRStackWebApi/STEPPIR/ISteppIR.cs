/*
 * Declares the contract for a SteppIR antenna controller: serial settings in SIrCom, enums for the
 * slice to follow and the antenna direction, and status values as raw numbers and display strings.
 * It also covers configuration parse, make and load, opening and closing the link, and commands
 * for direction, frequency, homing, calibration and autotrack.
 */
using Flex.Smoothlake.FlexLib;
using System.IO.Ports;


namespace FRStackWebApi.STEPPIR {
    public interface ISteppIR {
        /// <summary>
        /// Serial and behavior settings; any member left unset keeps the default shown, and port
        /// stays null until assigned.
        /// </summary>
        public class SIrCom {
            public string port { get; set; }
            public int baudRate { get; set; } = 0;
            public Parity parity { get; set; } = Parity.None;
            public StopBits stopBits { get; set; } = StopBits.None;
            public int followAnt { get; set; } = 0;
            public bool enabled { get; set; } = false;
            public bool syncManual { get; set; } = false;
            public int antTxInhibit { get; set; } = 0;
            public int antType { get; set; } = 0;
        }
        /// <summary>
        /// TXSLICE is 0 and each SLICEn maps to n + 1, so SLICE0 is 1 and SLICE7 is 8.
        /// </summary>
        public enum SteppIR_Ant { TXSLICE = 0, SLICE0 = 1, SLICE1 = 2, SLICE2 = 3, SLICE3 = 4, SLICE4 = 5, SLICE5 = 6, SLICE6 = 7, SLICE7 = 8 }
        /// <summary>
        /// FORWARD is zero and sets no bit, while THREEFOUR, REVERSE and BIDIR each occupy one
        /// distinct bit (0x20, 0x40, 0x80).
        /// </summary>
        public enum SteppIR_Dirs { FORWARD = 0, THREEFOUR = 0b00100000, REVERSE = 0b01000000, BIDIR = 0b10000000 }
        bool IsReceivingStatus { get; set; }

        string OpenStr { get; }
        string OpenBtnStr { get; }
        string OpenStateStr { get; }
        bool IsFrstackTrackManual { get; set; }
        string IsFrstackTrackManualStr { get; }

        bool IsConfigured();
        bool IsValid { get; }
        bool IsValidNoCat { get; }

        string StepVersion { get; }
        bool Autotrack { get; }
        SteppIR_Dirs StepDir { get; }
        string StepDirStr { get; }
        int StepFreq { get; }
        int SliceFreq { get; }
        string DispStepFreq { get; }
        string DispSliceFreq { get; }
        bool TxInhibit { get; }
        int AntState { get; }
        string AntStateStr { get; }
        int FollowAnt { get; }
        string FollowAntStr { get; }
        SIrCom ParseConfig();
        /// <summary>
        /// Because it is static abstract, each implementing class supplies its own MakeConfig,
        /// which turns an SIrCom into a string and is called on a type, not an instance.
        /// </summary>
        static abstract string MakeConfig(SIrCom cfg);
        void LoadConfig();
        bool IsBeam { get; }
        string BeamVertStr { get; }
        void OpenSIR();
        void CloseSIR();

        bool CheckSlice(Slice s);
        void SetSteppIR(SteppIR_Dirs dir);
        void SetSliceFreq(int freq);
        void setSyncFrstackTrack();
        void SetDirForward();
        void SetDirReverse();
        void SetDirBiDirOr34();
        void setHome();
        void setCalibrate();
        void setAutotrackState(bool state = true);
        void setFreq(double freq);
        void setFreq(string param);
        void setFollowAnt(int iant);
        void SendMessage(int freq, SteppIR_Dirs dir, byte cmd);

        void Close();
    }
}
