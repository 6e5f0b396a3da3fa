// Stand-in for the radio library's discovery (FlexLib is not served by any registry): listens for
// the radios' discovery datagrams on UDP 4992 and raises RadioAdded once for each new serial.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Flex.Smoothlake.FlexLib;

public static class API
{
    public const int DiscoveryPort = 4992;
    static UdpClient listener;
    static readonly Dictionary<string, Radio> radios = new();

    public static event Action<Radio> RadioAdded;

    public static List<Radio> RadioList { get { lock (radios) return radios.Values.ToList(); } }

    public static void Init()
    {
        lock (radios)
        {
            if (listener != null)
                return;
            listener = new UdpClient();
            listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
        }
        new Thread(Listen) { IsBackground = true, Name = "discovery" }.Start();
    }

    static void Listen()
    {
        while (true)
        {
            IPEndPoint from = null;
            Dictionary<string, string> fields = Radio.Fields(Encoding.UTF8.GetString(listener.Receive(ref from)));
            if (!fields.TryGetValue("serial", out string serial) || !fields.TryGetValue("port", out string port))
                continue;
            Radio radio;
            lock (radios)
            {
                if (radios.ContainsKey(serial))
                    continue;
                IPAddress ip = fields.TryGetValue("ip", out string sip) ? IPAddress.Parse(sip) : from.Address;
                radio = new Radio(fields.GetValueOrDefault("model"), serial, fields.GetValueOrDefault("nickname"),
                    fields.GetValueOrDefault("callsign"), ip, int.Parse(port));
                radios[serial] = radio;
            }
            RadioAdded?.Invoke(radio);
        }
    }
}
