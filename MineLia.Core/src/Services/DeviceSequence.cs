/*
 * Keeps a counter that steps by one, wraps from 255 back to 32, and prints as two uppercase hex
 * digits.
 */
namespace MineLia.Services
{
    public class DeviceSequence
    {
        private int _sequence;

        public DeviceSequence(int sequence)
        {
            _sequence = sequence;
        }

        public void Next()
        {
            // Wrapping at 0xFF keeps the output two digits, so 255 becomes 32 and prints "20".
            _sequence = _sequence == 0xFF ? 32 : _sequence + 1;
        }

        public void Reset()
        {
            _sequence = 32;
        }

        public override string ToString()
        {
            return $"{_sequence:X2}";
        }
    }
}
