/*
 * Tests the SteppIR controllers through the whole service and on their own. A pseudo-terminal
 * plays the device and the fake radio plays the radio. The config string holds port, baud rate,
 * parity, stop bits, follow antenna, enabled, sync manual, transmit-inhibit antenna and antenna
 * type, in that order. Frames are checked by command character and, where given, direction byte;
 * bytes 3 to 5 hold the frequency in 10 Hz steps, high byte first. Instances made directly are
 * closed in finally whatever the outcome.
 */
using System.Globalization;
using System.Net;
using FRStackWebApi;
using FRStackWebApi.Controllers;
using FRStackWebApi.Models;
using FRStackWebApi.STEPPIR;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;

namespace FRStack.Tests;

/// <summary>The SteppIR controllers, with the test playing the device on a pseudo-terminal.</summary>
[Collection("radio")]
public class SteppIRTests
{
    const string TransmitSlice = "slice 0 RF_frequency=14.2 tx=1 active=1 txant=ANT1 index_letter=A";

    /// <summary>
    /// Only the last two config fields vary between tests; enabled is true and sync manual false.
    /// </summary>
    static ServiceHost Start(Pty device, int antTxInhibit, int antType) =>
        new($"SteppIRComPort={device.Path},9600,None,One,0,true,false,{antTxInhibit},{antType}");

    [Fact]
    public async Task PutReachesTheDeviceAsItsFrame()
    {
        using var device = new Pty();
        using var service = Start(device, 0, 0);
        // 'R' is the first frame after opening. Waiting for the autotrack bit (0x04) before the
        // PUT lets the direction go out at once as a '1' frame.
        device.Expect('R');
        device.Status(14_200_000, 0, 0x04);
        Wait.Until(() => SteppIRBase.Instance1.Autotrack, "the status");

        using var http = new HttpClient();
        HttpResponseMessage response = await http.PutAsync(service.Url + "/api/SteppIR/reverse", null);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // reverse is direction 0x40, and 14.2 MHz in 10 Hz steps is 1,420,000, which is 0x15AAE0.
        Assert.Equal(new byte[] { 0x15, 0xAA, 0xE0 }, device.Expect('1', 0x40)[3..6]);

        Assert.Equal(HttpStatusCode.NotFound, (await http.PutAsync(service.Url + "/api/SteppIR/sideways", null)).StatusCode);
        // The unknown command sends nothing within 700 ms.
        Assert.Null(device.NextFrame(700));
    }

    [Fact]
    public void SliceChangeFromTheRadioReachesTheDevice()
    {
        using var device = new Pty();
        using var service = Start(device, 0, 2);
        service.Radio.Send(TransmitSlice);
        Assert.Equal(new byte[] { 0x15, 0xAA, 0xE0 }, device.Expect('1')[3..6]);
        // 21.3 MHz gives 2,130,000, which is 0x208050.
        service.Radio.Send("slice 0 RF_frequency=21.3");
        Assert.Equal(new byte[] { 0x20, 0x80, 0x50 }, device.Expect('1')[3..6]);
    }

    [Fact]
    public async Task StatusFromTheDeviceShowsInTheStateAndInhibitsTransmit()
    {
        using var device = new Pty();
        using var service = Start(device, 3, 0);
        service.Radio.Send(TransmitSlice);
        // With antTxInhibit 3, antenna state 1 makes the service send inhibit=1 to the radio, and
        // state 0 below sends inhibit=0.
        device.Status(7_100_000, 0x01, 0x40 | 0x04);
        service.Radio.Expect("transmit set inhibit=1");

        using var http = new HttpClient();
        JObject state = JObject.Parse(await http.GetStringAsync(service.Url + "/api/SteppIR"));
        // StepDir 64 is the 0x40 bit. Json.NET gives whole numbers as long, so they are cast to
        // int before comparing.
        Assert.Equal(new object[] { 7100000, 64, true, 1, true },
            new[] { "StepFreq", "StepDir", "Autotrack", "AntState", "TxInhibit" }.Select(n => ((JValue)state[n]).Value is long l ? (int)l : ((JValue)state[n]).Value));

        device.Status(7_100_000, 0, 0x40 | 0x04);
        service.Radio.Expect("transmit set inhibit=0");
    }

    [Fact]
    public void StatusIsReadAfterAStrayCarriageReturnAndWithCarriageReturnBytesInIt()
    {
        using var device = new Pty();
        SteppIR1 sir = Make<SteppIR1>($"{device.Path},9600,None,One,0,true,false,0,0", null);
        try
        {
            // A lone 0x0D arrives before any status; the frame after it must still be read from
            // its start.
            device.Send(0x0D);
            device.Status(7_100_000, 0x01, 0);
            Wait.Until(() => sir.AntState == 1 && sir.StepFreq == 7_100_000, "the status");
            // 13,795,970 Hz is sent as 0x15 0x0D 0x0D: CR bytes inside the frame.
            device.Status(13_795_970, 0x04, 0);
            Wait.Until(() => sir.AntState == 4 && sir.StepFreq == 13_795_970, "the status holding CR bytes");
        }
        finally
        {
            sir.Close();
        }
    }

