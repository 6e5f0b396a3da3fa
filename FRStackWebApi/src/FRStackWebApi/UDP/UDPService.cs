/*
 * Reads comma-separated UDP settings into fixed-size arrays and sends the state of a radio slice
 * as a small JSON packet over UDP to up to four endpoints. UDPNetworkService parses
 * svcConfig.UDPSettings into a UDPNetworkServiceCfg when it is built and again in loadConfigs, but
 * opens no sockets until the first UDPSend calls connect. sendRadioInfo builds one packet per
 * slice, drops an identical repeat for 2 seconds using a table keyed by slice index, then writes
 * it to every connected client under a shared lock. close disposes the clients and clears the
 * cached bound client, station and throttle table, so the next UDPSend reconnects from the current
 * configuration.
 */
using Flex.Smoothlake.FlexLib;
using FRStackWebApi.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FRStackWebApi.UDP
{
    /// <summary>
    /// Configuration for the UDP service Single Meter
    /// </summary>
    public class UDPMeterServiceCfg
    {
        /// <summary>
        /// service is enabled flags
        /// </summary>
        // -------------------------
        //      0 : smeter terminal
        public bool[] enabled;
        /// <summary>
        /// IP addresses to broadcast to
        /// </summary>
        // -------------------------
        //      0 : smeter terminal
        public IPAddress[] ips;

        /// <summary>
        /// Ports to send over
        /// </summary>
        // -------------------------
        //      0 : smeter terminal
        public int[] ports;

        /// <summary>
        /// Flag to send every meter updated
        /// </summary>
        public bool smeterEnable = false;

        /// <summary>
        /// constructor
        /// </summary>
        public UDPMeterServiceCfg()
        {

        }

        /// <summary>
        /// Parse a configuration line
        ///     Enabled,Address,Port,SmeterEnable
        /// </summary>
        /// <param name="cfg">configuration line</param>
        /// <returns>the configuration data object</returns>
        public static UDPMeterServiceCfg parseCfg(string cfg)
        {
            // Defaults are one disabled entry aimed at IPAddress.Broadcast on port 12270; these
            // come back unchanged whenever the line does not have 3 or 4 fields.
            UDPMeterServiceCfg result = new UDPMeterServiceCfg()
            {
                enabled = new bool[1],
                ips = new IPAddress[1] { IPAddress.Broadcast },
                ports = new int[1] { 12270 },
                smeterEnable = false
            };

            // A null line leaves cfgs null through the null-conditional; an empty line splits into
            // one empty field, so both reach the default return below.
            string[] cfgs = cfg?.Split(',');
            if ((cfgs == null) || (cfgs.Length == 0) || ((cfgs.Length < 3) || (cfgs.Length > 4)))
            {
                return result;
            }

            int end = cfgs.Length;
            // Only the first three fields form the Enabled,Address,Port triple, so the loop runs
            // once for slot 0 and a fourth field is read after it.
            if (end == 4) { end = 3; }
            for (int i = 0; i < end; i += 3)
            {
                int idx = (i / 3);
                // Unlike a wrong field count, text other than True or False makes bool.Parse throw
                // a FormatException out of parseCfg.
                result.enabled[idx] = bool.Parse(cfgs[i]);
                // TryParse writes straight into the array; on failure it leaves null there, which
                // is replaced by Loopback while the port keeps its default, so "true,bad,5000"
                // yields enabled, Loopback, 12270.
                if (IPAddress.TryParse(cfgs[i + 1], out result.ips[idx]))
                {
                    // A non-numeric port throws here rather than falling back to the default.
                    result.ports[idx] = int.Parse(cfgs[i + 2]);
                }
                else
                {
                    result.ips[idx] = IPAddress.Loopback;
                }
            }
            if (cfgs.Length == 4)
            {
                result.smeterEnable = bool.Parse(cfgs[3]);
            }

            return result;
        }

        /// <summary>
        /// To String function
        /// </summary>
        /// <returns>configuration string</returns>
        public override string ToString()
        {
            // Missing arrays are filled with the same defaults parseCfg uses, which changes this
            // object as a side effect of formatting it.
            if (enabled == null) { enabled = new bool[1]; }
            if (ips == null) { ips = new IPAddress[1] { IPAddress.Broadcast }; }
            if (ports == null) { ports = new int[1] { 12270 }; }

            for (int i = 0; i < 1; i++)
            {
                if (enabled[i])
                {
                    // An enabled entry with port 0 or below throws instead of producing a line.
                    if (ports[i] <= 0) { throw new ApplicationException("Illegal port for service"); }
                    for (int j = 0; j < 1; j++)
                    {
                        if (i == j) { continue; }
                        if (ports[i] == ports[j] && ips[i].ToString() == ips[j].ToString())
                        {
                            throw new ApplicationException("Port conflict with services");
                        }
                    }
                }
            }

            // The field order matches parseCfg, and bool prints as True or False, which bool.Parse
            // accepts, so the string parses back to the same settings.
            return $"{enabled[0]},{ips[0].ToString()},{ports[0].ToString()},{smeterEnable}";
        }

    }

    /// <summary>
    /// UDP Network Service object for broadcasting to the nework
    /// </summary>
    public class UDPNetworkService
    {
        /// <summary>
        /// the actual udp client object
        /// </summary>
        public UdpClient[] udpClient;

        /// <summary>
        /// UDP service configuration object
        /// </summary>
        private UDPNetworkServiceCfg cfg;

        /// <summary>
        /// bound client
        /// </summary>
        private string boundClientID;

        /// <summary>
        /// station
        /// </summary>
        private string radioStation;

        /// <summary>
        /// Logging system
        /// </summary>
        protected readonly ILogger<UDPNetworkService> _logger;

        /// <summary>
        /// Application configuration object
        /// </summary>
        protected SvcConfigOptions svcConfig;

        /// <summary>
        /// Taken around the loops that write a packet to each client in send and sendRadioInfo.
        /// </summary>
        private object udpclienthandlelock = new object();

        /// <summary>
        /// Keyed by the 1-based slice index; each entry keeps the last packet sent for that slice
        /// and when repeats of it may go out again.
        /// </summary>
        private Dictionary<int, ThrottleEntry> sliceslast = new Dictionary<int, ThrottleEntry>();
        /// <summary>
        /// freqKey and txFreqKey hold the scaled integer frequencies, packet the full JSON text,
        /// and expiresAt the end of the 2-second hold.
        /// </summary>
        private sealed class ThrottleEntry
        {
            public int freqKey;
            public int txFreqKey;
            public string packet;
            public DateTime expiresAt;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="svccfg">Application configuration object</param>
        /// <param name="logger">system logger</param>
        public UDPNetworkService(SvcConfigOptions svccfg, ILogger<UDPNetworkService> logger)
        {
            this.svcConfig = svccfg;
            this._logger = logger;
            // Only parses settings; sockets are opened later by connect on the first UDPSend.
            cfg = UDPNetworkServiceCfg.parseCfg(svccfg.UDPSettings);
        }

        /// <summary>
        /// Load the configuration when called
        /// </summary>
        public void loadConfigs()
        {
            cfg = null;
            // close sets udpClient to null, so the next UDPSend calls connect with the
            // configuration parsed on the following line.
            close();
            cfg = UDPNetworkServiceCfg.parseCfg(this.svcConfig.UDPSettings);
        }

        /// <summary>
        /// Called by handler to send information to the network
        /// </summary>
        /// <param name="s">slice</param>
        public void UDPSend(Slice s)
        {
            // When every slot is disabled connect returns without creating clients, so nothing is
            // sent and connect is tried again on each call.
            if (udpClient == null) { connect(); }
            if (udpClient != null)
            {
                sendRadioInfo(s);
            }
        }


        /// <summary>
        /// connect or create udpClient object from configuration
        /// </summary>
        public void connect()
        {
            // The guard reads enabled[0] to enabled[3], so it needs at least four flags;
            // UDPNetworkServiceCfg.parseCfg always supplies four.
            if ((cfg == null) || (cfg.enabled == null) || (!cfg.enabled[0] && !cfg.enabled[1] && !cfg.enabled[2]  && !cfg.enabled[3])) { return; }
            // Disposes any clients from an earlier connect and resets the throttle and station
            // cache before new sockets are made.
            close();

            udpClient = new UdpClient[4];
            for (int i = 0; i < cfg.ips.Length; i++)
            {
                IPAddress broadcast = cfg.ips[i];
                // Slots that are disabled, aimed at IPAddress.None or given a port of 0 or less
                // stay null, and both send loops skip null entries.
                if ((broadcast != IPAddress.None) && (cfg.enabled[i]) && (cfg.ports[i] > 0))
                {
                    // EnableBroadcast lets the default target, IPAddress.Broadcast, be used as a
                    // destination.
                    udpClient[i] = new UdpClient
                    {
                        EnableBroadcast = true
                    };
                    var ep = new System.Net.IPEndPoint(broadcast, cfg.ports[i]);
                    try
                    {
                        // Connect on a UdpClient only fixes the default remote endpoint, so later
                        // sends need no address; if it throws, just this slot is closed and nulled
                        // while the others stay usable.
                        udpClient[i].Connect(ep);
                        _logger.LogInformation($"UDP: Connected to {ep}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"Error connecting user {i}: This probably means the service will not work.");
                        udpClient[i].Close();
                        udpClient[i] = null;
                    }
                }
            }
        }

        /// <summary>
        /// Closes connection to UDP
        /// </summary>
        public void close()
        {
            if (udpClient != null)
            {
                foreach (var uc in udpClient)
                {
                    if (uc != null)
                    {
                        _logger.LogInformation($"UDP network service closed: {uc?.Client?.LocalEndPoint}");
                        // Close errors are swallowed so the remaining clients are still closed and
                        // the state below is still reset.
                        try { uc.Close(); } catch { }
                    }
                }
            }
            udpClient = null;

            // Clearing these makes the next sendRadioInfo look up the station again and send each
            // slice's first packet without waiting for the throttle.
            boundClientID = null;
            radioStation = null;
            sliceslast.Clear();
        }

        /// <summary>
        /// Sends over basic information packet
        /// </summary>
        /// <param name="s">slice</param>
        public void send(Slice s)
        {
            if (udpClient == null || s == null) { return; }

            // Slices are numbered from 1 in the packet, so slice 0 is sent as 1.
            int index = s.Index + 1;
            double freq = s.Freq;
            double txfreq = s.TXOffsetFreq + s.Freq;
            string mode = s.DemodMode;
            try
            {
                // Frequencies are scaled by 100000 and floored to integers, so a Freq of 14.2 goes
                // out as 1420000, and tx adds the transmit offset first.
                string str = $"{{\"i\":{index},\"f\":{(int)Math.Floor(freq * 100000.0)},\"tx\":{(int)Math.Floor(txfreq * 100000.0)},\"m\":\"{mode}\"}}";
                
                byte[] buffer = Encoding.UTF8.GetBytes(str);
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug(str);
                }
                lock (udpclienthandlelock)
                {
                    for (int i = 0; i < udpClient.Length; i++)
                    {
                        UdpClient client = udpClient[i];
                        if (client != null)
                        {
                            // Writes through the underlying socket, which sends to the endpoint
                            // fixed by Connect in connect.
                            client.Client.Send(buffer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; an exception from one client ends the loop,
                // so clients after it miss that packet.
                _logger.LogError(ex, $"Error sending radio Info:{ex.Message}");
            }
        }

        /// <summary>
        /// Builds and sends the full slice status packet; UDPSend calls this rather than send.
        /// </summary>
        public void sendRadioInfo(Slice s)
        {
            if (udpClient == null || s == null) { return; }
            // string.Compare accepts nulls, so the GUI client lookup runs only when the bound
            // client ID differs from the cached one.
            if (string.Compare(boundClientID, s.Radio?.BoundClientID) != 0) // reset only when changed
            {
                boundClientID = s.Radio?.BoundClientID;
                if (!string.IsNullOrEmpty(boundClientID))
                {
                    radioStation = s.Radio?.FindGUIClientByClientID(boundClientID)?.Station;
                }
            }

            try
            {
                // With no station name from the bound GUI client, the machine name identifies the
                // sender.
                string station = radioStation ?? Environment.MachineName;
                int index = s.Index + 1;
                string mode = s.DemodMode;
                // Antennas other than ANT1 and ANT2 map to 0, which leaves the "ra" field out of
                // the packet.
                int rxAnt = (s.RXAnt == "ANT1") ? 1 : (s.RXAnt == "ANT2") ? 2 : 0;
                // With no radio or no active slice, Index + 1 becomes null and ?? turns it into 0,
                // which leaves "ai" out; the transmit slice works the same way for "ts" and "mx".
                int activeslice = s.Radio?.ActiveSlice?.Index + 1 ?? 0;
                int transmitslice = s.Radio?.TransmitSlice?.Index + 1 ?? 0;
                bool ismox = s.Radio?.Mox ?? false;
                bool ismoxradio = s.Radio?.MoxRadio ?? false;
                int freq = (int)Math.Floor(s.Freq * 100000.0);
                int txfreq = (int)Math.Floor((s.TXOffsetFreq + s.Freq) * 100000.0);
                // Fields are station, index, frequency, tx frequency, mode and "md" as a quoted
                // true or false, then optional "ra" and "ai", then "ts" with "mx" only when a
                // transmit slice exists, and "ct" always null, e.g.
                // {"s":"SHACK","i":1,"f":1420000,"tx":1420000,"m":"USB","md":"false","ct":null}.
                string str = $"{{\"s\":\"{station}\",\"i\":{index},\"f\":{freq},\"tx\":{txfreq},\"m\":\"{mode}\",\"md\":\"{(ismoxradio ? "true" : "false")}\"{(rxAnt <= 0 ? string.Empty : $",\"ra\":{rxAnt}")}{(activeslice <= 0 ? string.Empty : $",\"ai\":{activeslice}")}{(transmitslice <= 0 ? string.Empty : $",\"ts\":{transmitslice},\"mx\":{(ismox ? "true" : "false")}")},\"ct\":null}}";
                ThrottleEntry sl = null;
                if (sliceslast.ContainsKey(index))
                {
                    sl = sliceslast[index];
                    // A slice whose packet is unchanged is sent at most once every 2 seconds; a
                    // change of frequency, mode, antenna or MOX state goes out at once.
                    if ((sl.freqKey == freq) && (sl.txFreqKey == txfreq) && (sl.packet == str) && sl.expiresAt > DateTime.Now) { return; }
                }
                // The entry is refreshed before the packet is sent, so a send that throws still
                // holds back repeats for the next 2 seconds.
                if (sl == null) { sliceslast.Add(index, new ThrottleEntry() { freqKey = freq, txFreqKey = txfreq, packet = str, expiresAt = DateTime.Now.AddSeconds(2.0) }); }
                else { sl.freqKey = freq; sl.txFreqKey=txfreq; sl.packet = str; sl.expiresAt = DateTime.Now.AddSeconds(2.0); }
                byte[] buffer = Encoding.UTF8.GetBytes(str);
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug(str);
                }

                lock (udpclienthandlelock)
                {
                    foreach (var uc in udpClient)
                    {
                        if (uc != null)
                        {
                            // Send without an endpoint uses the remote endpoint set by Connect in
                            // connect.
                            uc.Send(buffer, buffer.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the caller's handler keeps running.
                _logger.LogError(ex, $"Error sending radio Info");
            }
        }
    }


    /// <summary>
    /// Configuration for the UDP service networkn output
    /// </summary>
    public class UDPNetworkServiceCfg
    {
        /// <summary>
        /// service is enabled flags
        /// </summary>
        public bool[] enabled;
        /// <summary>
        /// IP addresses to broadcast to
        ///  Default is Broadcast network but can be overidden
        /// </summary>
        public IPAddress[] ips;

        /// <summary>
        /// Ports to send over
        /// </summary>
        public int[] ports;

        /// <summary>
        /// constructor
        /// </summary>
        public UDPNetworkServiceCfg()
        {

        }

        /// <summary>
        /// Parse a configuration line
        ///     Enabled,Address,Port repeated for each service
        /// </summary>
        /// <param name="cfg">configuration line</param>
        /// <returns>the configuration data object</returns>
        public static UDPNetworkServiceCfg parseCfg(string cfg)
        {
            // Four disabled slots: the first aims at IPAddress.Broadcast on 12070, the other three
            // at Loopback on 12071 to 12073.
            UDPNetworkServiceCfg result = new UDPNetworkServiceCfg()
            {
                enabled = new bool[4],
                ips = new IPAddress[4] { IPAddress.Broadcast, IPAddress.Loopback, IPAddress.Loopback, IPAddress.Loopback },
                ports = new int[4] { 12070, 12071, 12072, 12073 },
            };

            string[] cfgs = cfg?.Split(',');
            // The line must be whole Enabled,Address,Port triples; an empty line splits into one
            // field and gets the defaults, and at most four triples fit, since a fifth indexes
            // past the arrays and throws.
            if ((cfgs == null) || (cfgs.Length == 0) || ((cfgs.Length % 3) != 0))
            {
                return result;
            }

            // Triples fill slots in order and later slots keep their defaults, so "true,bad,5000"
            // enables slot 0 on Loopback with port 12070 and leaves slots 1 to 3 unchanged.
            for (int i = 0; i < cfgs.Length; i += 3)
            {
                int idx = (i / 3);
                // Text other than True or False throws out of parseCfg.
                result.enabled[idx] = bool.Parse(cfgs[i]);
                // On a bad address the port field is skipped and the slot keeps its default port.
                if (IPAddress.TryParse(cfgs[i + 1], out result.ips[idx]))
                {
                    result.ports[idx] = int.Parse(cfgs[i + 2]);
                }
                else
                {
                    result.ips[idx] = IPAddress.Loopback;
                }
            }
            return result;
        }

        /// <summary>
        /// To String function
        /// </summary>
        /// <returns>configuration string</returns>
        public override string ToString()
        {
            // Missing arrays are filled with the parseCfg defaults, changing this object.
            if (enabled == null) { enabled = new bool[4]; }
            if (ips == null) { ips = new IPAddress[4] { IPAddress.Broadcast, IPAddress.Loopback, IPAddress.Loopback, IPAddress.Loopback }; }
            if (ports == null) { ports = new int[4] { 12070, 12071, 12072, 12073 }; }

            for (int i = 0; i < 4; i++)
            {
                if (enabled[i])
                {
                    if (ports[i] <= 0) { throw new ApplicationException("Illegal port for service"); }
                    // Each enabled slot is checked against all three others, disabled ones
                    // included, by address text and port, so Loopback on 12071 in two slots throws
                    // once either of them is enabled.
                    for (int j = 0; j < 4; j++)
                    {
                        if (i == j) { continue; }
                        if (ports[i] == ports[j] && ips[i].ToString() == ips[j].ToString())
                        {
                            throw new ApplicationException("Port conflict with services");
                        }
                    }
                }
            }

            // Emits all four triples in slot order, the 12-field layout parseCfg reads back.
            return $"{enabled[0]},{ips[0].ToString()},{ports[0].ToString()},{enabled[1]},{ips[1].ToString()},{ports[1].ToString()},{enabled[2]},{ips[2].ToString()},{ports[2].ToString()},{enabled[3]},{ips[3].ToString()},{ports[3].ToString()}";
        }
    }

}
