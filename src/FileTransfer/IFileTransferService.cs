/*
 * Declares the service contract the file transfer client calls, plus the result and checksum enums
 * it exchanges. An upload takes two calls: UploadFile with the file's metadata, then
 * SetUploadStream with its bytes. A download pairs DownloadFile with GetDownloadStream.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.IO;

namespace NetFileLib.Wcf
{
  /// <summary>
  /// The client stops on OK, resends the stream from position zero on RETRANSMIT, and gives up on
  /// FAIL.
  /// </summary>
  public enum StreamResult
  {
    OK,
    FAIL,
    RETRANSMIT,
  }

  public enum ChecksumPrinciple
  {
    None,
    MD5,
    CRC32
  }
  
  [ServiceContract(SessionMode = SessionMode.Allowed)]
  public interface IFileTransferService
  {
    // If the method returns void, the user will not know when the operation ended.
    // Solution: use OperationContract(IsOneWay=false)]
    [OperationContract(IsOneWay = false)]
    UploadResult UploadFile(RemoteFileInfo remoteFileInfo);

    [OperationContract(IsOneWay = false)]
    StreamResult SetUploadStream(System.IO.Stream remoteStream);

    [OperationContract(IsOneWay = false)]
    [FaultContract(typeof(FileException))]
    DownloadResult DownloadFile(DownloadRequest request);

    [OperationContract(IsOneWay = false)]
    [FaultContract(typeof(FileException))]
    System.IO.Stream GetDownloadStream(string filename);

    [OperationContract(IsOneWay = false)]
    [FaultContract(typeof(FileException))]
    bool RenameFile(string name, string newName);

    [OperationContract(IsOneWay = false)]
    [FaultContract(typeof(FileException))]
    RemoteFileInfo[] GetFileInformation(string[] files);
  }
}
