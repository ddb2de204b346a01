/*
 * Byte-sized result codes whose explicit values leave gaps, so the numbers themselves matter.
 */
namespace PrinoNor.Client.Core
{
    public enum MsgCode : byte
    {
        Ok = 0,
        ServerMsg = 1,
        InvalidResponse = 2,
        OtherError = 7,
        Error = 9,
        HttpError = 10
    }
}
