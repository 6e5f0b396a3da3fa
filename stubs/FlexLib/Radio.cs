// Stand-in for the radio library's Radio (FlexLib is not served by any registry): a TCP client of
// the radio's text protocol (README.md, stubs/radio/radio.py). Status lines update the radio, its
// slices, GUI clients, amplifier and meters and raise their events; setters send commands.
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Flex.Smoothlake.FlexLib;

/// <summary>
/// Keeps a TCP client of a radio's line-based text protocol: Connect opens the socket and starts a
/// background thread that reads lines until the stream ends or fails, then marks the radio
/// disconnected. Each line that starts with S and contains a bar is split into key=value fields and
/// dispatched on its first word to update the callsign, nickname, GUI clients, slices, interlock
/// and MOX state, transmit inhibit, amplifier and meters, raising the matching events. The MoxRadio
/// and TXInhibit setters and BindGUIClient send numbered commands under a lock; a command is
/// dropped while disconnected, and a write failure disconnects. The slice and client lists are read
/// under their locks and handed out as copies.
/// </summary>
public enum InterlockState { None, Receive, NotReady, Ready, PTTRequested, Transmitting, TXFault, Timeout, StuckInput, UnkeyRequested }

public class Radio
{
    TcpClient tcp;
    StreamWriter writer;
    int seq;
    bool mox, txInhibit;
    readonly List<Slice> slices = new();
    readonly List<GUIClient> guiClients = new();

    public Radio(string model, string serial, string nickname, string callsign, IPAddress ip, int port)
    {
        Model = model;
        Serial = serial;
        Nickname = nickname;
        Callsign = callsign;
        IP = ip;
        CommandPort = port;
    }

    public string Model { get; }
    public string Serial { get; }
    public string Nickname { get; private set; }
    public string Callsign { get; private set; }
    public IPAddress IP { get; }
    public int CommandPort { get; }
    public bool Connected { get; private set; }
    public string BoundClientID { get; private set; }
    public InterlockState InterlockState { get; private set; }
    public Amplifier ActiveAmplifier { get; private set; }
    public List<Slice> SliceList { get { lock (slices) return slices.ToList(); } }
    public List<GUIClient> GUIClients { get { lock (guiClients) return guiClients.ToList(); } }
    public Slice ActiveSlice => SliceList.FirstOrDefault(s => s.Active);
    public Slice TransmitSlice => SliceList.FirstOrDefault(s => s.IsTransmitSlice);
    public bool Mox => mox;

    public bool MoxRadio
    {
        get => mox;
        set { mox = value; SendCommand("xmit " + (value ? 1 : 0)); }
    }

    public bool TXInhibit
    {
        get => txInhibit;
        set { txInhibit = value; SendCommand("transmit set inhibit=" + (value ? 1 : 0)); }
    }

    public event Action<Slice> SliceAdded;
    public event Action<GUIClient> GUIClientAdded;
    public event Action<Amplifier> AmplifierAdded;
    public event Action<Amplifier> AmplifierRemoved;
    public event Action<float> VoltsDataReady;
    public event Action<float> PATempDataReady;
    public event Action<float> ForwardPowerDataReady;
    public event Action<float> ReflectedPowerDataReady;
    public event Action<float> SWRDataReady;

    public GUIClient FindGUIClientByClientID(string clientID) => GUIClients.FirstOrDefault(c => c.ClientID == clientID);

    public void BindGUIClient(string clientID)
    {
        BoundClientID = clientID;
        SendCommand("client bind client_id=" + clientID);
    }

    public bool Connect()
    {
        try
        {
            tcp = new TcpClient();
            tcp.Connect(IP, CommandPort);
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" };
            var reader = new StreamReader(tcp.GetStream());
            Connected = true;
            new Thread(() => Receive(reader)) { IsBackground = true, Name = "radio " + Serial }.Start();
            return true;
        }
        catch (SocketException)
        {
            Disconnect();
            return false;
        }
    }

    public void Disconnect()
    {
        Connected = false;
        tcp?.Close();
    }

