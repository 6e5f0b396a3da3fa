/*
 * Tests the UDP network and meter services against a fake radio: how their comma-separated
 * settings parse and fall back, when unchanged slice packets are resent, and which meters go out
 * and how they are formatted. Each test starts a radio from FakeRadio, pushes status lines through
 * it, waits until the library has applied them, then has the service send and reads the JSON from
 * a UdpListener. The nested Meters fixture holds this setup for the meter tests and tears it down
 * in reverse order.
 */
using System.Globalization;
using System.Net;
using Flex.Smoothlake.FlexLib;
using FRStackWebApi.Models;
using FRStackWebApi.UDP;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace FRStack.Tests;

/// <summary>The rules the UDP services rest on, with a radio of the library on a fake.</summary>
public class UdpRulesTests
{
    [Fact]
    public void NetworkConfigParsesGroupsFallsBackAndRefusesConflicts()
    {
        UDPNetworkServiceCfg cfg = UDPNetworkServiceCfg.parseCfg("true,127.0.0.1,9000,false,nohost,9001");
        Assert.Equal("True,127.0.0.1,9000,False,127.0.0.1,12071,False,127.0.0.1,12072,False,127.0.0.1,12073", cfg.ToString());

        // With only two fields, every group takes its defaults, so even the first group becomes
        // disabled on broadcast port 12070.
        UDPNetworkServiceCfg defaults = UDPNetworkServiceCfg.parseCfg("true,127.0.0.1");
        Assert.Equal("False,255.255.255.255,12070,False,127.0.0.1,12071,False,127.0.0.1,12072,False,127.0.0.1,12073", defaults.ToString());

        // Two groups now share port 9000, so building the setting string throws.
        cfg.ports[1] = 9000;
        Assert.Throws<ApplicationException>(() => cfg.ToString());
    }

    [Fact]
    public void MeterConfigParsesSmeterFlagAndFallsBack()
    {
        Assert.Equal("True,127.0.0.1,9100,True", UDPMeterServiceCfg.parseCfg("true,127.0.0.1,9100,true").ToString());
        // Only the host and port fall back here; the enabled flag is kept, and a missing SWR flag
        // reads as False.
        Assert.Equal("True,127.0.0.1,12270,False", UDPMeterServiceCfg.parseCfg("true,nohost,9100").ToString());
        // A fifth field makes the whole string invalid, so every value takes its default.
        Assert.Equal("False,255.255.255.255,12270,False", UDPMeterServiceCfg.parseCfg("true,127.0.0.1,9100,true,x").ToString());

        UDPMeterServiceCfg cfg = UDPMeterServiceCfg.parseCfg("true,127.0.0.1,9100");
        cfg.ports[0] = 0;
        Assert.Throws<ApplicationException>(() => cfg.ToString());
    }

    [Fact]
    public void UnchangedPacketsRepeatAtMostEveryTwoSeconds()
    {
        using var fake = new FakeRadio();
        using var listener = new UdpListener();
        Radio radio = fake.NewRadio();
        Assert.True(radio.Connect());
        fake.Send("slice 0 RF_frequency=14.074 mode=USB");
        Wait.Until(() => radio.SliceList.Count == 1, "the slice");
        Slice slice = radio.SliceList[0];
        var service = new UDPNetworkService(new SvcConfigOptions { UDPSettings = $"true,127.0.0.1,{listener.Port}" }, NullLogger<UDPNetworkService>.Instance);

        service.UDPSend(slice);
        Assert.NotNull(listener.Next());
        service.UDPSend(slice);
        // This repeat is unchanged and within two seconds of the first, so nothing should arrive
        // in the 300 ms wait.
        Assert.Null(listener.Next(300));

        // The frequency is the same, the mode is not: it goes out at once.
        fake.Send("slice 0 mode=LSB");
        Wait.Until(() => slice.DemodMode == "LSB", "the mode");
        service.UDPSend(slice);
        Assert.Contains("\"m\":\"LSB\"", listener.Next(300));

        // Waiting just past two seconds makes the same unchanged state due for resending.
        Thread.Sleep(2100);
        service.UDPSend(slice);
        Assert.Contains("\"m\":\"LSB\"", listener.Next());
    }

    /// <summary>A meter service sending to a listener, on a radio connected to a fake.</summary>
    sealed class Meters : IDisposable
    {
        public readonly FakeRadio Fake = new();
        public readonly UdpListener Listener = new();
        public readonly UDPMeterService Service;
        public readonly Radio Radio;

        public Meters()
        {
            Radio = Fake.NewRadio();
            Service = new UDPMeterService(new SvcConfigOptions { UDPMeterSettings = $"true,127.0.0.1,{Listener.Port}" }, NullLogger<UDPMeterService>.Instance);
            // The radio is set before Connect, so the service is already attached when the first
            // status lines arrive.
            Service.fradio = Radio;
            Assert.True(Radio.Connect());
        }

        /// <summary>Sends status lines, then a volts reading, and waits until that is applied.</summary>
        public void Send(string volts, params string[] bodies)
        {
            Fake.Send(bodies.Append("meter VOLTS=" + volts).ToArray());
            // The volts reading goes last, so once its value shows up, the status lines sent
            // before it have been applied.
            Wait.Until(() => Service.meters[0].Value == volts, "the status lines");
        }

        /// <summary>The meters of the next send.</summary>
        public JObject Sent()
        {
            Service.UDPSend();
            return (JObject)JObject.Parse(Listener.Next())["meters"];
        }

        public void Dispose()
        {
            Radio.Disconnect();
            Service.close();
            Fake.Dispose();
        }
    }

    [Fact]
    public void SwrUnderOneIsSentAsEmptyTextAndOthersWithADecimalPointInAnyCulture()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // German culture writes a decimal comma, so a "1.3" result shows that the value is
        // formatted independently of culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            using var meters = new Meters();
            // The test sends a transmitting interlock state together with an SWR below one.
            meters.Send("14", "interlock state=TRANSMITTING", "meter SWR=0.8");
            Assert.Equal("", (string)meters.Sent()["SWR"]);
            meters.Send("12", "meter SWR=1.3");
            Assert.Equal("1.3", (string)meters.Sent()["SWR"]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void AmplifierMetersWaitForAnAmplifierWithSerialNumber()
    {
        using var meters = new Meters();
        meters.Send("14", "amplifier 0x20", "meter amp PWR_IN=30");
        // The amplifier has no serial number yet, so the AmpAmp key is absent rather than empty.
        Assert.Null(meters.Sent()["AmpAmp"]);
        meters.Send("12", "amplifier 0x20 serial_num=AMP1");
        Assert.Equal("30", (string)meters.Sent()["AmpAmp"]);
    }

    [Fact]
    public void BothTemperaturesOfAPairAreSentTogether()
    {
        using var meters = new Meters();
        meters.Send("14", "amplifier 0x20 serial_num=AMP1");
        // One packet is sent and discarded before the temperatures arrive.
        meters.Sent();
        meters.Send("12", "meter PATEMP=40", "meter amp AMPLIFIER_TEMP=35");
        JObject sent = meters.Sent();
        // The Fahrenheit values follow from C × 9 / 5 + 32: 40 becomes 104 and 35 becomes 95.
        Assert.Equal(new[] { "40", "104", "35", "95" },
            new[] { "PATemperature", "PATemperatureF", "AmpTemperature", "AmpTemperatureF" }.Select(n => (string)sent[n]));
    }
}
