/*
 * Starts the whole service against a fake radio with a single settings string, then watches what
 * leaves it. Slice packets go to a UDP listener, and meter and S-meter JSON go to a UDP listener
 * and to the /meters web socket. Each test first announces a GUI client with handle 0x11 and
 * station Shack, which is where slices and meters get their station name.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace FRStack.Tests;

/// <summary>The service's radio data out, from its start against a fake radio.</summary>
[Collection("radio")]
public class RadioDataTests
{
    const string GuiClient = "client 0x11 connected client_id=C1 station=Shack";

    [Fact]
    public void SliceChangesReachTheSliceListener()
    {
        using var listener = new UdpListener();
        using var service = new ServiceHost($"UDPSettings=true,127.0.0.1,{listener.Port},false,127.0.0.1,12071,false,127.0.0.1,12072,false,127.0.0.1,12073");
        service.Radio.Send(GuiClient, "slice 0 RF_frequency=14.074 tx_offset_freq=0.001 mode=USB rxant=ANT2 tx=1 active=1 index_letter=A client_handle=0x11");
        // f and tx are in 10 Hz units: 14.074 MHz is 1407400, and adding the 0.001 MHz offset
        // gives 1407500. rxant=ANT2 gives ra 2, and s is Shack because client_handle 0x11 matches
        // the announced client.
        Wait.For(listener.Next, p => p == "{\"s\":\"Shack\",\"i\":1,\"f\":1407400,\"tx\":1407500,\"m\":\"USB\",\"md\":\"false\",\"ra\":2,\"ai\":1,\"ts\":1,\"mx\":false,\"ct\":null}", "the slice packet");

        // A status line with one field changes only that property, yet the slice goes out whole.
        service.Radio.Send("slice 0 RF_frequency=14.2");
        Wait.For(listener.Next, p => p.Contains("\"f\":1420000,"), "the new frequency");
        // The interlock line alone flips md and mx, so MOX comes from the radio's state, not the
        // slice line.
        service.Radio.Send("interlock state=TRANSMITTING");
        Wait.For(listener.Next, p => p.Contains("\"md\":\"true\"") && p.Contains("\"mx\":true"), "the MOX state");
    }

    [Fact]
    public async Task MetersReachTheMeterListenerAndTheWebSocket()
    {
        using var listener = new UdpListener();
        // The trailing false leaves S-meter sends to this listener off, which the end of the test
        // checks.
        using var service = new ServiceHost($"UDPMeterSettings=true,127.0.0.1,{listener.Port},false");
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(service.Url.Replace("http://", "ws://") + "/meters"), CancellationToken.None);
        var messages = new BlockingCollection<string>();
        // Collects every received text until the socket leaves the Open state, decoding each
        // receive as one message.
        _ = Task.Run(async () =>
        {
            var buffer = new byte[16384];
            while (ws.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, CancellationToken.None);
                messages.Add(Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
        });

        service.Radio.Send(GuiClient, "slice 0 RF_frequency=14.074 tx=1 index_letter=A client_handle=0x11",
            "meter VOLTS=13.8 PATEMP=40", "interlock state=TRANSMITTING", "meter FWDPWR=95.5 REFPWR=2.1 SWR=1.3",
            "amplifier 0x20 serial_num=AMP1", "meter amp PWR_IN=30", "meter amp REFLECTED_PWR=20",
            "meter amp INTERLOCK_FWD_PWR=60 unit=dBm low=0 hi=63", "meter amp AMPLIFIER_TEMP=35", "meter slice 0 LEVEL=-61");
        // Traces: VOLTS 13.8 shows as 14, PATEMP 40 °C as 104 °F, amp 35 °C as 95 °F, and
        // INTERLOCK_FWD_PWR 60 dBm as 1000 W.
        var expected = new Dictionary<string, string>
        {
            ["MicVoltage"] = "14", ["PATemperature"] = "40", ["PATemperatureF"] = "104", ["FwdPower"] = "95.5",
            ["RevPower"] = "2.1", ["SWR"] = "1.3", ["MOX"] = "NotReady", ["AmpAmp"] = "30", ["AmpSWR"] = "1.2",
            ["AmpPowerFwd"] = "1000", ["AmpTemperature"] = "35", ["AmpTemperatureF"] = "95",
        };
        // The same check runs on the UDP listener, then on the web socket. One message need not
        // carry every meter, so merged gathers values across messages until all the expected ones
        // have been seen.
        foreach (Func<int, string> next in new Func<int, string>[] { listener.Next, ms => messages.TryTake(out string m, ms) ? m : null })
        {
            var merged = new Dictionary<string, string>();
            string last = Wait.For(next, message =>
            {
                if (JObject.Parse(message)["meters"] is JObject meters)
                    foreach (var (name, value) in meters)
                        merged[name] = (string)value;
                return expected.All(e => merged.GetValueOrDefault(e.Key) == e.Value);
            }, "every meter");
            // The message that completed the set also names the station of the GUI client.
            Assert.Equal("Shack", (string)JObject.Parse(last)["station"]);
        }

        // The S-meter reaches the web socket although smeterEnable is off, and not the listener.
        JObject smeters = JObject.Parse(Wait.For(ms => messages.TryTake(out string m, ms) ? m : null, m => m.Contains("\"smeters\""), "the S-meters"));
        // LEVEL -61 dBm is 12 dB above S9's -73.
        Assert.Equal("S9+12", (string)smeters["smeters"][0]["sunit"]);
        Assert.DoesNotContain(listener.Seen, p => p.Contains("\"smeters\""));
    }

    [Fact]
    public void SMeterReadingsReachTheMeterListenerWhenEnabled()
    {
        using var listener = new UdpListener();
        using var service = new ServiceHost($"UDPMeterSettings=true,127.0.0.1,{listener.Port},true");
        service.Radio.Send(GuiClient, "slice 1 RF_frequency=7.1 index_letter=B client_handle=0x11", "meter slice 1 LEVEL=-91");

        // -91 dBm is 18 dB, three 6 dB units, below S9, so sunit is S6.
        JObject json = JObject.Parse(Wait.For(listener.Next, p => p.Contains("-91"), "the S-meter"));
        Assert.Equal(Environment.MachineName, (string)json["machinename"]);
        Assert.Equal("N0CALL", (string)json["callsign"]);
        Assert.Equal("127.0.0.1", (string)json["ipaddr"]);
        // Entry 1 because the slice is index 1; letter B and client Shack come from the slice line
        // and its handle 0x11.
        Assert.Equal(JObject.Parse("{\"letter\":\"B\",\"client\":\"Shack\",\"dbm\":-91,\"sunit\":\"S6\"}"), json["smeters"][1]);
    }
}
