/*
 * Controls a SteppIR antenna controller over a serial port and keeps radio slices and the
 * controller in step. LoadConfig parses a nine-field setting; Open then opens the port, sends an
 * 'R' command and a first status poll, and starts a one-shot timer that polls again every 3 s.
 * Received bytes collect in WorkingBytes and are cut into CR-ended frames. Each 11-byte status
 * frame updates frequency, direction, autotrack, antenna state and version, and each update raises
 * PropertyChanged. After every frame the last command may be resent until the status shows it took
 * effect, then a queued follow-up command is sent. CheckSlice feeds slice frequencies in and sets
 * or clears the radio's TX inhibit from the reported antenna state.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Flex.Smoothlake.FlexLib;
using FRStackWebApi.Models;
using Microsoft.Extensions.Logging;

namespace FRStackWebApi.STEPPIR;
/// <summary>
/// This is the class that handles the SteppIR controls. 
/// </summary>
public class SteppIRBase : ISteppIR, INotifyPropertyChanged, IDisposable
{
    // SVC Config
    private SerialPort? comport;
    /// <summary>
    /// Records that CheckSlice set the radio's TXInhibit itself, so that CheckSlice clears only an
    /// inhibit it set.
    /// </summary>
    private bool txInhibitSetByMe = false;
    protected SvcConfigOptions svcConfig;
    protected ILogger _logger;
    /// <summary>
    /// Selects the setting: 2 reads SteppIR2ComPort, and any other value reads SteppIRComPort.
    /// </summary>
    public int ID;
    public static SteppIRBase Instance1, Instance2;
    // runtime vars
    bool waitingForStatus = false;
    /// <summary>
    /// Raw flag. The public property masks it with antType bit 2, but SetSliceFreq and the manual
    /// setFreq methods read this field directly.
    /// </summary>
    bool isFrstackTrackManual = false;
    string stepVer;
    bool autotrack = false;
    int antState = 0;
    int stepFreq = 0;
    int sliceFreq = 0;
    /// <summary>
    /// 0 means follow the transmit slice; 1 to 8 select a slice letter through followAnt - 1 + 'A',
    /// so 2 selects slice B.
    /// </summary>
    int followAnt = 0;
    ISteppIR.SteppIR_Dirs stepDir = ISteppIR.SteppIR_Dirs.FORWARD;
    /// <summary>
    /// Each instance holds the configuration loaded from its own setting (see ParseConfig).
    /// </summary>
    ISteppIR.SIrCom? theCfg = null;
    Timer? pollTimer = null;
    /// <summary>
    /// This field is static, so every instance shares the guard. While any instance is inside
    /// Sport_DataReceived, receive events on all instances return without reading.
    /// </summary>
    static bool inRec = false;
    /// <summary>
    /// lastFreq and lastSirDirs hold the arguments of the last command written, so that the receive
    /// handler can resend it unchanged.
    /// </summary>
    int lastFreq;
    ISteppIR.SteppIR_Dirs lastSirDirs;
    /// <summary>
    /// Serialises port writes and the spacing between them. SendMessage(cmdlet[]) holds it across a
    /// whole batch, and C# locks are reentrant, so SendMessageInternal can take it again inside the
    /// batch.
    /// </summary>
    object protect = new object();
    protected void OnPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    #region CONSTRUCTION

    /// <summary>
    /// Protected and empty. svcConfig, _logger and ID are not set here, yet IsConfigured,
    /// ParseConfig and the logging calls read them.
    /// </summary>
    protected SteppIRBase()
    {
    }

    /// <summary>
    /// Runs Close, which stops the timer, disposes the port and raises PropertyChanged.
    /// </summary>
    ~SteppIRBase()
    {
        Close();
    }

    /// <summary>
    /// implements the INotifyPropertyChanged interface.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Set by getStatus to true only when the last 11-byte status frame arrived within the previous
    /// 10 s.
    /// </summary>
    public bool IsReceivingStatus { get; set; } = false;

    public string OpenBtnStr => comport != null ? BuildConfig.di(1113501631) : BuildConfig.di(1113501568);
    public string OpenStr => IsValid ? BuildConfig.di(1113492736) : BuildConfig.di(1113492787);

    public string OpenStateStr => comport != null ? BuildConfig.di(1113501289) + comport.PortName : BuildConfig.di(1113501301);

    public bool IsFrstackTrackManual
    {
        // True only when the flag is set and antType has bit 2. For example, antType 3 allows
        // manual tracking, while antType 1 always yields false.
        get => isFrstackTrackManual && ((theCfg?.antType & 2) ?? 0) != 0;
        set
        {
            // The masked value is stored, so assigning true when antType lacks bit 2 stores false.
            isFrstackTrackManual = value && ((theCfg?.antType & 2) ?? 0) != 0;
            OnPropertyChanged(BuildConfig.di(1113501248));
        }
    }
    /// <summary>
    /// Three cases: empty while the port is closed, a fixed string when antType lacks bit 2, and
    /// otherwise an on or off string.
    /// </summary>
    public string IsFrstackTrackManualStr =>
        IsValid
        ? IsValidNoCat
            ? IsFrstackTrackManual ? BuildConfig.di(1113501233) : BuildConfig.di(1113501246)
            : BuildConfig.di(1113501227)
        : string.Empty;

    /// <summary>
    /// Checks only that the port setting is non-empty; ParseConfig does the validation later.
    /// </summary>
    public bool IsConfigured()
    {
        string? cfg = ID == 2 ? svcConfig.SteppIR2ComPort : svcConfig.SteppIRComPort;
        return !string.IsNullOrEmpty(cfg);
    }
    public bool IsValid => comport != null;
    /// <summary>
    /// Requires an open port and antType bit 2. With both, SetSliceFreq passes slice frequencies on
    /// to the controller.
    /// </summary>
    public bool IsValidNoCat => comport != null && ((theCfg?.antType & 2) ?? 0) != 0;
    public string StepVersion
    {
        get => stepVer;
        set
        {
            stepVer = value;
            OnPropertyChanged(BuildConfig.di(1113501195));
        }
    }

    public ISteppIR.SteppIR_Dirs StepDir
    {
        get => stepDir;
        protected set
        {
            stepDir = value;
            OnPropertyChanged(BuildConfig.di(1113501205));
            OnPropertyChanged(BuildConfig.di(1113501419));
        }
    }

    /// <summary>
    /// Known directions map to fixed strings. Any other value gets a prefix plus the number,
    /// formatted with a configured format.
    /// </summary>
    public string StepDirStr =>
        IsValid
        ? $@"{StepDir switch
        {
            ISteppIR.SteppIR_Dirs.FORWARD => BuildConfig.di(1113501428),
            ISteppIR.SteppIR_Dirs.REVERSE => BuildConfig.di(1113501390),
            ISteppIR.SteppIR_Dirs.BIDIR => BuildConfig.di(1113501376),
            ISteppIR.SteppIR_Dirs.THREEFOUR => BuildConfig.di(1113501401),
            _ => BuildConfig.di(1113501395) + StepDir.ToString(BuildConfig.di(1113495898)),
        }}"
        : string.Empty;

    public int StepFreq
    {
        get => stepFreq;
        protected set
        {
            stepFreq = value;
            OnPropertyChanged(BuildConfig.di(1113501344));
            OnPropertyChanged(BuildConfig.di(1113501367));
        }
    }
    public int SliceFreq
    {
        get => sliceFreq;
        protected set
        {
            sliceFreq = value;
            OnPropertyChanged(BuildConfig.di(1113501314));
            OnPropertyChanged(BuildConfig.di(1113501330));
        }
    }

    /// <summary>
    /// Converts Hz to MHz, so 14074000 becomes 14.074 before formatting. The result is empty while
    /// the port is closed.
    /// </summary>
    public string DispStepFreq => comport == null ? string.Empty : (stepFreq / 1000000.0).ToString(BuildConfig.di(1113497117));

    public string DispSliceFreq
    {
        get => (sliceFreq / 1000000.0).ToString(BuildConfig.di(1113497117));
    }
    public bool Autotrack
    {
        get => autotrack;
        protected set
        {
            // Notifies only on a real change, so repeated status frames with the same flag raise
            // no events.
            if (!autotrack.Equals(value))
            {
                autotrack = value;
                OnPropertyChanged(BuildConfig.di(1113500030));
            }
        }
    }

    public bool TxInhibit
    {
        // Any nonzero antenna-state bit counts as an inhibit condition for CheckSlice.
        get => antState != 0;
    }
    public int AntState
    {
        get => antState;
        protected set
        {
            // Only a changed value notifies. Three names are raised because TxInhibit and
            // AntStateStr derive from this value.
            if (!antState.Equals(value))
            {
                antState = value;
                OnPropertyChanged(BuildConfig.di(1113499982));
                OnPropertyChanged(BuildConfig.di(1113499997));
                OnPropertyChanged(BuildConfig.di(1113499949));
            }
        }
    }

    /// <summary>
    /// Appends one fragment for each of bits 0x01, 0x04, 0x08, 0x10 and 0x20 that is set, in that
    /// order. Other bits add nothing, so 0x02 alone gives an empty string while TxInhibit is true.
    /// </summary>
    public string AntStateStr =>
        AntState == 0
            ? string.Empty
            : $@"{((antState & 0x01) != 0 ? BuildConfig.di(1113497201) : string.Empty)}{((antState & 0x04) != 0 ? BuildConfig.di(1113499967) : string.Empty)}{((antState & 0x08) != 0 ? BuildConfig.di(1113499953) : string.Empty)}{((antState & 0x20) != 0 ? BuildConfig.di(1113499908) : string.Empty)}{((antState & 0x010) != 0 ? BuildConfig.di(1113499935) : string.Empty)}";

    public int FollowAnt
    {
        get => followAnt;
        protected set
        {
            followAnt = value;
            OnPropertyChanged(BuildConfig.di(1113499922));
        }
    }
    /// <summary>
    /// 0 yields a fixed string. Otherwise a prefix is followed by the slice letter, so 3 gives 'C'.
    /// </summary>
    public string FollowAntStr => followAnt == 0 ? BuildConfig.di(1113500130) : $"{BuildConfig.di(1113500145)}{(char)(followAnt - 1 + 'A')}";

    /// <summary>
    /// Expects exactly nine comma-separated fields: port, baud rate, parity, stop bits, followAnt,
    /// enabled, syncManual, antTxInhibit and antType. It returns null when the setting is missing,
    /// has another field count or has an empty port. Malformed numbers, booleans or enum names
    /// throw from the Parse calls, and nothing here catches them.
    /// </summary>
    public ISteppIR.SIrCom? ParseConfig()
    {
        string[]? strs = (ID == 2 ? svcConfig.SteppIR2ComPort : svcConfig.SteppIRComPort)?.Split(',');
        if (strs == null || strs.Length != 9 || string.IsNullOrEmpty(strs[0]))
            return null;
        ISteppIR.SIrCom cfg = new()
        {
            port = strs[0],
            baudRate = int.Parse(strs[1]),
            parity = (Parity)Enum.Parse(typeof(Parity), strs[2], true),
            stopBits = (StopBits)Enum.Parse(typeof(StopBits), strs[3], true),
            followAnt = int.Parse(strs[4]),
            enabled = bool.Parse(strs[5]),
            syncManual = bool.Parse(strs[6]),
            antTxInhibit = int.Parse(strs[7]),
            antType = int.Parse(strs[8]),
        };
        return cfg;
    }

    /// <summary>
    /// Writes the nine fields in the order ParseConfig reads them. Enums go out by name, and
    /// ParseConfig parses names case-insensitively.
    /// </summary>
    public static string MakeConfig(ISteppIR.SIrCom cfg) => $@"{cfg.port}{BuildConfig.di(1113496112)}{cfg.baudRate}{BuildConfig.di(1113496112)}{cfg.parity}{BuildConfig.di(1113496112)}{cfg.stopBits}{BuildConfig.di(1113496112)}{cfg.followAnt}{BuildConfig.di(1113496112)}{cfg.enabled}{BuildConfig.di(1113496112)}{cfg.syncManual}{BuildConfig.di(1113496112)}{cfg.antTxInhibit}{BuildConfig.di(1113496112)}{cfg.antType}";

    /// <summary>
    /// Overwrites theCfg even when parsing yields null, so an invalid setting leaves no
    /// configuration. The port is opened only when the enabled field is true.
    /// </summary>
    public void LoadConfig()
    {
        theCfg = ParseConfig();

        if (theCfg == null)
            return;
        IsFrstackTrackManual = theCfg.syncManual;
        OnPropertyChanged(BuildConfig.di(1113499997));
        OnPropertyChanged(BuildConfig.di(1113500102));
        OnPropertyChanged(BuildConfig.di(1113500123));
        if (theCfg.enabled)
        {
            OpenSIR();
        }
    }

    /// <summary>
    /// Also true while no configuration is loaded. SetDirBiDirOr34 picks between BIDIR and
    /// THREEFOUR on the same antType bit 1.
    /// </summary>
    public bool IsBeam => theCfg == null || (theCfg.antType & 1) == 0;

    public string BeamVertStr => IsBeam ? BuildConfig.di(1113500084) : BuildConfig.di(1113500069);

    /// <summary>
    /// Logs exceptions from Open instead of rethrowing them. These include a missing port, serial
    /// errors and a failed first status poll.
    /// </summary>
    public void OpenSIR()
    {
        try
        {
            if (IsConfigured())
            {
                Open();
                _logger.LogInformation(BuildConfig.di(1113500047));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, BuildConfig.di(1113499757));
        }
    }
    /// <summary>
    /// Does nothing unless a port is open. Close exceptions are logged.
    /// </summary>
    public void CloseSIR()
    {
        try
        {
            if (IsValid)
            {
                Close();
                _logger.LogInformation(BuildConfig.di(1113499770));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, BuildConfig.di(1113499736));
        }
    }
    /// <summary>
    /// Handles the inhibit first. An inhibit set here is released once the controller reports
    /// antState 0. If the radio is not inhibited and antState is nonzero, it inhibits when
    /// antTxInhibit is 3, or when it is 1 or 2 and the transmit antenna matches the port tied to
    /// that value. Then it takes a frequency from the slice, and it returns true only when it used
    /// the slice.
    /// </summary>
    public bool CheckSlice(Slice? s)
    {
        if (s != null)
        {
            if (txInhibitSetByMe && s.Radio.TXInhibit)
            {
                if (!TxInhibit)
                {
                    if (s?.Radio?.TransmitSlice is Slice tx)
                    {
                        txInhibitSetByMe = false;
                        s.Radio.TXInhibit = false;
                    }
                }
            }
            else
            {
                if (!s.Radio.TXInhibit)
                {
                    if (TxInhibit)
                    {
                        if (s?.Radio?.TransmitSlice is Slice tx &&
                            (
                                (theCfg.antTxInhibit == 3) ||
                                (tx.TXAnt == BuildConfig.di(1113493632) && theCfg.antTxInhibit == 1) ||
                                (tx.TXAnt == BuildConfig.di(1113493659) && theCfg.antTxInhibit == 2))
                            )
                        {
                            txInhibitSetByMe = true;
                            s.Radio.TXInhibit = true;
                        }
                    }
                    else
                    {
                        txInhibitSetByMe = false;
                    }
                }
            }



            // With followAnt 0, only the transmit slice counts, and the TX offset is added. For
            // example, Freq 14.074 and offset 0.0005 give 14074500 Hz after flooring.
            if (followAnt == 0)
            {
                if (!s.IsTransmitSlice)
                    return false;
                SetSliceFreq((int)Math.Floor((s.Freq + s.TXOffsetFreq) * 1000000.0));
                return true;
            }

            // Matches the slice letter against followAnt. For example, followAnt 1 matches slice
            // "A". The plain receive frequency is used, without the TX offset.
            if (s?.Letter?.Length > 0 && followAnt - 1 == s.Letter[0] - 'A')
            {
                SetSliceFreq((int)Math.Floor(s.Freq * 1000000.0));
                return true;

            }
        }
        return false;
    }

    /// <summary>
    /// Close runs first and sets shuttingdown, so the flag is cleared again under the lock before
    /// anything can start the timer.
    /// </summary>
    void Open()
    {
        Close(); // just in case, close and open!
        lock (this)
        {
            shuttingdown = false;
            if (theCfg == null || string.IsNullOrEmpty(theCfg.port))
                throw new ApplicationException(BuildConfig.di(1113499700));

            if (comport == null)
            {
                SerialPort sport = new SerialPort(theCfg.port);

                sport.BaudRate = theCfg.baudRate;
                sport.Parity = theCfg.parity;
                sport.StopBits = theCfg.stopBits;
                FollowAnt = theCfg.followAnt;
                // RTS and DTR are raised and both timeouts are 1 s. The DataReceived handler is
                // attached before Open, so bytes that arrive right after opening are still
                // handled.
                sport.RtsEnable = true;
                sport.DtrEnable = true;
                sport.ReadTimeout = 1000;
                sport.WriteTimeout = 1000;
                sport.DataReceived += Sport_DataReceived;
                sport.Open();
                comport = sport;
                OnPropertyChanged(BuildConfig.di(1113502589));
                OnPropertyChanged(BuildConfig.di(1113499679));

                // 'R' is sent before the first status poll. If that poll reports failure, the port
                // is closed again and Open throws; otherwise polling goes on, answered or not.
                setAutotrackState();
                // getStatus returns false only on an exception or a missing port. A poll skipped
                // because protect was busy still returns true.
                if (getStatus())
                {
                    OnPropertyChanged(BuildConfig.di(1113499882));
                    OnPropertyChanged(BuildConfig.di(1113499896));
                    OnPropertyChanged(BuildConfig.di(1113499849));
                    startTimer();
                    return;
                }
            }
        }
        // Reached when the first poll fails. The port is closed again so that a half-opened state
        // is not kept.
        Close();
        throw new ApplicationException(BuildConfig.di(1113499860));
    }
    /// <summary>
    /// The timer is one-shot and is re-armed only after each poll finishes, so polls never overlap.
    /// If the port is gone when it fires, it is not re-armed, but the field stays set until
    /// stopTimer clears it.
    /// </summary>
    private void startTimer()
    {
        if (pollTimer == null && !shuttingdown)
        {
            pollTimer = new Timer((state) =>
            {
                if (IsValid)
                {
                    getStatus();
                    // Close and Open drop or replace the timer under this lock.
                    lock (this)
                    {
                        if (!shuttingdown)
                            pollTimer?.Change(3000, Timeout.Infinite);
                    }
                }
            }, null, 3000, Timeout.Infinite);
        }
    }
    /// <summary>
    /// Clearing the field lets the next startTimer create a new timer.
    /// </summary>
    private void stopTimer()
    {
        if (pollTimer != null)
        {
            pollTimer.Dispose();
        }
        pollTimer = null;
    }

    /// <summary>
    /// Persists across receive events, so a frame split over several reads waits here until its CR
    /// arrives.
    /// </summary>
    List<byte> WorkingBytes = new();
    /// <summary>
    /// Stays MinValue until the first status frame, so getStatus reports IsReceivingStatus false
    /// before then.
    /// </summary>
    DateTime lastStatusRead = DateTime.MinValue;
    /// <summary>
    /// Sequence number used only in debug logs. It wraps from Int32.MaxValue back to 1.
    /// </summary>
    int sendidx = 0;
    /// <summary>
    /// A CR before index 10 may be a data byte of an 11-byte status frame: it ends a frame only
    /// once 11 bytes are in and the 11th is not a CR.
    /// </summary>
    private bool EndsFrame(int ix) =>
        WorkingBytes[ix] == 13 && (ix >= 10 || (WorkingBytes.Count > 10 && WorkingBytes[10] != 13));

    /// <summary>
    /// Reads every byte now available, appends it to the buffer, and parses complete frames until
    /// no frame end remains. After each frame it drives the resend logic.
    /// </summary>
    private void Sport_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!shuttingdown && !inRec)
        {
            inRec = true;
            try
            {
                byte[] work = new byte[comport!.BytesToRead];
                comport.Read(work, 0, work.Length);
                WorkingBytes.AddRange(work);
                int idx = -1;    // find cr
                for (int ix = 0; ix < WorkingBytes.Count; ix++)
                {
                    if (EndsFrame(ix))
                    {
                        idx = ix;
                        break;
                    }
                }
                // A CR ends a frame, a lone CR included. Every pass parses one frame and then
                // searches the rest of the buffer again.
                while (idx >= 0) // possible full packet
                {
                    waitingForStatus = false;
                    try
                    {
                        // The frame includes its CR and is removed from the buffer before parsing.
                        // A frame that fails to parse is dropped, and the loop still moves on.
                        var res = WorkingBytes.GetRange(0, idx + 1);
                        if (_logger.IsEnabled(LogLevel.Debug))
                        {
                            StringBuilder sb = new();
                            foreach (byte b in res)
                                sb.AppendFormat(BuildConfig.di(1113499825), b);
                            _logger.LogDebug($"{BuildConfig.di(1113499782)}{res.Count}{BuildConfig.di(1113499795)}{sb.ToString()}{BuildConfig.di(1113500517)}");
                        }
                        WorkingBytes.RemoveRange(0, idx + 1);
                        // Only 11-byte frames are status. Shorter frames, such as a lone CR, are
                        // discarded, but they still count as a reply for the resend logic below.
                        if (res.Count == 11)
                        {
                            // update step freq & pointing dir
                            int freq = ((res[3] << 16) + (res[4] << 8) + res[5]) * 10;
                            // Bytes 3 to 5 are a big-endian count of 10 Hz steps. For example,
                            // 0x15 0x79 0xA8 is 1407400, times 10 gives 14074000 Hz. A zero keeps
                            // the previous StepFreq.
                            if (freq > 0)
                                StepFreq = freq;
                            // In the status byte, bit 0x04 is autotrack and the top three bits are
                            // the direction. A direction value outside the four known ones leaves
                            // StepDir unchanged.
                            int stat = res[7];
                            Autotrack = (stat & 0x04) != 0;
                            switch ((ISteppIR.SteppIR_Dirs)(stat & 0xE0))
                            {
                                case ISteppIR.SteppIR_Dirs.FORWARD: StepDir = ISteppIR.SteppIR_Dirs.FORWARD; break;
                                case ISteppIR.SteppIR_Dirs.THREEFOUR: StepDir = ISteppIR.SteppIR_Dirs.THREEFOUR; break;
                                case ISteppIR.SteppIR_Dirs.REVERSE: StepDir = ISteppIR.SteppIR_Dirs.REVERSE;  break;
                                case ISteppIR.SteppIR_Dirs.BIDIR: StepDir = ISteppIR.SteppIR_Dirs.BIDIR;  break;
                            }
                            AntState = res[6];
                            StepVersion = $"{(char)res[8]}{(char)res[9]}";
                            lastStatusRead = DateTime.Now;
                            if (_logger.IsEnabled(LogLevel.Debug))
                                _logger.LogDebug($"{lastStatusRead.ToString(BuildConfig.di(1113497056))}{BuildConfig.di(1113494104)}{sendidx.ToString(BuildConfig.di(1113500536))}{BuildConfig.di(1113500530)}{freq}{BuildConfig.di(1113500511)}{AntState.ToString(BuildConfig.di(1113492763))}{BuildConfig.di(1113500456)}{stat.ToString(BuildConfig.di(1113492763))}{BuildConfig.di(1113500474)}{StepVersion}");
                            if (sendidx == Int32.MaxValue)
                                sendidx = 0;
                            sendidx++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, BuildConfig.di(1113500430));
                    }
                    idx = -1;    // find cr
                    for (int ix = 0; ix < WorkingBytes.Count; ix++)
                    {
                        if (EndsFrame(ix))
                        {
                            idx = ix;
                            break;
                        }
                    }
                    // lastCounter below 10 means the last command is still being checked. 'R' is
                    // resent while autotrack shows off, and 'U' while it shows on. '1' is resent
                    // while the reported direction differs, but only while antState is 0. 'S' and
                    // 'V' are resent while antState stays 0. Any other command, or a nonzero
                    // antState in those cases, ends the check. At most 10 resends follow any one
                    // frame-driven sequence.
                    if (lastCounter < 10)
                    {
                        if ((lastCommand == 0x52 && !Autotrack) || lastCommand == 0x55 && Autotrack)
                        {
                            ++lastCounter;
                            SendMessageInternal(lastFreq, lastSirDirs, lastCommand);
                        }
                        else if (lastCommand == 0x31 &&
                          ((lastSirDirs == ISteppIR.SteppIR_Dirs.FORWARD && StepDir != ISteppIR.SteppIR_Dirs.FORWARD)
                              || (lastSirDirs == ISteppIR.SteppIR_Dirs.REVERSE && StepDir != ISteppIR.SteppIR_Dirs.REVERSE)
                              || (lastSirDirs == ISteppIR.SteppIR_Dirs.BIDIR && StepDir != ISteppIR.SteppIR_Dirs.BIDIR)
                              || (lastSirDirs == ISteppIR.SteppIR_Dirs.THREEFOUR && StepDir != ISteppIR.SteppIR_Dirs.THREEFOUR)
                          ))
                        {
                            if (AntState == 0)
                            {
                                lastCounter++;
                                SendMessageInternal(lastFreq, lastSirDirs, lastCommand);
                            }
                            else
                                lastCounter = 10; // finished
                        }
                        else if (lastCommand == 0x53 || lastCommand == 0x56)
                        {
                            if (AntState == 0)
                            {
                                lastCounter++;
                                SendMessageInternal(lastFreq, lastSirDirs, lastCommand);
                            }
                            else
                                lastCounter = 10;
                        }
                        else
                            lastCounter = 10;
                    }
                    // Once the check ends, the queued follow-up is sent with the same frequency
                    // and direction, and its counter restarts, so it is checked too. For example,
                    // SetSteppIR without autotrack sends 'R', then '1'.
                    if (lastCounter >= 10 && followCommand > 0)
                    {
                        lastCommand = followCommand;
                        lastCounter = 0;
                        followCommand = 0;
                        SendMessageInternal(lastFreq, lastSirDirs, lastCommand);
                    }
                }
                // Polling also starts once no complete frame is left. startTimer does nothing if
                // a timer already exists or shutdown has begun.
                startTimer();
            }
            finally { inRec = false; }
        }
    }

    #endregion

    #region PUBLIC INTERFACES
    /// <summary>
    /// Uses the current StepFreq, seeded from SliceFreq when no status has supplied one yet.
    /// Without autotrack, 'R' goes first and '1' is queued as the follow-up; otherwise '1' is sent
    /// directly.
    /// </summary>
    public void SetSteppIR(ISteppIR.SteppIR_Dirs dir)
    {
        if (comport == null)
            return;
        if (StepFreq == 0 && SliceFreq > 0)
            StepFreq = SliceFreq;
        if (!Autotrack)
        {
            followCommand = 0x31;
            SendMessage(StepFreq, dir, (byte)'R');
        }
        else
        {
            SendMessage(StepFreq, dir, (byte)'1');
        }
    }
    public void SetSliceFreq(int freq)
    {
        // Compares at 100 Hz steps. 14074000 and 14074050 both give 140740 and are ignored, while
        // 14074100 gives 140741 and updates.
        if (SliceFreq / 100 != freq / 100)
        {
            SliceFreq = freq;
            if (IsValidNoCat && !isFrstackTrackManual)
            {
                StepFreq = SliceFreq;
                SendMessage(StepFreq, StepDir, (byte)'1');
            }
        }
    }
    /// <summary>
    /// In manual tracking, pushes the last known slice frequency to the controller on request.
    /// </summary>
    public void setSyncFrstackTrack()
    {
        if (IsValid && isFrstackTrackManual && SliceFreq != 0)
        {
            StepFreq = SliceFreq;
            SendMessage(SliceFreq, StepDir, (byte)'1');
        }
    }
    /// <summary>
    /// Takes MHz and floors it to Hz, so 14.25 becomes 14250000. It acts only in manual tracking,
    /// and exceptions are discarded.
    /// </summary>
    public void setFreq(double freq)
    {
        try
        {
            if (IsValid && isFrstackTrackManual && freq > 0)
            {
                int ifreq = (int)Math.Floor(freq * 1000000.0);
                StepFreq = ifreq;
                SendMessage(ifreq, StepDir, (byte)'1');
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Parses with the invariant culture, so "14.25" reads the same under any locale. Text that
    /// does not parse is ignored silently.
    /// </summary>
    public void setFreq(string freq)
    {
        try
        {
            if (IsValid && isFrstackTrackManual && !string.IsNullOrEmpty(freq))
            {
                int ifreq = (int)Math.Floor(Convert.ToDouble(freq, CultureInfo.InvariantCulture) * 1000000.0);
                StepFreq= ifreq;
                SendMessage(ifreq, StepDir, (byte)'1');
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Accepts 0 to 8, matching FollowAntStr's letters A to H. Any other value leaves the setting
    /// unchanged.
    /// </summary>
    public void setFollowAnt(int iant)
    {
        try
        {
            if (iant >= 0 && iant <= 8)
                FollowAnt = iant;
        }
        catch
        {
        }
    }
    public void SetDirForward()
    {
        if (comport == null)
            return;
        SetSteppIR(ISteppIR.SteppIR_Dirs.FORWARD);
    }

    public void SetDirReverse()
    {
        if (comport == null)
            return;
        SetSteppIR(ISteppIR.SteppIR_Dirs.REVERSE);
    }

    public void SetDirBiDirOr34()
    {
        if (comport == null)
            return;
        // check on iant config which one
        ISteppIR.SteppIR_Dirs dir = (theCfg.antType & 1) == 0 ? ISteppIR.SteppIR_Dirs.BIDIR : ISteppIR.SteppIR_Dirs.THREEFOUR;
        SetSteppIR(dir);
    }

    /// <summary>
    /// With autotrack on, 'U' goes first and 'S' is queued as its follow-up; otherwise 'S' is sent
    /// directly. A frequency of 0 leaves the frequency bytes zero.
    /// </summary>
    public void setHome()
    {
        if (comport == null)
            return;
        if (Autotrack)
        {
            followCommand = 0x53;
            SendMessage(0, ISteppIR.SteppIR_Dirs.FORWARD, (byte)'U');
        }
        else
            SendMessage(0, ISteppIR.SteppIR_Dirs.FORWARD, (byte)'S');
    }

    /// <summary>
    /// Sends 'V'. The receive handler resends it while antState stays 0.
    /// </summary>
    public void setCalibrate()
    {
        if (comport == null)
            return;
        SendMessage(0, ISteppIR.SteppIR_Dirs.FORWARD, (byte)'V');
    }

    /// <summary>
    /// true sends 'R' and false sends 'U'. Open uses the default right after opening the port.
    /// </summary>
    public void setAutotrackState(bool state = true)
    {
        if (comport == null)
            return;
        SendMessage(0, ISteppIR.SteppIR_Dirs.FORWARD, (byte)(state ? 'R' : 'U'));
    }
    private void setDisableFreqUpdate()
    {
        if (comport == null)
            return;
        SendMessage(0, ISteppIR.SteppIR_Dirs.FORWARD, (byte)'U');
    }
    /// <summary>
    /// Set by Close and cleared by Open. While it is set, received data is ignored and the timer is
    /// neither created nor re-armed.
    /// </summary>
    bool shuttingdown = false;
    /// <summary>
    /// One command as frequency, direction and command byte, for sending in a batch.
    /// </summary>
    public class cmdlet
    {
        public int freq;
        public ISteppIR.SteppIR_Dirs dir;
        public byte cmd;
        public cmdlet(int freq_, ISteppIR.SteppIR_Dirs dir_, byte cmd_)
        {
            freq = freq_;
            dir = dir_;
            cmd = cmd_;
        }
    }
    /// <summary>
    /// Holds protect across the batch so that no poll or other send can interleave. lastCounter is
    /// reset afterwards, so only the batch's last command is checked and resent.
    /// </summary>
    public void SendMessage(cmdlet[] cmds)
    {
        if (comport == null)
            return;
        if (IsValid)
        {
            lock (protect)
            {
                foreach (var cmd in cmds)
                {
                    SendMessageInternal(cmd.freq, cmd.dir, cmd.cmd);
                }
            }
            lastCounter = 0;
        }
    }
    /// <summary>
    /// Resetting lastCounter to 0 starts the check of this command on the next received frames.
    /// </summary>
    public void SendMessage(int freq, ISteppIR.SteppIR_Dirs dir, byte cmd)
    {
        if (comport == null)
            return;
        if (IsValid)
        {
            SendMessageInternal(freq, dir, cmd);
            lastCounter = 0;
        }
    }
    /// <summary>
    /// Time of the last port write, shared by commands (500 ms gap) and status polls (1000 ms gap).
    /// </summary>
    DateTime lastWrite = DateTime.MinValue;
    byte lastCommand = 0;
    /// <summary>
    /// Records the command for resending, then writes a fixed 11-byte frame: bytes 3 to 5 hold freq
    /// / 10 big-endian, byte 7 the direction, byte 8 the command and byte 10 a CR. For example,
    /// 7100000 gives 710000, that is 0x0A 0xD5 0xF0. Write exceptions are discarded.
    /// </summary>
    private void SendMessageInternal(int freq, ISteppIR.SteppIR_Dirs dir, byte cmd)
    {
        lastCommand = cmd;
        lastFreq = freq;
        lastSirDirs = dir;
        try
        {
            byte[] message = new byte[] { 0x40, 0x41, 0x00, 0x00, 0x00, 0x00, 0x00, (byte)dir, cmd, 0x00, 0x0D };

            int working = freq / 10;
            {
                if (freq > 0)
                {
                    message[3] = (byte)((working >> 16) & ((1 << 8) - 1));
                    message[4] = (byte)((working >> 8) & ((1 << 8) - 1));
                    message[5] = (byte)((working >> 0) & ((1 << 8) - 1));
                }
                // Waits out the rest of 500 ms since the last write. For example, a write 200 ms
                // ago makes this thread sleep 300 ms while holding protect.
                lock (protect)
                {
                    // only send a command if not in the last 0.5s
                    if (lastWrite > DateTime.MinValue)
                    {
                        double ms = (DateTime.Now - lastWrite).TotalMilliseconds;
                        if (ms < 500)
                            Thread.Sleep((int)(500 - ms));
                    }
                    comport!.Write(message, 0, 11);
                    lastWrite = DateTime.Now;
                    if (_logger.IsEnabled(LogLevel.Debug))
                        _logger.LogDebug($"{sendidx.ToString(BuildConfig.di(1113500536))}{BuildConfig.di(1113500530)}{working}{BuildConfig.di(1113500456)}{((byte)dir).ToString(BuildConfig.di(1113492763))}{BuildConfig.di(1113500439)}{cmd.ToString(BuildConfig.di(1113492763))}");
                    if (sendidx == Int32.MaxValue)
                        sendidx = 0;
                    sendidx++;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Resends of lastCommand so far; 10 marks the check as done. With lastCommand still 0, the
    /// first frame ends the check at once.
    /// </summary>
    int lastCounter = 0;
    /// <summary>
    /// 0 means no follow-up is queued. Otherwise this command byte is sent after the current
    /// command's check ends.
    /// </summary>
    byte followCommand = 0;

    /// <summary>
    /// Takes the same lock as the timer callback, so a poll cannot re-arm the timer once
    /// shuttingdown is set. The handler is detached before the port closes, and all errors are
    /// ignored. The notifications run outside the lock.
    /// </summary>
    public void Close()
    {
        lock (this)
        {
            shuttingdown = true;
            stopTimer();
            if (comport != null)
            {
                try
                {
                    comport.DataReceived -= Sport_DataReceived;
                    if (comport.IsOpen)
                    {
                        comport.Close();
                    }
                    comport.RtsEnable = false;
                    comport.DtrEnable = false;
                    comport.Dispose();
                }
                catch
                {
                }
            }
            comport = null;
        }
        OnPropertyChanged(BuildConfig.di(1113502589));
        OnPropertyChanged(BuildConfig.di(1113499679));
        OnPropertyChanged(BuildConfig.di(1113499882));
        OnPropertyChanged(BuildConfig.di(1113499896));
        OnPropertyChanged(BuildConfig.di(1113499849));
        IsReceivingStatus = false;
        _logger?.LogInformation(BuildConfig.di(1113500651));
    }
    /// <summary>
    /// Uses TryEnter, so a poll is skipped while a send holds protect. After waiting until 1000 ms
    /// have passed since the last write, it sends a status request string. IsReceivingStatus turns
    /// false when no status frame has come for over 10 s.
    /// </summary>
    private bool getStatus()
    {
        if (comport == null)
            return false;
        bool lockTaken = false;
        try
        {
            Monitor.TryEnter(protect, ref lockTaken);
            if (lockTaken)
            {
                if (lastWrite > DateTime.MinValue)
                {
                    double ms = (DateTime.Now - lastWrite).TotalMilliseconds;
                    if (ms < 1000)
                        Thread.Sleep((int)(1000 - ms));
                }
                comport.Write(BuildConfig.di(1113500658));
                lastWrite = DateTime.Now;
                waitingForStatus = true;
                double sec = (DateTime.Now - lastStatusRead).TotalSeconds;
                if (sec > 10)
                {
                    IsReceivingStatus = false;
                }
                else
                {
                    IsReceivingStatus = true;
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, BuildConfig.di(1113500612));
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(protect);
        }
        return false;
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Goes through CloseSIR, so an already closed port is not closed a second time.
    /// </summary>
    public void Dispose()
    {
        CloseSIR();
    }
    #endregion
}
