// Stand-in for hardware this machine lacks: the Raspberry Pi CM4's own GPIO pins. It keeps each pin's
// mode and output level in memory; an input's level is whatever its caller set with SetInput (low until
// then). Only the members that GpioController and CMBoard call do work.
using System;
using System.Device.Gpio;
using System.Threading;

namespace Stubs
{
    public class StandInGpioDriver : GpioDriver
    {
        private const int Pins = 58;  // BCM2711 GPIO0..GPIO57
        private readonly PinMode[] _modes = new PinMode[Pins];
        private readonly bool[] _outputs = new bool[Pins];
        private readonly bool[] _inputs = new bool[Pins];

        /// <summary>
        /// Sets the level that an input pin reads.
        /// </summary>
        public void SetInput(int pin, bool level)
        {
            _inputs[pin] = level;
        }
        protected override void OpenPin(int pinNumber)
        {
            _modes[pinNumber] = PinMode.Input;
        }
        protected override void ClosePin(int pinNumber)
        {
        }
        protected override void SetPinMode(int pinNumber, PinMode mode)
        {
            _modes[pinNumber] = mode;
        }
        protected override PinMode GetPinMode(int pinNumber)
        {
            return _modes[pinNumber];
        }
        protected override bool IsPinModeSupported(int pinNumber, PinMode mode)
        {
            return pinNumber < Pins;
        }
        protected override PinValue Read(int pinNumber)
        {
            return _modes[pinNumber] == PinMode.Output ? _outputs[pinNumber] : _inputs[pinNumber];
        }
        protected override void Write(int pinNumber, PinValue value)
        {
            _outputs[pinNumber] = value == PinValue.High;
        }
        protected override int PinCount => throw new NotSupportedException();
        protected override WaitForEventResult WaitForEvent(int pinNumber, PinEventTypes eventTypes, CancellationToken cancellationToken) => throw new NotSupportedException();
        protected override void AddCallbackForPinValueChangedEvent(int pinNumber, PinEventTypes eventTypes, PinChangeEventHandler callback) => throw new NotSupportedException();
        protected override void RemoveCallbackForPinValueChangedEvent(int pinNumber, PinChangeEventHandler callback) => throw new NotSupportedException();
    }
}
