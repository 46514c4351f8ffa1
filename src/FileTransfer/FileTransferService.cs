using System.Linq;

namespace NetFileLib.Wcf.Server
{
  public class FileTransferService
  {
    /// <summary>True when both checksums are given and equal byte for byte.</summary>
    public static bool EqualCheckSums(byte[] checksum1, byte[] checksum2)
    {
      return checksum1 != null && checksum2 != null && checksum1.SequenceEqual(checksum2);
    }
  }
}
