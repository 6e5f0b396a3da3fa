/*
 * Tests PinManager's GPIO side over MemoryGpio. Each test puts a freshly made PinManager into the
 * singleton with a controller over in-memory pins, and Dispose puts another fresh one back so no
 * pin state reaches the next test. Tests set input levels in gpio.Levels, call ConfigurePins,
 * Initialize and SyncRadioMox in that order, and check pin modes, levels and the commands the fake
 * radio receives.
 */
using System.Device.Gpio;
using Flex.Smoothlake.FlexLib;
using Util;

namespace FRStack.Tests;

/// <summary>PinManager over in-memory pins; its singleton is made anew for each test.</summary>
[Collection("radio")]
public class PinManagerTests : IDisposable
{
    readonly MemoryGpio gpio = new();
    readonly PinManager pins;

    /// <summary>
    /// The constructor is not public, so reflection with nonPublic: true makes the instance.
    /// </summary>
    static PinManager Fresh() => (PinManager)Activator.CreateInstance(typeof(PinManager), nonPublic: true);

    public PinManagerTests()
    {
        // Assigned to Instance as well, since code under test reaches the manager through the
        // singleton.
        pins = PinManager.Instance = Fresh();
        pins.Controller = new GpioController(gpio);
        pins.OpenedPins = new List<int>();
    }

    public void Dispose() => PinManager.Instance = Fresh();

    /// <summary>Pin 17 an input, pin 27 an output, as GPIOPins has them.</summary>
    const string Pins17In27Out = "000000000000000001000000000" + "4";

    [Fact]
    public void PttPinSwitchesMoxOnChangesAndMoxOutPinFollowsMox()
    {
        using var fake = new FakeRadio();
        Radio radio = fake.NewRadio();
        Assert.True(radio.Connect());
        pins.ConfigurePins(Pins17In27Out);
        pins.Initialize(Pins17In27Out, "17,27");

        // Pin 17 going High is a change, so the first sync sends xmit 1; the second drives pin 27,
        // the MOX-out pin, High.
        gpio.Levels[17] = PinValue.High;
        pins.SyncRadioMox(radio);
        fake.Expect("xmit 1");
        pins.SyncRadioMox(radio);
        Assert.Equal(PinValue.High, gpio.Levels[27]);

        // MOX ended by the radio: the PTT pin has not changed, so it is left off.
        fake.Send("interlock state=READY");
        Wait.Until(() => !radio.MoxRadio, "the radio's MOX");
        pins.SyncRadioMox(radio);
        Assert.Null(fake.NextCommand(300));
        // MOX out follows the radio's MOX, not the PTT pin: it goes Low while pin 17 stays High.
        Assert.Equal(PinValue.Low, gpio.Levels[27]);

        fake.Send("interlock state=TRANSMITTING");
        Wait.Until(() => radio.MoxRadio, "the radio's MOX");
        // Pin 17 falling is a change, so MOX is turned off although the radio started it.
        gpio.Levels[17] = PinValue.Low;
        pins.SyncRadioMox(radio);
        fake.Expect("xmit 0");
    }

    [Fact]
    public void ConfigurePinsOpensADigitAPositionAndReadPinsReadsThemInOrder()
    {
        gpio.Levels[4] = PinValue.High;
        // A character's position is its pin number: 1 gives input, 2 pull-down, 3 pull-up, and 4
        // to 6 output, with 4 starting Low over the High set above and 5 High. The x, the 7 and
        // the space open nothing, so the trailing 1 opens pin 9.
        pins.ConfigurePins("123456x7 1");
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 9 }, pins.OpenedPins);
        Assert.Equal(new[] { PinMode.Input, PinMode.InputPullDown, PinMode.InputPullUp, PinMode.Output, PinMode.Output, PinMode.Output },
            Enumerable.Range(0, 6).Select(pins.Controller.GetPinMode));
        Assert.Equal((PinValue.Low, PinValue.High), (gpio.Levels[4], gpio.Levels[5]));
        PinReading read = pins.ReadPins();
        // Pin names are padded to two digits and quoted. val has one digit per opened pin in
        // order, and only pin 5 is High, giving 0000010; ival is that read as binary, 2.
        Assert.Equal(("\"00\",\"01\",\"02\",\"03\",\"04\",\"05\",\"09\"", "0000010", 2), (read.pin, read.val, read.ival));
        Assert.Throws<ArgumentException>(() => pins.ConfigurePins(""));
    }

    [Fact]
    public void InitializeTurnsUnusablePinsOff()
    {
        pins.ConfigurePins(Pins17In27Out);
        pins.Initialize(Pins17In27Out, "17,27");
        Assert.Equal((17, 27), (pins.PttPin, pins.MoxOutPin));
        // 28 lies past the string's 28 positions (0 to 27) and -2 is negative, so both roles are
        // turned off.
        pins.Initialize(Pins17In27Out, "28,-2");
        Assert.Equal((-1, -1), (pins.PttPin, pins.MoxOutPin));
        // Positions 16 and 26 are '0' in the config.
        pins.Initialize(Pins17In27Out, "16,26");
        Assert.Equal((-1, -1), (pins.PttPin, pins.MoxOutPin));
        // Swapped roles fail too: 27 is an output and 17 an input, the wrong modes for PTT and MOX
        // out.
        pins.Initialize(Pins17In27Out, "27,17");
        Assert.Equal((-1, -1), (pins.PttPin, pins.MoxOutPin));

        // A manager with no pins opened and no controller set turns both roles off rather than
        // throwing.
        PinManager unopened = Fresh();
        unopened.Initialize("", "17,27");
        Assert.Equal((-1, -1), (unopened.PttPin, unopened.MoxOutPin));
    }
}
