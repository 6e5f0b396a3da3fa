// Stand-in for the radio library's Slice (FlexLib is not served by any registry): one receiver of
// the radio, updated from "slice" status lines; each change raises PropertyChanged.
using System.ComponentModel;
using System.Globalization;

namespace Flex.Smoothlake.FlexLib;

public class Slice : INotifyPropertyChanged
{
    internal Slice(Radio radio, int index)
    {
        Radio = radio;
        Index = index;
        Letter = ((char)('A' + index)).ToString();
    }

    public Radio Radio { get; }
    public int Index { get; }
    public string Letter { get; private set; }
    public double Freq { get; private set; }
    public double TXOffsetFreq { get; private set; }
    public string DemodMode { get; private set; }
    public string RXAnt { get; private set; }
    public string TXAnt { get; private set; }
    public bool Active { get; private set; }
    public bool IsTransmitSlice { get; private set; }
    public uint ClientHandle { get; private set; }

    public event PropertyChangedEventHandler PropertyChanged;
    public event Action<float> SMeterDataReady;

    internal void RaiseSMeter(float dbm) => SMeterDataReady?.Invoke(dbm);

    internal void Apply(Dictionary<string, string> fields, bool notify)
    {
        foreach (var (key, value) in fields)
        {
            string name = key switch
            {
                "RF_frequency" => Set(Freq, double.Parse(value, CultureInfo.InvariantCulture), v => Freq = v, nameof(Freq)),
                "tx_offset_freq" => Set(TXOffsetFreq, double.Parse(value, CultureInfo.InvariantCulture), v => TXOffsetFreq = v, nameof(TXOffsetFreq)),
                "mode" => Set(DemodMode, value, v => DemodMode = v, nameof(DemodMode)),
                "rxant" => Set(RXAnt, value, v => RXAnt = v, nameof(RXAnt)),
                "txant" => Set(TXAnt, value, v => TXAnt = v, nameof(TXAnt)),
                "active" => Set(Active, value == "1", v => Active = v, nameof(Active)),
                "tx" => Set(IsTransmitSlice, value == "1", v => IsTransmitSlice = v, nameof(IsTransmitSlice)),
                "index_letter" => Set(Letter, value, v => Letter = v, nameof(Letter)),
                "client_handle" => Set(ClientHandle, Convert.ToUInt32(value, 16), v => ClientHandle = v, nameof(ClientHandle)),
                _ => null,
            };
            if (notify && name != null)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    static string Set<T>(T current, T value, Action<T> store, string name)
    {
        if (EqualityComparer<T>.Default.Equals(current, value))
            return null;
        store(value);
        return name;
    }
}
