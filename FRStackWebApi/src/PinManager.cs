#nullable enable

using System;
using System.Collections.Generic;
using Flex.Smoothlake.FlexLib;
using System.Device.Gpio;
using System.Device.Gpio.Drivers;
using System.Linq;
using System.Text;
using Util;

internal sealed class PinManager
{
	//======================================================================================================
	//
	// S I N G L E T O N 

	public static PinManager Instance = new PinManager();


	//======================================================================================================
	//
	// A T T R I B U T E S

	public GpioController? Controller;
	/// <summary>
	/// Pins are added in configuration order, and ReadPins uses this order for its bits.
	/// </summary>
	public List<int>? OpenedPins;

	public int PttPin = -1;
	public int MoxOutPin = -1;
	private bool? MOXIOval;

	//======================================================================================================
	//
	// C O N S T R U C T O R

	private PinManager()
	{
		// Leave private to prevent instance creation.
	}



	//======================>
	// BEGIN PUBLIC METHODS
	//======================>

	public void Initialize(string drvr, string strGIO)
	{
		lock (this)
		{
			// The driver string only configures pins on the first call that has no controller.
			// Later calls only re-parse the transmit pin assignments.
			if ((Controller == null) && !string.IsNullOrEmpty(drvr))
			{
				var dLib = new RaspberryPi3Driver();
				Controller = new GpioController(dLib);
				OpenedPins = new List<int>();
				// Pins have to be opened and configured before the transmit pin checks below,
				// because those checks require an opened pin of the right mode.
				ConfigurePins(drvr);
			}

			if (!string.IsNullOrEmpty(strGIO))
			{
				string[] gio = strGIO.Split(new[] { ',', '|' });
				if (gio.Length > 0 && !string.IsNullOrEmpty(gio[0]))
				{
					PttPin = int.Parse(gio[0]);
				}
				if (gio.Length > 1 && !string.IsNullOrEmpty(gio[1]))
				{
					MoxOutPin = int.Parse(gio[1]);
				}

				// Values outside 0 to 27, and any pin that fails the mode check below, become -1,
				// which turns that feature off in SyncRadioMox.
				if ((PttPin < 0) || (PttPin > 27))
				{
					PttPin = -1;
				}
				if ((MoxOutPin < 0) || (MoxOutPin > 27))
				{
					MoxOutPin = -1;
				}

				if (PttPin >= 0)
				{
					// Make sure the pin is not an output
					// The transmit input pin has to be opened and must not be an output. The
					// mirror pin below has to be opened and must be an output. Without a driver
					// string no pin is opened.
					if (OpenedPins?.Contains(PttPin) != true || Controller.GetPinMode(PttPin) == PinMode.Output)
					{
						PttPin = -1;
					}
				}
				if (MoxOutPin >= 0)
				{
					if (OpenedPins?.Contains(MoxOutPin) != true || Controller.GetPinMode(MoxOutPin) != PinMode.Output)
					{
						MoxOutPin = -1;
					}
				}
			}
		}
	}

	public void SyncRadioMox(Radio currFlexRadio)
	{
		if (PttPin >= 0)
		{
			// MOX control explicit - respond to pin state.
			PinReading pinState = ReadPin(PttPin);

			// MOXIOval holds the last pin level that was acted on, so the radio is only switched
			// when the pin changes. It starts null, so the first reading always applies. Between
			// changes, transmit state set elsewhere is left alone.
			if (pinState.ival == 0 && (MOXIOval == null || MOXIOval == true))
			{
				if (currFlexRadio.MoxRadio)
				{
					currFlexRadio.MoxRadio = false;
				}
				MOXIOval = false;
			}
			else if (pinState.ival == 1 && (MOXIOval == null || MOXIOval == false))
			{
				if (!currFlexRadio.MoxRadio)
				{
					currFlexRadio.MoxRadio = true;
				}
				MOXIOval = true;
			}
		}
		if (MoxOutPin >= 0)
		{
			// PTT indicator only - pin state driven from Mox set on Radio.
			PinReading pinState = ReadPin(MoxOutPin);

			// The mirror pin is read first so it is only written when it disagrees with the radio.
			if (pinState.ival == 0 && currFlexRadio.MoxRadio == true)
			{
				WritePin(MoxOutPin, true);
			}
			else if (pinState.ival == 1 && currFlexRadio.MoxRadio == false)
			{
				WritePin(MoxOutPin, false);
			}
		}
	}

	//======================>
	// END PUBLIC METHODS
	//======================>




	//
	// READ I/O - All opened pins
	// 

