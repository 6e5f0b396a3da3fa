/*
 * Runs as a hosted background loop. It takes every registered ISteppIR service, sets up GPIO when
 * pins are configured, and attaches to the first radio the library reports that connects. Every
 * 250 ms the loop sends meters and mirrors MOX onto GPIO when a PTT or MOX-out pin is set; once a
 * second it resends every slice and the S-meter table. Slice changes, from the radio's events or
 * that resend, go to the UDP network service and every SteppIR controller under one lock, while
 * S-meter readings update a shared table under another. On stopping it removes the discovery
 * handler, closes both UDP services and disconnects the radio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Flex.Smoothlake.FlexLib;
using FRStackWebApi.Models;
using FRStackWebApi.STEPPIR;
using FRStackWebApi.UDP;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FRStackWebApi.Services
{
    /// <summary>
    /// The processing loop: finds and connects the radio, hands its slices and meters to the UDP
    /// services and the SteppIR controllers, and keeps the GPIO transmit line in step.
    /// </summary>
    public class MainWorker : BackgroundService
    {
        private readonly IServiceProvider _services;
        private readonly SvcConfigOptions _svcConfig;
        private readonly UDPMeterService _meterService;
        private readonly UDPNetworkService _networkService;
        private readonly ILogger<MainWorker> _logger;
        private readonly SMeterInfo _smeters = new SMeterInfo();
        /// <summary>
        /// Filled at the start of ExecuteAsync, before any radio handler is attached, so every
        /// slice event sees the full list.
        /// </summary>
        private List<SteppIRBase> _steppIRs = new List<SteppIRBase>();
        /// <summary>
        /// The one radio in use: set by the first OnRadioAdded and cleared only when its Connect
        /// fails; the loop and handlers copy it into a local before use.
        /// </summary>
        private Radio _radio;

        public MainWorker(IServiceProvider services, SvcConfigOptions config, UDPMeterService meterService,
            UDPNetworkService networkService, ILogger<MainWorker> logger)
        {
            _services = services;
            _svcConfig = config;
            _meterService = meterService;
            _networkService = networkService;
            _logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // ISteppIR has a static abstract member, so it cannot be a type argument: both are SteppIRBase.
            _steppIRs = _services.GetServices(typeof(ISteppIR)).Cast<SteppIRBase>().ToList();

            // Skipped when GPIOPins is empty; an Initialize failure is only logged, and the loop
            // still starts.
            if (!string.IsNullOrEmpty(_svcConfig.GPIOPins))
            {
                try
                {
                    PinManager.Instance.Initialize(_svcConfig.GPIOPins, _svcConfig.GPIOPtt);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "GPIO pins could not be initialized");
                }
            }

            // Added before Init so no discovery is missed; the RadioList pass catches earlier
            // ones, and OnRadioAdded's guard keeps a radio reported both ways from being taken
            // twice.
            API.RadioAdded += OnRadioAdded;
            API.Init();
            // Radios the library found before the handler was added.
            foreach (Radio radio in API.RadioList)
                OnRadioAdded(radio);
            try
            {
                // MinValue makes the first pass that has a radio do the once-a-second work at
                // once.
                DateTime nextSecond = DateTime.MinValue;
                while (!stoppingToken.IsCancellationRequested)
                {
                    try
                    {
                        // The meter sends share one lock: a web socket takes one send at a time.
                        lock (_smeters)
                            _meterService.UDPSend();
                        Radio radio = _radio;
                        // -1 marks a pin as off, so the pins are driven only when at least one is
                        // in use and the radio is connected.
                        if (radio != null && radio.Connected && (PinManager.Instance.PttPin >= 0 || PinManager.Instance.MoxOutPin >= 0))
                            PinManager.Instance.SyncRadioMox(radio);
                        if (radio != null && DateTime.Now >= nextSecond)
                        {
                            // Taken from now rather than added to the old value, so a late pass
                            // never triggers a run of catch-up sends.
                            nextSecond = DateTime.Now.AddSeconds(1);
                            foreach (Slice slice in radio.SliceList)
                                OnSliceChanged(slice);
                            // Under the same lock that OnSMeter writes under, so a half-updated
                            // table is never sent.
                            lock (_smeters)
                                _meterService.UDPSmeterSend(_smeters);
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception in one pass is logged, and the loop goes on to the next.
                        _logger.LogError(ex, "Processing loop");
                    }
                    // ContinueWith absorbs the cancellation of the delay, so stopping ends the
                    // loop through the while check rather than as an exception out of
                    // ExecuteAsync.
                    await Task.Delay(250, stoppingToken).ContinueWith(t => { });
                }
            }
            finally
            {
                API.RadioAdded -= OnRadioAdded;
                _networkService.close();
                _meterService.close();
                // Disconnected last, after the services that read the radio are closed.
                _radio?.Disconnect();
            }
        }

        private void OnRadioAdded(Radio radio)
        {
            // Makes check-and-set atomic between the discovery thread and the RadioList pass, so
            // only one radio is taken at a time.
            lock (this)
            {
                if (_radio != null)
                    return;
                _radio = radio;
            }
            // Handlers are attached before Connect so slices and GUI clients reported while it
            // connects are not missed.
            radio.SliceAdded += OnSliceAdded;
            radio.GUIClientAdded += OnGUIClientAdded;
            _meterService.fradio = radio;
            if (radio.Connect())
            {
                _logger.LogInformation($"Radio connected: {radio.Nickname} ({radio.Serial}) at {radio.IP}:{radio.CommandPort}");
                return;
            }
            _logger.LogError($"Radio {radio.Serial} at {radio.IP}:{radio.CommandPort} could not be connected");
            _meterService.fradio = null;
            // Clearing it lets a later RadioAdded take another radio.
            _radio = null;
        }

        private void OnGUIClientAdded(GUIClient client)
        {
            Radio radio = _radio;
            // Binds to a GUI client only while none is bound; later clients leave the binding as
            // it is.
            if (radio != null && string.IsNullOrEmpty(radio.BoundClientID))
                radio.BindGUIClient(client.ClientID);
        }

        private void OnSliceAdded(Slice slice)
        {
            // The change handler ignores which property changed and resends the whole slice.
            slice.PropertyChanged += (sender, e) => OnSliceChanged(slice);
            slice.SMeterDataReady += dbm => OnSMeter(slice, dbm);
            OnSliceChanged(slice);
        }

        private void OnSliceChanged(Slice slice)
        {
            // Called from the radio's thread and from the loop: one slice at a time.
            lock (_networkService)
            {
                _networkService.UDPSend(slice);
                foreach (SteppIRBase sir in _steppIRs)
                    sir.CheckSlice(slice);
            }
        }

        private void OnSMeter(Slice slice, float dbm)
        {
            lock (_smeters)
            {
                // The table is indexed by slice index: slice 1's reading lands in smeters[1].
                SMeter meter = _smeters.smeters[slice.Index];
                meter.letter = slice.Letter;
                // The station of the GUI client whose handle matches the slice's, or empty when
                // none matches.
                meter.client = slice.Radio.GUIClients.FirstOrDefault(c => c.ClientHandle == slice.ClientHandle)?.Station ?? string.Empty;
                // Rounded before the S-unit is worked out: -60.6 gives -61 and S9+12.
                meter.dbm = (int)Math.Round(dbm);
                meter.sunit = SUnit(meter.dbm);
                // Each reading sends the whole table, on top of the once-a-second send from the
                // loop.
                _meterService.UDPSmeterSend(_smeters);
            }
        }

        /// <summary>
        /// S9 is -73 dBm and an S-unit is 6 dB: -79 dBm is S8, -63 dBm is S9+10.
        /// </summary>
        internal static string SUnit(int dbm) =>
            dbm > -73 ? $"S9+{dbm + 73}" : $"S{Math.Max(0, 9 - (int)Math.Ceiling((-73 - dbm) / 6.0))}";
    }
}