    void SendCommand(string command)
    {
        lock (this)
        {
            if (!Connected)
                return;
            try { writer.WriteLine($"C{++seq}|{command}"); }
            catch (IOException) { Disconnect(); }
        }
    }

    void Receive(StreamReader reader)
    {
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int bar = line.IndexOf('|');
                if (line.StartsWith('S') && bar > 0)
                    Status(line.Substring(bar + 1));
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        Connected = false;
    }

    /// <summary>The key=value pairs of a status line or a discovery datagram.</summary>
    internal static Dictionary<string, string> Fields(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Contains('='))
            .Select(w => w.Split('=', 2)).GroupBy(kv => kv[0]).ToDictionary(g => g.Key, g => g.Last()[1]);

    internal static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    void Status(string body)
    {
        string[] words = body.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        Dictionary<string, string> fields = Fields(body);
        switch (words[0])
        {
            case "radio":
                Callsign = fields.GetValueOrDefault("callsign", Callsign);
                Nickname = fields.GetValueOrDefault("nickname", Nickname);
                break;
            case "client" when words.Length > 2 && words[2] == "connected":
                var client = new GUIClient(Convert.ToUInt32(words[1], 16), fields.GetValueOrDefault("client_id"), fields.GetValueOrDefault("station"));
                lock (guiClients) guiClients.Add(client);
                GUIClientAdded?.Invoke(client);
                break;
            case "slice" when words.Length > 1:
                SliceStatus(int.Parse(words[1]), fields);
                break;
            case "interlock" when fields.TryGetValue("state", out string state):
                InterlockState = Enum.Parse<InterlockState>(state.Replace("_", ""), true);
                if (InterlockState == InterlockState.Transmitting || InterlockState == InterlockState.Ready)
                    mox = InterlockState == InterlockState.Transmitting;
                break;
            case "transmit" when fields.TryGetValue("inhibit", out string inhibit):
                txInhibit = inhibit == "1";
                break;
            case "amplifier" when words.Length > 1:
                AmplifierStatus(words[1], words.Length > 2 && words[2] == "removed", fields);
                break;
            case "meter":
                MeterStatus(words, fields);
                break;
        }
    }

    void SliceStatus(int index, Dictionary<string, string> fields)
    {
        Slice slice;
        bool added = false;
        lock (slices)
        {
            slice = slices.FirstOrDefault(s => s.Index == index);
            if (slice == null)
            {
                slice = new Slice(this, index);
                slices.Add(slice);
                added = true;
            }
        }
        slice.Apply(fields, !added);
        if (added)
            SliceAdded?.Invoke(slice);
    }

    void AmplifierStatus(string handle, bool removed, Dictionary<string, string> fields)
    {
        Amplifier amp = ActiveAmplifier;
        if (removed)
        {
            if (amp?.Handle != handle)
                return;
            ActiveAmplifier = null;
            AmplifierRemoved?.Invoke(amp);
        }
        else if (amp?.Handle == handle)
        {
            amp.SerialNumber = fields.GetValueOrDefault("serial_num", amp.SerialNumber);
        }
        else
        {
            ActiveAmplifier = new Amplifier(handle, fields.GetValueOrDefault("serial_num"));
            AmplifierAdded?.Invoke(ActiveAmplifier);
        }
    }

    void MeterStatus(string[] words, Dictionary<string, string> fields)
    {
        if (words.Length > 2 && words[1] == "slice")
        {
            Slice slice = SliceList.FirstOrDefault(s => s.Index == int.Parse(words[2]));
            if (slice != null && fields.TryGetValue("LEVEL", out string level))
                slice.RaiseSMeter(Number(level));
            return;
        }
        if (words.Length > 2 && words[1] == "amp")
        {
            ActiveAmplifier?.Reading(words[2].Split('=', 2)[0], fields);
            return;
        }
        foreach (var (name, value) in fields)
        {
            Action<float> ready = name switch
            {
                "VOLTS" => VoltsDataReady,
                "PATEMP" => PATempDataReady,
                "FWDPWR" => ForwardPowerDataReady,
                "REFPWR" => ReflectedPowerDataReady,
                "SWR" => SWRDataReady,
                _ => null,
            };
            ready?.Invoke(Number(value));
        }
    }
}
