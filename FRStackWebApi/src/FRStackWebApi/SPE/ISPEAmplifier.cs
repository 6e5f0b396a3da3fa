 /*
  * Declares the contract for driving an amplifier: read-only status values for power, SWR, supply
  * voltage and current, temperatures, antennas, warnings and alarms, plus parameterless commands
  * that act like front-panel presses and calls to open, close and poll it.
  */
 namespace FRStackWebApi.SPE
{

    public interface ISPEAmplifier
    {
        /// <summary>
        /// This is the only property with a setter, so callers can change it after construction;
        /// every other value is read-only to consumers.
        /// </summary>
        bool IsV2 { get; set; }
        bool HasBacklight { get; }
        string Model { get; }

        void PressOperate();

        /// <summary>
        /// This is a readable state, separate from PressOperate, which returns nothing.
        /// </summary>
        bool Operate { get; }

        bool Standby { get; }
        bool TX { get; }
        bool RX { get; }

        char MemoryBank { get; }
        int Input { get; }
        int Band { get; }
        string BandStr { get; }

        int TXAntenna { get; }
        char TXAntMode { get; }
        int RXAntenna { get; }
        char RXAntMode { get; }

        char PowerLevel { get; }
        int OutputPower { get; }
        int ReflectedPower { get; }
        double SWR_ATU { get; }
        double SWR_Antenna { get; }
        double V_PA { get; }
        double I_PA { get; }
        int TempUpper { get; }
        int TempLower { get; }
        int TempCombined { get; }
        string Warnings { get; }
        string Alarms { get; }
        bool IsValid { get; }

        bool IsConfigured();
        /// <summary>
        /// This returns only a success flag; status values are read through the properties above.
        /// </summary>
        bool GetStatus();
        void CloseAmp();
        void OpenAmp();
        void PressInput();
        void PressAntenna();
        void PressTune();
        void SwitchOff();
        void SwitchOn();
        void PressPowerLevel();
        void PressDisplay();
        void PressCAT();
        void PressLeftArrow();
        void PressRightArrow();
        void PressSet();
        void BacklightOn();
        void BacklightOff();
    }
}
