/*
 * Implements a GPIO driver whose pins are two dictionaries. Tests set input levels in Levels and
 * read back the levels the code under test wrote there. An unset pin reads Low and reports Input,
 * every mode is accepted, and opening or closing does nothing. It reports 28 pins, and edge waits
 * and change callbacks throw NotSupportedException.
 */
using System.Device.Gpio;

namespace FRStack.Tests;

/// <summary>GPIO pins in memory: levels the test sets or reads, and the modes set on them.</summary>
public sealed class MemoryGpio : GpioDriver
{
    /// <summary>
    /// Read and Write share it, so a level the test sets is what the controller reads until the
    /// controller writes over it.
    /// </summary>
    public readonly Dictionary<int, PinValue> Levels = new();
    readonly Dictionary<int, PinMode> modes = new();

    protected override int PinCount => 28;
    protected override void OpenPin(int pinNumber) { }
    protected override void ClosePin(int pinNumber) { }
    protected override void SetPinMode(int pinNumber, PinMode mode) => modes[pinNumber] = mode;
    protected override PinMode GetPinMode(int pinNumber) => modes.GetValueOrDefault(pinNumber, PinMode.Input);
    protected override bool IsPinModeSupported(int pinNumber, PinMode mode) => true;
    protected override PinValue Read(int pinNumber) => Levels.GetValueOrDefault(pinNumber, PinValue.Low);
    protected override void Write(int pinNumber, PinValue value) => Levels[pinNumber] = value;
    protected override WaitForEventResult WaitForEvent(int pinNumber, PinEventTypes eventTypes, CancellationToken cancellationToken) => throw new NotSupportedException();
    protected override void AddCallbackForPinValueChangedEvent(int pinNumber, PinEventTypes eventTypes, PinChangeEventHandler callback) => throw new NotSupportedException();
    protected override void RemoveCallbackForPinValueChangedEvent(int pinNumber, PinChangeEventHandler callback) => throw new NotSupportedException();
}
