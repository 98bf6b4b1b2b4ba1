// Stand-in for hardware this machine lacks: a PCA9534/PCA9554 I2C GPIO expander on the CM4's I2C bus.
// It holds the chip's four registers (0 input port, 1 output port, 2 polarity inversion, 3 configuration;
// power-on 0xFF, 0x00, 0xFF) and answers as Pca95x4 addresses them: a write sets the register pointer and
// then the register, a read returns the register under the pointer. Input pins read the level their
// caller set with SetInput, high until then, as the PCA9554's pull-ups hold them; output pins read their
// output bit. Only the members that Pca95x4 calls do work.
using System;
using System.Device.I2c;

namespace Stubs
{
    public class StandInPca95x4 : I2cDevice
    {
        private readonly byte[] _registers = { 0x00, 0xFF, 0x00, 0xFF };
        private byte _levels = 0xFF;
        private int _pointer;

        public StandInPca95x4(I2cConnectionSettings settings)
        {
            ConnectionSettings = settings;
        }
        public override I2cConnectionSettings ConnectionSettings { get; }

        public byte OutputPort => _registers[1];
        public byte Configuration => _registers[3];

        /// <summary>
        /// Sets the level that an input pin (bit) reads.
        /// </summary>
        public void SetInput(int bit, bool level)
        {
            lock (_registers)
            {
                _levels = (byte)(level ? _levels | (1 << bit) : _levels & ~(1 << bit));
            }
        }
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            lock (_registers)
            {
                _pointer = buffer[0] & 0x03;
                // The input port is read-only.
                if (buffer.Length > 1 && _pointer != 0)
                {
                    _registers[_pointer] = buffer[1];
                }
            }
        }
        public override void Read(Span<byte> buffer)
        {
            lock (_registers)
            {
                byte config = _registers[3];
                byte pins = (byte)((_levels & config) | (_registers[1] & ~config));
                // The input port is the pins' levels, with polarity inversion on the pins configured as inputs.
                buffer.Fill(_pointer == 0 ? (byte)(pins ^ (_registers[2] & config)) : _registers[_pointer]);
            }
        }
        public override void WriteRead(ReadOnlySpan<byte> writeBuffer, Span<byte> readBuffer) => throw new NotSupportedException();
    }
}
