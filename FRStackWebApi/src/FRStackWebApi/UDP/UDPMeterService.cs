/*
 * Keeps a fixed table of radio and amplifier meter readings, fills it from radio and amplifier
 * meter events, and sends it out as JSON over UDP and to meter websocket clients. The radio events
 * come in through the fradio setter, and the amplifier events through UpdateAmplifierMeters. Each
 * handler writes a formatted value and high/low flags into one slot of the meters list, holding a
 * lock on that list. RadioService calls UDPSend and UDPSmeterSend. These connect on demand from
 * the parsed config and serialize either the meters that changed or all of them, with a full send
 * every ten seconds. The handlers find their slot by a fixed index, so the order in which the
 * constructor adds meters must stay as it is.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Flex.Smoothlake.FlexLib;
using System.Collections.Generic;
using FRStackWebApi.Models;
using Newtonsoft.Json.Linq;

namespace FRStackWebApi.UDP;

/// <summary>
/// Fields and handlers share the meters list, and every reader or writer of meter values locks that
/// list first.
/// </summary>
public class UDPMeterService
{  
    // Cfg
    public UdpClient[] udpClient;
    private UDPMeterServiceCfg cfg = null;
    /// <summary>
    /// Bound client ID that _station was last looked up for; close clears it so the next
    /// getRadioInfo looks the station up again.
    /// </summary>
    private string _clientID = null;
    private string _station = null;
    private string _callSign    = string.Empty;
    private string _nickname    = string.Empty;
    private string _ipAddr      = string.Empty;


    protected readonly ILogger<UDPMeterService> _logger;
    protected SvcConfigOptions svcConfig;

    /// <summary>
    /// Indexed by position: 0 MicVoltage, 1 PATemperature, 2 FwdPower, 3 RevPower, 4 SWR, 5
    /// AmpPowerFwd, 6 AmpAmp, 7 AmpSWR, 8 AmpTemperature, 9 AmpTemperatureF, 10 PATemperatureF, 11
    /// MOX.
    /// </summary>
    private List<UDPMeterItem> _meters = null;
    private Radio _radio = null;
    /// <summary>
    /// One StrictPeakTracker per filtered meter; the SWR and power trackers are Reset whenever the
    /// radio is not transmitting, so each transmission starts fresh.
    /// </summary>
    private StrictPeakTracker amp_swr_filter = new StrictPeakTracker();
    private StrictPeakTracker pa_current_filter = new StrictPeakTracker();
    private StrictPeakTracker fwd_power_filter = new StrictPeakTracker();
    private StrictPeakTracker swr_filter = new StrictPeakTracker();
    private StrictPeakTracker rev_power_filter = new StrictPeakTracker();
    private StrictPeakTracker amp_fwd_power_filter = new StrictPeakTracker();
    private Flex.Smoothlake.FlexLib.Amplifier _amp = null;

    /// <summary>
    /// Time after which getRadioInfo sends every meter, not just the changed ones; MinValue makes
    /// the first call a full send.
    /// </summary>
    private DateTime nextForcedSend = DateTime.MinValue;
    /// <summary>
    /// Parses the UDP settings once here, but opens no sockets; connect runs lazily on the first
    /// send.
    /// </summary>
    public UDPMeterService(SvcConfigOptions svccfg, ILogger<UDPMeterService> logger)
    {
        svcConfig = svccfg;
        _logger = logger;

        cfg = UDPMeterServiceCfg.parseCfg(svccfg.UDPMeterSettings);

        // The add order below sets the indices that the handlers use, such as mtrs[4] for SWR and
        // mtrs[10] for PA temperature in Fahrenheit, so inserting or reordering items here moves
        // data into the wrong meters.
        List<UDPMeterItem> mtrs = new List<UDPMeterItem>();
        var newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.Volts,
            MeterName = "MicVoltage",
            Title = "Mike",
            Units =  "v"
        };
        mtrs.Add(newitem);

        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.PATemp,
            MeterName = "PATemperature",
            Title = "PA Temp",
            Units =  "C"
        };
        mtrs.Add(newitem);


        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.PowerFwd,
            MeterName = "FwdPower",
            Title = "Pwr Fwd",
            Units =  "W"
        };
        mtrs.Add(newitem);

        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.PowerRev,
            MeterName = "RevPower",
            Title = "Pwr Rev",
            Units =  "W"
        };
        mtrs.Add(newitem);

        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.SWR,
            MeterName = "SWR",
            Title = "SWR",
            Units =  ""
        };
        mtrs.Add(newitem);

        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.AmpPowerFwd,
            MeterName = "AmpPowerFwd",
            Title = "Amp Fwd",
            Units =  "W"
        };
        mtrs.Add(newitem);

        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.AmpAmp,
            MeterName = "AmpAmp",
            Title = "Amp",
            Units =  "A"
        };
        mtrs.Add(newitem);

        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.AmpSWR,
            MeterName = "AmpSWR",
            Title = "Amp SWR",
            Units =  ""
        };
        mtrs.Add(newitem);

        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.AmpTemp,
            MeterName = "AmpTemperature",
            Title = "Amp Temp",
            Units =  "C"
        };
        mtrs.Add(newitem);


        // Fahrenheit twin of the amp temperature at index 9; it shares MeterType AmpTemp and is
        // only written by OnAmpTempDataReady along with index 8.
        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.AmpTemp,
            MeterName = "AmpTemperatureF",
            Title = "Amp Temp",
            Units =  "F"
        };
        mtrs.Add(newitem);


        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.PATemp,
            MeterName = "PATemperatureF",
            Title = "PA Temp",
            Units =  "F"
        };
        mtrs.Add(newitem);



        // MOX has no event handler; getRadioInfo sets its value from the radio's MoxRadio flag on
        // every build.
        newitem = new UDPMeterItem
        {
            MeterType = UDPMeterItem.MeterTypes.Mox,
            MeterName = "MOX",
            Title = "MOX",
            Units =  ""
        };
        mtrs.Add(newitem);

        meters = mtrs;

    }

    /// <summary>
    /// Handlers and getRadioInfo copy this reference into a local and lock that object, so a
    /// replacement list would only be seen by later calls.
    /// </summary>
    public List<UDPMeterItem> meters
    {
        get => _meters;

        protected set 
        {
            if (_meters != value)
                _meters = value;
        }
    }

    /// <summary>
    /// Writes slot 4. When the radio is not transmitting, the value is forced to 0 and the tracker
    /// is reset; otherwise the value is rounded to one decimal and passed through the tracker.
    /// Results below 1 are sent as an empty string, so an idle radio shows a blank SWR. Example:
    /// 1.94 while transmitting rounds to 1.9 and, after the tracker, is shown as "1.9".
    /// </summary>
    private void OnSWRDataReady(float value)
    {
        List<UDPMeterItem> mtrs = meters;
        if( mtrs != null && value != float.NaN)
        {
            lock (mtrs) {
                if (mtrs.Count > 4)
                {
                    UDPMeterItem meter = mtrs[4];
                    if (fradio.InterlockState != InterlockState.Transmitting)
                        value = 0;
                    float val = (float)Math.Round(value,1);

                    if (fradio.InterlockState != InterlockState.Transmitting)
                    {
                        val = 0;
                        swr_filter.Reset();
                    }
                    else
                        val = swr_filter.Update(val);

                    // Flags SWR of 2.5 or more as high; the low flag is never used for SWR.
                    meter.meterHigh = val >= 2.5f;
                    meter.meterLow = false;
                    meter.Value = val < 1 ? string.Empty : String.Format(CultureInfo.InvariantCulture, "{0:0.0}", val);
                }
            }
        }
    }
    /// <summary>
    /// Writes slot 3 (reverse power), rounded to one decimal and clamped at 0 so negative readings
    /// show as "0.0".
    /// </summary>
    private void OnReflectedPowerDataReady(float value)
    {
        List<UDPMeterItem> mtrs = meters;
        if( mtrs != null && value != float.NaN)
        {
            lock (mtrs) {
                if (mtrs.Count > 3)
                {
                    UDPMeterItem meter = mtrs[3];

                    float val = (float)Math.Round(value,1);
                    if (val < 0)
                        val = 0;

                    if (fradio.InterlockState != InterlockState.Transmitting)
                        val = 0;

                    if (fradio.InterlockState != InterlockState.Transmitting)
                    {
                        val = 0;
                        rev_power_filter.Reset();
                    }
                    else
                        val = rev_power_filter.Update(val);

                    // Reverse power of 20 W or more raises the high flag.
                    meter.meterHigh = val >= 20;
                    meter.meterLow = false;
                    meter.Value = String.Format(CultureInfo.InvariantCulture, "{0:0.0}", val);
                }
            }
        }
    }

    /// <summary>
    /// Writes slot 2 (forward power). Negative readings become 0, and readings while transmitting
    /// are capped at 120 before the tracker. Example: 130.4 rounds to 130.4, is capped at 120, and
    /// is then passed to the tracker.
    /// </summary>
    private void OnForwardPowerDataReady(float value)
    {
        List<UDPMeterItem> mtrs = meters;
        if( mtrs != null && value != float.NaN)
        {
            lock (mtrs) {
                if (mtrs.Count > 2)
                {
                    UDPMeterItem meter = mtrs[2];

                    float val = (float)Math.Round(value,1);
                    if (val < 0)
                        val = 0;

                    if (fradio.InterlockState != InterlockState.Transmitting)
                    {
                        val = 0;
                        fwd_power_filter.Reset();
                    }
                    else
                    {
                        if (val > 120) val = 120;
                        val = fwd_power_filter.Update(val);
                    }

                    // Because of the cap, the high flag only sets when the tracked value reaches
                    // the 120 limit.
                    meter.meterHigh = val >= 120;
                    meter.meterLow = false;
                    meter.Value = String.Format(CultureInfo.InvariantCulture, "{0:0.0}", val);
                }
            }
        }
    }

    /// <summary>
    /// Writes slot 1 in Celsius and slot 10 in Fahrenheit, both rounded to whole degrees. Example:
    /// 25 C gives 25*9/5+32 = 77 F. High is 70 C or more, low is 0 C or less, and the Fahrenheit
    /// slot copies both flags.
    /// </summary>
    private void OnPATempDataReady(float value)
    {
        List<UDPMeterItem> mtrs = meters;
        if( mtrs != null && value != float.NaN)
        {
            lock (mtrs) {
                if (mtrs.Count > 1)
                {
                    UDPMeterItem meter = mtrs[1];

                    meter.meterHigh = value >= 70;
                    meter.meterLow = value <= 0;
                    meter.Value = String.Format("{0:0}", value);

                    UDPMeterItem meterF = mtrs[10];       // Far
                    meterF.meterHigh = meter.meterHigh;
                    meterF.meterLow = meter.meterLow;
                    float valf = value * 9 / 5 + 32;
                    meterF.Value = String.Format("{0:0}", valf);
                }
            }
        }
    }


    /// <summary>
    /// Writes slot 0, rounded to a whole number with no tracker; 15 or more is high and 12 or less
    /// is low. Example: 13.8 is shown as "14" with neither flag set.
    /// </summary>
    private void OnVoltsDataReady(float value)
    {
        List<UDPMeterItem> mtrs = meters;
        if( mtrs != null && value != float.NaN)
        {
            lock (mtrs) {
                if (mtrs.Count > 0)
                {
                    UDPMeterItem meter = mtrs[0];
                    meter.meterHigh = value >= 15;
                    meter.meterLow = value <= 12;
                    meter.Value = String.Format("{0:0}", value);
                }
            }
        }
    }
    /// <summary>
    /// Amplifier counterpart of OnPATempDataReady: it writes slot 8 in Celsius and slot 9 in
    /// Fahrenheit, with the same 70/0 thresholds.
    /// </summary>
    private void OnAmpTempDataReady(Flex.Smoothlake.FlexLib.Meter sender, float value)
    {
        List<UDPMeterItem> mtrs = meters;
        if( mtrs != null && value != float.NaN)
        {
            lock (mtrs) {
                if (mtrs.Count > 8)
                {
                    UDPMeterItem meter = mtrs[8];

                    meter.meterHigh = value >= 70;
                    meter.meterLow = value <= 0;
                    meter.Value = String.Format("{0:0}", value);

                    UDPMeterItem meterF = mtrs[9];       // Far
                    meterF.meterHigh = meter.meterHigh;
                    meterF.meterLow = meter.meterLow;
                    float valf = value * 9 / 5 + 32;
                    meterF.Value = String.Format("{0:0}", valf);
                }
            }
        }
    }

    /// <summary>
    /// Bound to the amplifier meter named PWR_IN but writes slot 6, the AmpAmp meter. The value is
    /// rounded to a whole number and passed through pa_current_filter with no transmit check, so
    /// this tracker is never reset. 60 or more sets the high flag.
    /// </summary>
    private void OnAmpPwrOutDataReady(Flex.Smoothlake.FlexLib.Meter sender, float value)
    {
        List<UDPMeterItem> mtrs = meters;
        if( mtrs != null && value != float.NaN)
        {
            lock (mtrs) {
                if (mtrs.Count > 6)
                {
                    UDPMeterItem meter = mtrs[6];

                    float val = (float)Math.Round(value,0);
                    val = pa_current_filter.Update(val);

                    meter.meterHigh = val >= 60;
                    meter.meterLow = false;
                    meter.Value = String.Format("{0:0}", val);
                }
            }
        }
    }

    /// <summary>
    /// Treats the input as a dB value. It converts it to a reflection coefficient with 10^(-x/20)
    /// and then to SWR with (1+G)/(1-G). Example: 20 gives G = 0.1 and SWR of about 1.22; 0 gives G
    /// = 1, which is returned as 0 to avoid dividing by zero.
    /// </summary>
    static double reflect_power_to_swr(double input_val)
    {
        double reflection_coefficient = Math.Pow(10, -input_val/20);
        if(reflection_coefficient == 1) return 0;
        return (1+reflection_coefficient)/(1-reflection_coefficient);
    }

    /// <summary>
    /// Writes slot 7 (amplifier SWR) from the amplifier's REFLECTED_PWR meter, using the same idle
    /// reset, one-decimal rounding, 2.5 threshold and blank-below-1 display as OnSWRDataReady.
    /// </summary>
    private void OnAmpRevPwrDataReady(Flex.Smoothlake.FlexLib.Meter sender, float value)
    {
        List<UDPMeterItem> mtrs = meters;
        if( mtrs != null && value != float.NaN)
        {
            double swr = reflect_power_to_swr(value);

            lock (mtrs) {
                if (mtrs.Count > 7)
                {
                    UDPMeterItem meter = mtrs[7];

                    if (fradio.InterlockState != InterlockState.Transmitting)
                        swr = 0;

                    float val = (float)Math.Round(swr,1);

                    if (fradio.InterlockState != InterlockState.Transmitting)
                    {
                        val = 0;
                        amp_swr_filter.Reset();
                    }
                    else
                        val = amp_swr_filter.Update(val);                    

                    meter.meterHigh = val >= 2.5f;
                    meter.meterLow = false;
                    meter.Value = val < 1f ? string.Empty : String.Format(CultureInfo.InvariantCulture, "{0:0.0}", val);
                }
            }
        }
    }

    /// <summary>
    /// Writes slot 5 (amplifier forward power). For a meter in dBm, the reading and the meter's own
    /// High limit are both converted to watts with 10^((dBm-30)/10). Example: 50 dBm gives 10^2 =
    /// 100 W.
    /// </summary>
    private void OnAmpFwdPwrDataReady(Flex.Smoothlake.FlexLib.Meter sender, float value)
    {
        List<UDPMeterItem> mtrs = meters;
        if( mtrs != null && value != float.NaN)
        {
            lock (mtrs) {
                if (mtrs.Count > 5)
                {
                    UDPMeterItem meter = mtrs[5];

                    float val = 0;
                    double vald = 0;
                    
                    // The high threshold is the meter's own High value converted to watts, not a
                    // fixed number like the other power meters use.
                    float hithr = (float)(sender.Units == MeterUnits.Dbm ? Math.Pow(10,(sender.High-30)/10) : sender.High); 

                    // When idle, val stays 0 and the tracker is reset, so the meter shows "0".
                    if (fradio.InterlockState != InterlockState.Transmitting)
                    {
                        amp_fwd_power_filter.Reset();
                    }
                    else
                    {
                        // Readings at or below the meter's Low value leave vald at 0, so a
                        // near-zero input is shown as 0 W rather than a tiny converted power.
                        if (value > sender.Low)
                            vald = (sender.Units == MeterUnits.Dbm ? Math.Pow(10,(value-30)/10) : value);

                        val = (float)Math.Round(vald,0);
                        val = amp_fwd_power_filter.Update(val);
                    }

                    meter.meterHigh = val >= hithr;
                    meter.meterLow = false;
                    meter.Value = String.Format("{0:0}", val);
                }
            }
        }
    }


    /// <summary>
    /// Swapping radios first detaches every handler from the old radio so it no longer writes into
    /// the meters, then attaches the same set to the new one. Last, it re-binds the amplifier
    /// meters to the new radio's active amplifier, or clears them when the radio is null.
    /// </summary>
    public Radio fradio
    {
        get => _radio;
        set
        {
            if (_radio != value)
            {
                if (_radio!=null)
                {
                    _radio.AmplifierAdded -= OnAmplifierAdded;
                    _radio.AmplifierRemoved -= OnAmplifierRemoved;
                    _radio.VoltsDataReady -= this.OnVoltsDataReady;
                    _radio.PATempDataReady -= this.OnPATempDataReady;
                    _radio.ForwardPowerDataReady -= this.OnForwardPowerDataReady;
                    _radio.ReflectedPowerDataReady -= this.OnReflectedPowerDataReady;
                    _radio.SWRDataReady -= this.OnSWRDataReady;
                }

                _radio = value;

                if (_radio!=null)
                {
                    _radio.VoltsDataReady += this.OnVoltsDataReady;
                    _radio.PATempDataReady += this.OnPATempDataReady;
                    _radio.ForwardPowerDataReady += this.OnForwardPowerDataReady;
                    _radio.ReflectedPowerDataReady += OnReflectedPowerDataReady;
                    _radio.SWRDataReady += OnSWRDataReady;
                    _radio.AmplifierAdded += OnAmplifierAdded;
                    _radio.AmplifierRemoved += OnAmplifierRemoved;
                }
                UpdateAmplifierMeters(_radio?.ActiveAmplifier);               
            }
        }
    }

    /// <summary>
    /// Only detaches when the removed amplifier is the one currently tracked in _amp; removing any
    /// other amplifier leaves the bindings alone.
    /// </summary>
    private void OnAmplifierRemoved(Flex.Smoothlake.FlexLib.Amplifier amp)
    {
        if (amp == _amp)
            UpdateAmplifierMeters(null);
    }


    /// <summary>
    /// A newly added amplifier always replaces the currently tracked one.
    /// </summary>
    private void OnAmplifierAdded(Flex.Smoothlake.FlexLib.Amplifier amp)
    {
        UpdateAmplifierMeters(amp);
    }

    /// <summary>
    /// Detaches from the previous amplifier's four named meters and its meter add/remove events,
    /// then attaches to the given amplifier. The attach only happens when a radio is set. Passing
    /// null therefore just detaches and leaves _amp null. Meters that are not present yet are
    /// picked up later through OnMeterAdded.
    /// </summary>
    public void UpdateAmplifierMeters(Flex.Smoothlake.FlexLib.Amplifier amp)
    {
        if (_amp != null)
        {
            _amp.MeterAdded -= OnMeterAdded;
            _amp.MeterRemoved -= OnMeterRemoved;
            // remove handler from potential active amp
            Flex.Smoothlake.FlexLib.Meter meter = _amp.FindMeterByName("PWR_IN");
            if (meter != null)         
                meter.DataReady-=OnAmpPwrOutDataReady;

            meter = _amp.FindMeterByName("REFLECTED_PWR");
            if( meter != null)
                meter.DataReady-=OnAmpRevPwrDataReady;

            meter = _amp.FindMeterByName("INTERLOCK_FWD_PWR");
            if( meter != null)
                meter.DataReady-=OnAmpFwdPwrDataReady;

            meter = _amp.FindMeterByName("AMPLIFIER_TEMP");
            if( meter != null)
                meter.DataReady-=OnAmpTempDataReady;
        }
        // Cleared before the check below, so when there is no radio or no amplifier, nothing stays
        // tracked.
        _amp = null;

        if (_radio != null && amp != null)
        {
            _amp = amp;
            Flex.Smoothlake.FlexLib.Meter meter = _amp.FindMeterByName("PWR_IN");
            if( meter != null)
                meter.DataReady+=OnAmpPwrOutDataReady;

            meter = _amp.FindMeterByName("REFLECTED_PWR");
            if( meter != null)
                meter.DataReady+=OnAmpRevPwrDataReady;

            meter = _amp.FindMeterByName("INTERLOCK_FWD_PWR");
            if( meter != null)
                meter.DataReady+=OnAmpFwdPwrDataReady;    //  RF interlock input power

            meter = _amp.FindMeterByName("AMPLIFIER_TEMP");
            if( meter != null)
                meter.DataReady+=OnAmpTempDataReady;
        
            _amp.MeterAdded += OnMeterAdded;
            _amp.MeterRemoved += OnMeterRemoved;

        }
 
    }

    /// <summary>
    /// Mirrors OnMeterAdded for meters that the amplifier drops after binding; names outside the
    /// four handled ones are ignored.
    /// </summary>
    private void OnMeterRemoved(Flex.Smoothlake.FlexLib.Amplifier amplifier, Flex.Smoothlake.FlexLib.Meter meter)
    {
        String name = meter.Name;
        switch (name)
        {
            case "INTERLOCK_FWD_PWR":
                meter.DataReady -= OnAmpFwdPwrDataReady;
                break;
            case "PWR_IN":
                meter.DataReady -= OnAmpPwrOutDataReady;
                break;
            case "REFLECTED_PWR":
                meter.DataReady -= OnAmpRevPwrDataReady;
                break;
            case "AMPLIFIER_TEMP":
                meter.DataReady -= OnAmpTempDataReady;
                break;
        }
    }
    /// <summary>
    /// Binds meters that appear on the tracked amplifier after UpdateAmplifierMeters has run, using
    /// the same name-to-handler mapping.
    /// </summary>
    private void OnMeterAdded(Flex.Smoothlake.FlexLib.Amplifier amplifier, Flex.Smoothlake.FlexLib.Meter meter)
    {
        String name = meter.Name;
            switch (name)
            {
                case "INTERLOCK_FWD_PWR":
                    meter.DataReady += OnAmpFwdPwrDataReady;
                    break;
                case "PWR_IN":
                    meter.DataReady += OnAmpPwrOutDataReady;
                    break;
                case "REFLECTED_PWR":
                    meter.DataReady += OnAmpRevPwrDataReady;
                    break;
                case "AMPLIFIER_TEMP":
                    meter.DataReady += OnAmpTempDataReady;
                    break;
            }
    }

    /// <summary>
    /// Closes the current sockets and reparses the settings; nothing reconnects here, since the
    /// next UDPSend or UDPSmeterSend calls connect.
    /// </summary>
    public void loadConfigs()
    {
        cfg = null;
        close();
        cfg = UDPMeterServiceCfg.parseCfg( svcConfig.UDPMeterSettings );
    }

    /**
    *   Called by RadioService
    *
    */
    public void UDPSend()
    {
        // The message is built at most once per call, because getRadioInfo clears each meter's
        // changed flag; building it again for websocket clients would drop the changes already
        // taken for UDP.
        string msg;

        // Retries connect on every call while no socket is open, so a disabled or unreachable
        // config costs one connect attempt per send.
        if (udpClient == null)
            connect();

        msg = null;
        
        if (udpClient != null)
        {
            msg = getRadioInfo();
            sendRadioInfo(msg);
        }

        // Websocket clients still get the message when UDP is off; in that case it is built here
        // instead.
        if (MeterWSockets.HasClients())
        {
            if (msg==null)
                msg = getRadioInfo();

            if (msg != null)
                MeterWSockets.SendMessageAsync(msg);
        }
    }
    /**
    *   Called by RadioService
    *
    */
    public void UDPSmeterSend(SMeterInfo inf)
    {
        // Same flow as UDPSend, but UDP only carries the S-meter when cfg.smeterEnable is set,
        // while websocket clients get it regardless of that setting.
        string msg;

        if (udpClient == null)
            connect();

        msg = null;
        
        if (udpClient != null && cfg.smeterEnable)
        {
            msg = getSmeterInfo(inf);
            sendSmeterInfo(msg);
        }

        if (MeterWSockets.HasClients())
        {
            if (msg==null)
                msg = getSmeterInfo(inf);

            if (msg != null)
                MeterWSockets.SendMessageAsync(msg);
        }
    }

    /// <summary>
    /// Does nothing unless the config has been parsed and its first enabled flag is true. ips,
    /// ports and enabled are read with the same index. Entries with IPAddress.None, a disabled flag
    /// or a port of 0 or less leave a null slot, and so does any entry whose Connect throws. The
    /// new array only replaces udpClient if at least one socket reports Connected. Otherwise
    /// udpClient stays null and the next send tries again.
    /// </summary>
    public void connect()
    {
        if (cfg == null || cfg.enabled == null || cfg.enabled[0] == false)
            return;

        close();

        UdpClient[] newClients = new UdpClient[cfg.ips.Length];
        int connected = 0;

        for (int i = 0; i < cfg.ips.Length; i++){

            IPAddress ip = cfg.ips[i];

            if (ip == IPAddress.None || cfg.enabled[i] == false || cfg.ports[i] <= 0)
                continue;

            // Broadcast is enabled, so a configured broadcast address can be used as a target.
            newClients[i] = new UdpClient { EnableBroadcast = true };

            var endPoint = new IPEndPoint(ip, cfg.ports[i]);

            try
            {
                // For UDP, Connect only fixes the default remote endpoint used by Send(bytes,
                // length); no packets are exchanged.
                newClients[i].Connect(endPoint);

                _logger.LogInformation($"UDPClient Connected: {endPoint.ToString()}");

                if (newClients[i].Client.Connected)
                {
                    connected++;
                }
            } catch (Exception e) {
                _logger.LogError(e,$"UDPMeterService: Failed to connect to UDP Meter Client (i={i})");
                newClients[i].Close();
                newClients[i] = null;
            }
        }

        if (connected > 0)
            udpClient = newClients;
    }
    /// <summary>
    /// Errors from closing a socket are swallowed so that one bad client cannot stop the others
    /// from closing. It also clears the cached client ID and station.
    /// </summary>
    public void close()
    {
        if (udpClient!=null) {
            foreach( var client in udpClient){
                if (client != null) {
                    _logger.LogInformation($"UDPMeterService: closing udp {client?.Client?.LocalEndPoint}");
                    try { client.Close(); } catch {}
                }
            }
        }
       
        udpClient = null;
        _clientID = null;
        _station = null;
    }
    /**
    *
    *   Called from UDPSend
    *
    */
    public void sendRadioInfo(string msg)
    {
        if (udpClient == null)
            return;

        byte[] bytes;
        try
        {
            if (!string.IsNullOrEmpty(msg)){
                bytes = Encoding.UTF8.GetBytes(msg);

                if( _logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug(msg);

                foreach( var client in udpClient){
                    client?.Send(bytes, bytes.Length);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError("UDPMeterService:sendRadioInfo). " + e.Message);
        }
    }

    /**
    *   Gets the MeterInfo JSONified (string)
    */
    private string getRadioInfo()
    {
        // The station lookup is repeated only when the bound client ID differs from the cached
        // one, because it searches the GUI clients.
        if (string.Compare(_clientID, fradio?.BoundClientID) != 0) {
            _clientID = fradio?.BoundClientID;
            _station = fradio?.FindGUIClientByClientID(fradio.BoundClientID)?.Station;
        }
        _callSign = fradio?.Callsign ?? string.Empty;
        _nickname = fradio?.Nickname ?? string.Empty;
        _ipAddr = fradio?.IP.ToString() ?? string.Empty;

        try {
            // Falls back to the host machine name when no station is known for the bound client.
            var id = _station ?? System.Environment.MachineName;

            bool isAmplifierAttached = fradio?.ActiveAmplifier != null && !string.IsNullOrEmpty(fradio?.ActiveAmplifier?.SerialNumber);

            bool forceSend = false;

            // Example: a call at 12:00:05 after a send at 12:00:00 sends only changed meters; the
            // first call after 12:00:10 sends all of them and moves the next forced send ten
            // seconds ahead.
            if( nextForcedSend < DateTime.Now){
                forceSend = true;
                nextForcedSend = DateTime.Now.AddSeconds(10);
            }

            var mtrs = meters;

            var ret = new RadioMeterInfo();

            lock (mtrs) {
                foreach (var mtr in mtrs) {
                    // MOX is refreshed on each build: "NotReady" while the radio reports MOX,
                    // "Ready" otherwise or when there is no radio.
                    if (mtr.MeterType == UDPMeterItem.MeterTypes.Mox)
                        mtr.Value = (fradio?.MoxRadio ?? false) ? "NotReady" : "Ready";

                    if (mtr.changed || forceSend)
                    {
                        if (!isAmplifierAttached && mtr.IsAmpMeterType)
                            continue;

                        ret.meters.Add(mtr.MeterName, mtr.Value ?? string.Empty);

                        // Clearing the flag here means each change is reported once, to whichever
                        // caller builds the message first.
                        mtr.changed = false;
                    }
                }
            }

            string str = null;

            // Identity fields are only filled when at least one meter is being sent, so an empty
            // update produces null and no packet.
            if (ret.meters?.Count > 0) {
                ret.station = id;
                ret.callsign = _callSign;
                ret.nickname = _nickname;
                ret.ipaddr = _ipAddr;
                
                str = JsonConvert.SerializeObject(ret);
            }

            return str;
        } catch (Exception e) {
            _logger.LogError(e, "UDPMeterService:getRadioInfo:");
        }

        return null;
    }
    /**
    *
    *   Called by radioService every S-meter update and scheduled intervals
    *
    */
    public void sendSmeterInfo(string msg)
    {
        if (udpClient == null || !cfg.smeterEnable)
            return;

        byte[] bytes;
        try
        {
            if (!string.IsNullOrEmpty(msg)){
                bytes = Encoding.UTF8.GetBytes(msg);

                if( _logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug(msg);

                foreach( var client in udpClient){
                    client?.Send(bytes, bytes.Length);
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "UDPMeterService:sendSmeterInfo");
        }
    }

    /**
    *   Gets the MeterInfo JSONified (string)
    */
    public string getSmeterInfo(SMeterInfo mtrinfo)
    {
        _callSign = fradio?.Callsign ?? string.Empty;
        _nickname = fradio?.Nickname ?? string.Empty;
        _ipAddr = fradio?.IP.ToString() ?? string.Empty;

        try {
            string str = null;

            mtrinfo.machinename = System.Environment.MachineName;
            mtrinfo.callsign = _callSign;
            mtrinfo.nickname = _nickname;
            mtrinfo.ipaddr = _ipAddr;
            
            str = JsonConvert.SerializeObject(mtrinfo);

            return str;
        } catch (Exception e) {
            _logger.LogError(e, "UDPMeterService:SmeterEncodeJSON()");
        }
        return null;
    }
}
