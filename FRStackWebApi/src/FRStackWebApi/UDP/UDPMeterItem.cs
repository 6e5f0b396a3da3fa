namespace FRStackWebApi.UDP
{
    using System.Net.Sockets;


    public class UDPMeterItem
    {
        /// <summary>
        /// Each value is a single bit (1 to 512), so several types fit in one integer mask.
        /// </summary>
        public enum MeterTypes
        {
            PowerFwd = 1,
            PowerRev = 2,
            SWR = 4,
            PATemp = 8,
            Volts = 16,
            AmpPowerFwd = 32,
            AmpSWR = 64,
            AmpTemp = 128,
            AmpAmp = 256,
            Mox = 512,
        }
        public UDPMeterItem()
        {
		}
        public bool IsAmpMeterType
        {
            // True only for the four Amp types. A combined mask matches none of them and gives
            // false.
            get { return MeterType == MeterTypes.AmpAmp || MeterType == MeterTypes.AmpPowerFwd || MeterType == MeterTypes.AmpSWR || MeterType == MeterTypes.AmpTemp; }
        }

        // our schema meter types...
        public MeterTypes MeterType { get; set; }   // meter type enum.
        public string MeterName { get; set; }       // meter unique id.
        public string Title { get; set; }           // meter title.
        private string _units;
        public string Units { 
            get { return _units; } 
            // Assigning the same text leaves changed alone. Nothing here clears changed, so the
            // consumer must reset it after sending.
            set { if (value != _units) { _units = value; changed = true; } }
        }
        /// <summary>
        /// Starts empty rather than null, so a first assignment of null counts as a change.
        /// </summary>
        private string _val = string.Empty;
        public string Value { get { return _val; } set { if (_val != value) { _val = value; changed = true; } } }


        public double meterMax { get; set; }        // Max meter value.

        // our schema alarm types...
        public bool meterHigh { get; set; }         // meter high alarm.
        public bool meterLow { get; set; }          // meter low alarm.

        // our WS data changed...
        public bool changed { get; set; }           // changes in units or value.
    }
}
