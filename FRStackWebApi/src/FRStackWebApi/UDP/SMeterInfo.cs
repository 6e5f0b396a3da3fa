/*
 * Data holders for S-meter readings: each SMeter carries a letter, a client, a dBm level and
 * S-unit text, and SMeterInfo pairs a machine's identity and address with a fixed array of eight
 * of them.
 */
namespace FRStackWebApi.UDP
{
    using System.Net.Sockets;


    public class SMeter
    {
        public string letter { get; set; }
        public string client { get; set; }
        public int dbm { get; set; }
        public string sunit { get; set; }
    }
    public class SMeterInfo     // C# S Meter
    {
        public SMeterInfo()
        {
            // Fills all eight slots with new objects so callers can set fields by index without
            // null checks.
            smeters = new SMeter[8];
            for (int i = 0; i < 8; i++)
                smeters[i] = new SMeter();
        }
        public string machinename { get; set; }
        public string callsign { get; set; }
        public string nickname { get; set; }
        public string ipaddr { get; set; }
        public SMeter[] smeters { get; set; }
    }
}