    [Fact]
    public void ManualFrequencyIsReadWithADecimalPointInAnyCulture()
    {
        using var device = new Pty();
        SteppIR1 sir = Make<SteppIR1>($"{device.Path},9600,None,One,0,true,true,0,2", null);
        CultureInfo culture = CultureInfo.CurrentCulture;
        try
        {
            device.Expect('R');
            // German culture uses a comma as the decimal separator, so "14.2" must still give 14.2
            // MHz, 0x15AAE0.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            sir.setFreq("14.2");
            Assert.Equal(new byte[] { 0x15, 0xAA, 0xE0 }, device.Expect('1')[3..6]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            sir.Close();
        }
    }

    /// <summary>
    /// Builds a controller straight from config strings without the host; SteppIR1 reads the first
    /// string and SteppIR2 the second.
    /// </summary>
    static T Make<T>(string com1, string com2) where T : SteppIRBase
    {
        var config = new SvcConfigOptions { SteppIRComPort = com1, SteppIR2ComPort = com2 };
        return typeof(T) == typeof(SteppIR1)
            ? (T)(SteppIRBase)new SteppIR1(NullLogger<SteppIRController>.Instance, config)
            : (T)(SteppIRBase)new SteppIR2(NullLogger<SteppIR2Controller>.Instance, config);
    }

    [Fact]
    public void ConfigTakesNineFieldsInTheOrderItIsWritten()
    {
        // The booleans print as False and True, and parity and stop bits keep their names.
        SteppIR1 sir = Make<SteppIR1>("/dev/ttyS9,9600,Even,Two,2,false,true,3,2", null);
        ISteppIR.SIrCom cfg = sir.ParseConfig();
        string[] fields = { "/dev/ttyS9", "9600", "Even", "Two", "2", "False", "True", "3", "2" };
        Assert.Equal(fields, new object[] { cfg.port, cfg.baudRate, cfg.parity, cfg.stopBits, cfg.followAnt, cfg.enabled, cfg.syncManual, cfg.antTxInhibit, cfg.antType }.Select(f => f.ToString()));
        // The separator is one of the hidden strings (BuildConfig).
        Assert.Equal(string.Join(BuildConfig.di(1113496112), fields), SteppIRBase.MakeConfig(cfg));

        // Eight fields instead of nine make ParseConfig return null.
        Assert.Null(Make<SteppIR1>("/dev/ttyS9,9600,Even,Two,2,false,true,3", null).ParseConfig());
    }

    [Fact]
    public void TwoInstancesReadTheirOwnSettings()
    {
        SteppIR1 sir1 = Make<SteppIR1>("/dev/ttyS8,9600,None,One,0,false,false,0,0", "/dev/ttyS9,4800,None,One,1,false,false,0,1");
        SteppIR2 sir2 = Make<SteppIR2>("/dev/ttyS8,9600,None,One,0,false,false,0,0", "/dev/ttyS9,4800,None,One,1,false,false,0,1");
        // Each reads its own setting: ttyS8 for the first controller, ttyS9 for the second.
        Assert.Equal(("/dev/ttyS8", true), (sir1.ParseConfig().port, sir1.IsBeam));
        Assert.Equal(("/dev/ttyS9", false), (sir2.ParseConfig().port, sir2.IsBeam));
        // An empty second setting leaves SteppIR2 unconfigured.
        Assert.False(Make<SteppIR2>("/dev/ttyS8,9600,None,One,0,false,false,0,0", "").IsConfigured());
    }

    [Fact]
    public void AutotrackOffSendsRFirstAndTheDirectionOnceTheRetriesEnd()
    {
        using var device = new Pty();
        SteppIR1 sir = Make<SteppIR1>($"{device.Path},9600,None,One,0,true,false,0,0", null);
        try
        {
            device.Expect('R');
            // With autotrack off, reverse first sends R with 0x40 and repeats it while status
            // still lacks 0x04. The '1' frame comes only once status shows 0x04.
            sir.SetDirReverse();
            device.Expect('R', 0x40);
            device.Status(14_200_000, 0, 0);
            device.Expect('R', 0x40);
            device.Status(14_200_000, 0, 0x04);
            device.Expect('1', 0x40);
        }
        finally
        {
            sir.Close();
        }
    }

    [Fact]
    public void AReopenThatFailsWhileAPollWaitsLeavesTheServiceRunning()
    {
        using var device = new Pty();
        var config = new SvcConfigOptions { SteppIRComPort = $"{device.Path},9600,None,One,0,true,false,0,0" };
        var sir = new SteppIR1(NullLogger<SteppIRController>.Instance, config);
        try
        {
            // The first poll comes 3 s after opening and waits out a second after the last write.
            Thread.Sleep(2800);
            // Trace: the write comes at 2.8 s, so the poll due at 3 s waits until about 3.8 s, and
            // the reopen at 3.3 s fails on a missing port during that wait.
            sir.setCalibrate();
            Thread.Sleep(500);
            config.SteppIRComPort = "/dev/no-such-port,9600,None,One,0,true,false,0,0";
            sir.LoadConfig();
            Thread.Sleep(1000);
            // The failed reopen shows as IsValid false, and Close still runs afterwards.
            Assert.False(sir.IsValid);
        }
        finally
        {
            sir.Close();
        }
    }
}
