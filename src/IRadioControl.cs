/*
 * Declares radio control: tuning in hertz, received bytes, PTT state, closing.
 */
namespace FHR
{
    interface IRadioControl
    {
        void SetFrequency(ulong freqHz);
        byte[] RXBytes { get; }
        bool PTTState { get; }
        void Close();
    }
}
