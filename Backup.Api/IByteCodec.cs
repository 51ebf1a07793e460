namespace Backup.Api
{
    /// <summary>
    /// Turns a block into another and back: Decode(Encode(x)) gives x.
    /// </summary>
    public interface IByteCodec
    {
        byte[] Encode(byte[] data);
        byte[] Decode(byte[] data);
    }
}