	public PinReading ReadPins()
	{
		StringBuilder sb = new();
		StringBuilder sbs = new();
		int ival = 0;

		// Loop thru the opened pins:
		PinValuePair[] pins = OpenedPins.Select(x => new PinValuePair(x, PinValue.Low)).ToArray();
		Controller.Read(pins);
		foreach (var pin in pins)
		{
			// Each entry after the first is preceded by a comma, e.g. "04","17".
			sb.AppendFormat("{1}\"{0:d2}\"", pin.PinNumber, sb.Length > 0 ? "," : string.Empty);
			sbs.Append(pin.PinValue == PinValue.High ? "1" : "0");
			// Pins are read in list order and each one shifts the total left, so the first pin
			// ends up as the highest bit. With pins 4,17,22 reading High,Low,High, val is "101"
			// and ival is 5.
			ival = (ival << 1) + (pin.PinValue == PinValue.High ? 1 : 0);
		}

		return new PinReading { pin = sb.ToString(), val = sbs.ToString(), ival = ival };
	}

	// Read from selected pins.
	public PinReading ReadPins(PinValuePair[] pins)
	{
		// Sanity check the indexes
		foreach (var pin in pins)
		{
			int ix = OpenedPins.Count(x => x == pin.PinNumber);
			if (ix == 0)
			{
				throw new ArgumentException($"Pin Number: {pin.PinNumber} is not the an output{Environment.NewLine}pin specified for I/O.");
			}
		}

		Controller.Read(pins);
		StringBuilder sb = new();
		StringBuilder sbs = new();
		int ival = 0;
		foreach (var pin in pins)
		{
			sb.AppendFormat("{1}\"{0:d2}\"", pin.PinNumber, sb.Length > 0 ? "," : string.Empty);
			sbs.Append(pin.PinValue == PinValue.High ? "1" : "0");
			ival = (ival << 1) + (pin.PinValue == PinValue.High ? 1 : 0);
		}

		return new PinReading { pin = sb.ToString(), val = sbs.ToString(), ival = ival };
	}

	// Read an individual pin...
	public PinReading ReadPin(int pin)
	{
		// Must be an opened pin
		int ix = OpenedPins.Count(x => x == pin);
		if (ix == 0)
		{
			throw new ArgumentException($"Pin Number: {pin} is not the an output{Environment.NewLine}pin specified for I/O.");
		}

		var val = Controller.Read(pin);
		return new PinReading { pin = pin.ToString(), val = val == PinValue.High ? "1" : "0", ival = val == PinValue.High ? 1 : 0 };
	}


	public PinReading WritePins(PinValuePair[] pins)
	{
		Controller.Write(pins);
		// The return value comes from reading the pins back after the write, and that read-back
		// throws for any pin that was never opened.
		return ReadPins(pins);
	}

	public PinReading WritePin(int pin, bool state)
	{
		int ix = OpenedPins.Count(x => x == pin);
		if (ix == 0)
		{
			throw new ArgumentException($"Pin Number: {pin} is not the an output{Environment.NewLine}pin specified for I/O.");
		}
		Controller.Write(pin, state ? PinValue.High : PinValue.Low);
		var val = Controller.Read(pin);
		return new PinReading { pin = pin.ToString(), val = val == PinValue.High ? "1" : "0", ival = val == PinValue.High ? 1 : 0 };
	}

	public void ConfigurePins(string strGIO)
	{
		if (string.IsNullOrEmpty(strGIO))
		{
			throw new ArgumentException("GIO pinlist not specified.");
		}

		// Each character position is a pin number, its digit gives the pin mode.
		// The pin number is the character's position in the string, starting at zero, so "1040"
		// opens pin 0 as input and pin 2 as output. Characters outside 1 to 6 skip that position
		// but still count toward it.
		for (int pin = -1, ptr = 0; ptr < strGIO.Length; ptr++)
		{
			pin++;
			if (int.TryParse(strGIO.Substring(ptr, 1), out int modeDigit) && modeDigit >= 1 && modeDigit <= 6)
			{
				PinMode pm = PinMode.Input;
				switch (modeDigit)
				{
					case 2:
						pm = PinMode.InputPullDown;
						break;
					case 3:
						pm = PinMode.InputPullUp;
						break;
					case 4:
					case 5:
					case 6:
						pm = PinMode.Output;
						break;
					default:
						pm = PinMode.Input;
						break;
				}


				// Open pin if not owned by the GPIO
				if (!Controller.IsPinOpen(pin))
				{
					Controller.OpenPin(pin);
				}
				// Configure as an Input or an Output...
				if (Controller.GetPinMode(pin) != pm)
				{
					Controller.SetPinMode(pin, pm);
				}

				// Preset the Output default
				if (pm == PinMode.Output && modeDigit > 4)
				{
					PinValue curr_pinValue = Controller.Read(pin);
					if (modeDigit == 5 && curr_pinValue == PinValue.High)
					{
						// Preset as off
						Controller.Write(pin, PinValue.Low);
					}
					else if (modeDigit == 6 && curr_pinValue == PinValue.Low)
					{
						// Preset as on
						Controller.Write(pin, PinValue.High);
					}
				}
				// Load the GPIO into the opened pin list.
				OpenedPins.Add(pin);
			}
		}
	}
}
