namespace FRStackWebApi.Models
{
    /// <summary>
    /// The "SVCConfig" section of the settings, bound once by Startup.
    /// </summary>
    public class SvcConfigOptions
    {
        /// <summary>Enabled,Address,Port for up to four slice info listeners (UDPNetworkServiceCfg).</summary>
        public string UDPSettings { get; set; }
        /// <summary>Enabled,Address,Port[,SmeterEnable] for the meter listener (UDPMeterServiceCfg).</summary>
        public string UDPMeterSettings { get; set; }
        /// <summary>port,baud,parity,stopbits,followAnt,enabled,syncManual,antTxInhibit,antType of SteppIR 1.</summary>
        public string SteppIRComPort { get; set; }
        /// <summary>The same for SteppIR 2.</summary>
        public string SteppIR2ComPort { get; set; }
        /// <summary>One digit a GPIO pin position (PinManager.ConfigurePins).</summary>
        public string GPIOPins { get; set; }
        /// <summary>pttInPin,moxOutPin.</summary>
        public string GPIOPtt { get; set; }
    }
}
