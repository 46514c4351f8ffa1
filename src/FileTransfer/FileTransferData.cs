/*
 * Data contracts passed between client and service. RemoteFileInfo describes a file with an
 * optional checksum, and DownloadRequest reuses it unchanged. UploadResult and DownloadResult
 * carry the service's answers, and FileException is the detail of the faults it throws.
 */
using System;
using System.Runtime.Serialization;

namespace NetFileLib.Wcf
{
  [DataContract]
  public class RemoteFileInfo
  {
    [DataMember]
    public string FileName;
    [DataMember]
    public long Length;
    [DataMember]
    public DateTime LastWriteTime;
    [DataMember]
    public ChecksumPrinciple checksumPrinciple;
    /// <summary>
    /// Compared by the service only when checksumPrinciple is MD5; a null checksum never matches.
    /// </summary>
    [DataMember]
    public byte[] checksum;
  }

  [DataContract]
  public class DownloadRequest : RemoteFileInfo
  {
  }

  [DataContract]
  public class UploadResult
  {
    [DataMember]
    public bool GoAhead;
    [DataMember]
    public bool WaitAndTryAgain;
  }

  [DataContract]
  public class DownloadResult
  {
    [DataMember]
    public bool ProbablySameAsRequestedFile;
    /// <summary>
    /// The server file's current length, filled even when the client's copy differs.
    /// </summary>
    [DataMember]
    public long mLength;
    [DataMember]
    public DateTime LastWriteTime;
  }

  [DataContract]
  public class FileException
  {
    [DataMember]
    public string Message;
  }
}
