// Stand-in for the radio library's Amplifier, Meter and GUIClient (FlexLib is not served by any
// registry): filled from the radio's "amplifier", "meter amp" and "client" status lines.
namespace Flex.Smoothlake.FlexLib;

public enum MeterUnits { None, Dbm, Dbfs, Swr, Volts, Amps, Degrees }

public class Amplifier
{
    readonly List<Meter> meters = new();

    internal Amplifier(string handle, string serialNumber)
    {
        Handle = handle;
        SerialNumber = serialNumber;
    }

    public string Handle { get; }
    public string SerialNumber { get; internal set; }

    public event Action<Amplifier, Meter> MeterAdded;
    public event Action<Amplifier, Meter> MeterRemoved;

    public Meter FindMeterByName(string name)
    {
        lock (meters) return meters.FirstOrDefault(m => m.Name == name);
    }

    /// <summary>A "meter amp NAME=v [unit=dBm] [low=x] [hi=y]" line: its first one adds the meter.</summary>
    internal void Reading(string name, Dictionary<string, string> fields)
    {
        Meter meter = FindMeterByName(name);
        if (meter == null)
        {
            meter = new Meter(name);
            lock (meters) meters.Add(meter);
            MeterAdded?.Invoke(this, meter);
        }
        if (fields.TryGetValue("unit", out string unit))
            meter.Units = Enum.Parse<MeterUnits>(unit, true);
        if (fields.TryGetValue("low", out string low))
            meter.Low = Radio.Number(low);
        if (fields.TryGetValue("hi", out string hi))
            meter.High = Radio.Number(hi);
        meter.Raise(Radio.Number(fields[name]));
    }
}

public class Meter
{
    internal Meter(string name) => Name = name;

    public string Name { get; }
    public MeterUnits Units { get; internal set; }
    public double Low { get; internal set; }
    public double High { get; internal set; }

    public event Action<Meter, float> DataReady;

    internal void Raise(float value) => DataReady?.Invoke(this, value);
}

public class GUIClient
{
    internal GUIClient(uint clientHandle, string clientID, string station)
    {
        ClientHandle = clientHandle;
        ClientID = clientID;
        Station = station;
    }

    public uint ClientHandle { get; }
    public string ClientID { get; }
    public string Station { get; }
}
