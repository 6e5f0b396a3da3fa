/*
 * Plain data holder for one radio station's identity and address, plus a map of meter names to
 * value text that starts empty so entries can be added at once.
 */
namespace FRStackWebApi.UDP
{
    using System.Collections.Generic;
    using System.Net.Sockets;


    public class RadioMeterInfo
    {
        public RadioMeterInfo()
        {
            meters = new Dictionary<string, string>();
        }
        public string station { get; set; }
        public string callsign { get; set; }
        public string nickname { get; set; }
        public string ipaddr { get; set; }
        public Dictionary<string, string> meters { get; set; }
    }
}
