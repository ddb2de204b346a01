using System.Runtime.InteropServices;

namespace PrinoNor.Client.Core.Models
{
    /// <summary>
    /// One bar of the host's quote array, laid out as the host's ADK lays it out; DateTime holds a
    /// packed AmiDate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Quotation
    {
        public ulong DateTime;
        public float Price;
        public float Open;
        public float High;
        public float Low;
        public float Volume;
        public float OpenInterest;
        public float AuxData1;
        public float AuxData2;
    }
}
