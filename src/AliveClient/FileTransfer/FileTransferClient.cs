using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.ServiceModel.Channels;
using NetDataLib;
using System.Security;
using System.Threading;
using NetFileLib.Wcf;
using NetFileLib.Wcf.Server;

namespace NetFileLib.Wcf.Client
{
  public class FileTransferClient
  {     
    /// <summary>
    /// These delegates let BeginInvoke run the workers on a thread-pool thread. DownloadFileWorker
    /// takes the remote name first; arguments pass by position, not by these names.
    /// </summary>
    public delegate bool UploadFileWorkerDelegate(string localFileName, string remoteFileName, FileTransferCompleteDelegate transferComplete, object data);
    public delegate bool DownloadFileWorkerDelegate(string localFileName, string remoteFileName, FileTransferCompleteDelegate transferComplete, object data);
    /// <summary>
    /// Receives the remote file name, the caller's data and whether the transfer succeeded.
    /// </summary>
    public delegate void FileTransferCompleteDelegate(string file, object data, bool success);

    public enum TransferDirection
    {
      UPLOAD,
      DOWNLOAD,
    }
    public delegate void TransferProgressChangedDelegate(TransferDirection direction, string file, long bytes, long length);
    /// <summary>
    /// The callback runs on the background progress thread, not the caller's. Setting null stops
    /// new messages from being queued.
    /// </summary>
    public void SetTransferProgressCallback(TransferProgressChangedDelegate callback)
    {
      transferProgressChangedDelegate = callback;
    }
 
    /// <summary>
    /// Lets a download with no local copy still tell the server the expected length of a file
    /// uploaded earlier.
    /// </summary>
    private struct UploadedFile
    {
      private String filename;
      private long size;

      public String FileName
      {
        get { return filename; }
        set { filename = value; }
      }
      public long Length
      {
        get { return size; }
        set { size = value; }
      }
    }
    private List<UploadedFile> uploadedFiles;


    class ProgressMessage
    {
      public TransferDirection direction;
      public string fileName;
      public long bytes;
      public long length;
    }
    Thread mProgressReporter = null;
    /// <summary>
    /// Changed only under mProgressSyncObj together with the queue.
    /// </summary>
    volatile bool mProgressReporterIsRunning = false;
    DateTime mLastProgressReport;
    Queue<ProgressMessage> mProgressQueue;

		#region Creators
    /// <summary>
    /// sGet shares one instance. The public constructor still allows separate instances, each with
    /// its own proxy, lock and upload list.
    /// </summary>
    private static FileTransferClient sThis = null;
    /// <summary>
    /// Number of whole-transfer attempts per upload or download.
    /// </summary>
    static int fileTransferTries = 3;
   
    public static FileTransferClient sGet()
    {
      if (sThis == null)
        sThis = new FileTransferClient();
      return sThis;
    }
    public FileTransferClient()
    {
      uploadedFiles = new List<UploadedFile>();
      mProgressQueue = new Queue<ProgressMessage>();
    }

    /// <summary>
    /// Runs on the finalizer thread. DisconnectAll copes with fields that were never set.
    /// </summary>
    ~FileTransferClient()
    {
      uploadedFiles.Clear();
      DisconnectAll();
    }

		#endregion

    #region Members
    ChannelFactory<IFileTransferService> mFileTransferChannelFactory;
    IFileTransferService mFileTransferServiceProxy;
    TransferProgressChangedDelegate transferProgressChangedDelegate = null;

    Object mProgressSyncObj = new Object();
    Object mSyncObj = new Object();

		#endregion

    /// <summary>
    /// Returns 0 whenever it does not throw. Only SecurityException reaches the caller; every other
    /// exception is reported and swallowed, so failure shows up later when the proxy is used.
    /// </summary>
    public int ConnectToServer(string aServerRpcAddress, TimeSpan operationTimeout, string certSubject = "")
    {
      try
      {
        Uri serverUri = new Uri(aServerRpcAddress);
        if (serverUri.Host.Equals(HostNameInfo.GetBonjourAndAliveDataName(), StringComparison.InvariantCultureIgnoreCase))
        {
          serverUri = new Uri(HostNameInfo.ReplaceLocalHostSynonymsWith(aServerRpcAddress, "localhost", false));
        }

        EndpointAddress endpointAddress;
        if (!string.IsNullOrEmpty(certSubject))
        {
          // Only the "CN=" prefix is removed, so "CN=server01" becomes "server01". The server
          // certificate must match that DNS identity for the channel to open.
          certSubject = certSubject.Replace("CN=", "");
          endpointAddress = new EndpointAddress(serverUri, EndpointIdentity.CreateDnsIdentity(certSubject));
        }
        else
        {
          endpointAddress = new EndpointAddress(serverUri);
        }

        string endpointConfigName = "FileTransferService_" + serverUri.Scheme.ToUpper();

        mFileTransferChannelFactory = new ChannelFactory<IFileTransferService>(endpointConfigName, endpointAddress);
        // The configured endpoint is refused unless it uses NetTcpBinding with transport security
        // and carries RiAppCertificateValidationBehavior.
        if(!IsCorrectSettingsForBinding(mFileTransferChannelFactory))
          throw new SecurityException();

        // OperationTimeout applies to every call on this proxy, including the stream transfers.
        mFileTransferServiceProxy = mFileTransferChannelFactory.CreateChannel(endpointAddress);
        (mFileTransferServiceProxy as IContextChannel).OperationTimeout = operationTimeout;
      }
      catch(Exception e)
      {
        ClientWarningManager.get().reportException(e, "Exception when trying to ConnectToServer in FileTransferClient");
        if (e is SecurityException)
          throw e;
      }

      return 0;
    }


    /// <summary>
    /// All three conditions must hold. A configuration that changes the binding type or security
    /// mode, or drops the behavior, makes ConnectToServer throw.
    /// </summary>
    private bool IsCorrectSettingsForBinding(ChannelFactory<IFileTransferService> factory)
    {
      if (!(factory.Endpoint.Binding is NetTcpBinding))
        return false;
      if ((factory.Endpoint.Binding as NetTcpBinding).Security.Mode != SecurityMode.Transport)
        return false;
      if (!factory.Endpoint.EndpointBehaviors.Any(behavior => behavior is RiAppCertificateValidationBehavior))
        return false;

      return true;
    }

    /// <summary>
    /// Close with a 3 s limit is used only from Opened; any other state, or a failing Close,
    /// aborts. Both fields are nulled either way, so the next ConnectToServer starts afresh.
    /// </summary>
    public void DisconnectAll()
    {
      if (mFileTransferServiceProxy != null)
      {
        IChannel fileTransferChannel = mFileTransferServiceProxy as IChannel;
        try
        {
          if (fileTransferChannel.State == CommunicationState.Opened)
            fileTransferChannel.Close(TimeSpan.FromMilliseconds(3000));
          else
            fileTransferChannel.Abort();
        }
        catch (Exception e)
        {
          ClientWarningManager.get().reportException(e, "Exception when trying to close FileTransferServiceProxy");
          fileTransferChannel.Abort();
        }
      }
      mFileTransferServiceProxy = null;

      if (mFileTransferChannelFactory != null)
      {
        try
        {
          if (mFileTransferChannelFactory.State == CommunicationState.Opened)
            mFileTransferChannelFactory.Close(TimeSpan.FromMilliseconds(3000));
          else
            mFileTransferChannelFactory.Abort();
        }
        catch (Exception e)
        {
          ClientWarningManager.get().reportException(e, "Exception when trying to close FileTransferService DuplexChannelFactory.");
          mFileTransferChannelFactory.Abort();
        }
      }
      mFileTransferChannelFactory = null;
    }

    /// <summary>
    /// Blocks for the whole transfer, including server waits and retries, and calls no completion
    /// callback.
    /// </summary>
    public bool UploadFileAndWait(string localFileName, string remoteFileName)
    {
      return UploadFileWorker(localFileName, remoteFileName, null, null);
    }

    public void UploadFile(string localFileName, string remoteFileName, FileTransferCompleteDelegate transferComplete, object data)
    {
      UploadFileWorkerDelegate worker = new UploadFileWorkerDelegate(UploadFileWorker);
      worker.BeginInvoke(localFileName, remoteFileName, transferComplete, data, null, null);
    }

    public bool UploadFileWorker(string localFileName, string remoteFileName, FileTransferCompleteDelegate transferComplete, object data)
    {
      for (int tries = 0; tries < fileTransferTries; tries++)
      {
        try
        {
          // The lock serializes every upload and download on the one shared proxy, including the
          // server's wait handshake. One slow transfer therefore holds back all others on this
          // instance.
          lock (mSyncObj)
          {
            // A missing local file leaves the retry loop at once without an exception. Nothing is
            // retried and the callback reports failure.
            if (!File.Exists(localFileName))
              break;

            FileInfo fileInfo = new FileInfo(localFileName);

            RemoteFileInfo request = new RemoteFileInfo();
            request.FileName = remoteFileName;
            request.Length = fileInfo.Length;
            request.LastWriteTime = File.GetLastWriteTime(localFileName);
            request.checksumPrinciple = ChecksumPrinciple.MD5;

            UploadedFile uploadedFile = new UploadedFile();
            // Only the part after the last backslash is kept, lower-cased: "data\Part.STL" becomes
            // "part.stl". DownloadFileWorker looks names up in this same form.
            uploadedFile.FileName = request.FileName.Substring(request.FileName.LastIndexOf("\\") + 1).ToLower();
            uploadedFile.Length = request.Length;
            // UploadedFile uses default struct equality, so an entry is a duplicate only when both
            // name and length match. Re-uploading with a new length adds a second entry, and
            // downloads use the first one found.
            if (!uploadedFiles.Contains(uploadedFile))
              uploadedFiles.Add(uploadedFile);

            using (FileStream fileStream = new FileStream(localFileName, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
              if (request.checksumPrinciple == ChecksumPrinciple.MD5)
              {
                using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                {
                  request.checksum = md5.ComputeHash(fileStream);
                  md5.Clear();
                  // ComputeHash reads to the end of the stream. Without this rewind the upload
                  // would send no bytes.
                  fileStream.Position = 0;
                }
              }

              StreamWithProgress progressStream = new StreamWithProgress(fileStream);
              progressStream.ProgressChanged += new EventHandler<StreamWithProgress.ProgressChangedEventArgs>(UploadProgressChanged);
              
              // In the new FileTransferService it is the server that tells us to go ahead or wait - and also if we want to retransmit the file since the checksum didn't match.
              int remoteTries = 0;

              while(true)
              {
                UploadResult result = mFileTransferServiceProxy.UploadFile(request);
                if(result.GoAhead)                                            // "Ok" means that the server is not busy multi tasking with other transfers (other clients need this resource).
                {
                  // The server didn't say that the destination folder doe not exist or that the sender does not have permission to transfer to that folder.
                  // We are clear to go ahead with transmitting the file.
                  const int retransmitFileTries = 3;
                  StreamResult streamResult = mFileTransferServiceProxy.SetUploadStream(progressStream);
                  // Any result other than OK goes back to UploadFile. Retransmits continue until
                  // remoteTries passes 3, so without waits the stream is sent at most 5 times.
                  // FAIL or an exhausted count throws an IOException, which the outer catch counts
                  // as one failed attempt out of fileTransferTries.
                  if (streamResult == StreamResult.OK)                      // "Ok" means that we sent the file with correct checksum. We are done.
                  {
                    break;
                  }
                  else if (remoteTries > retransmitFileTries || streamResult == StreamResult.FAIL)// "Fail" means that something failed and we should end trying to transfer the FileToSave. 
                  {                                                           // "Retransmit" means that the file transmission did not match with the checksum, we need to retransmit the file.
                    // Exhausted the retransmits and still no luck with the checksum. There is something wrong.
                    // Closing connection to server will free resources there as long as the timeout is set on the server not to high.
                    throw new IOException("Failed to transfer with correct checksum");
                  }
                  else if (streamResult == StreamResult.RETRANSMIT)
                  {
                    // Retransmit file
                    remoteTries++;
                    // Rewinding makes the retransmission send the whole file again, not only what
                    // is left after the failed send.
                    fileStream.Position = 0;        //Retransmit the file
                  }
                }
                else // the server is busy with several other tasks. We need to "wait" and retry in a little while. So lets sleep here on the client side.
                {
                  // if this is Ok, we should tell the Duplex service that we are waiting to upload a file. That way the server can send us a message when it is time for us to try again.
                  // This will be more efficient since the file transfer service on the server can give priority to each client waiting in a queue.
                  // For the present, the server will just battle the clients against each other by lottery with just a "try again" message after about 100 ms.
                  if(!result.WaitAndTryAgain)
                    throw new IOException("The server refused the upload");
                  // Waits and retransmits share remoteTries. The wait limit allows about 201
                  // sleeps of 100 ms, roughly 20 seconds. After four waits, any non-OK stream
                  // result throws instead of retransmitting.
                  if(remoteTries > 200)
                    throw new TimeoutException("Server not responding");
                  remoteTries++;
                  // this is still OK. We can just wait for a while
                  Thread.Sleep(100);
                }
              }
            }
          }

          // BeginInvoke runs the callback on a thread-pool thread after the lock is released.
          if (transferComplete != null)
            transferComplete.BeginInvoke(remoteFileName, data, true, null, null);

          return true;
        }
        catch (Exception e)
        { 
          ClientWarningManager.get().reportException(e, "Exception when trying to UploadFile in FileTransferClient: " + e.ToString());
          AddProgressMessage(TransferDirection.UPLOAD, remoteFileName, 0, 0);
          
          // Every failure repeats the whole upload with a fresh checksum, up to fileTransferTries
          // times. This includes the IOExceptions thrown for FAIL and for refusal.
          continue;
        }
      }

      if (transferComplete != null)
        transferComplete.BeginInvoke(remoteFileName, data, false, null, null);
      return false;
    }

    public void UploadProgressChanged(object sender, StreamWithProgress.ProgressChangedEventArgs args)
    {
      StreamWithProgress fileStream = (StreamWithProgress)sender;
      AddProgressMessage(TransferDirection.UPLOAD, fileStream.file.Name, args.BytesRead, args.Length);
    }

    /// <summary>
    /// Blocks for the whole transfer and calls no completion callback.
    /// </summary>
    public bool DownloadFileAndWait(string remoteFileName, string localFileName)
    {
      return DownloadFileWorker(remoteFileName, localFileName, null, null);
    }

    /// <summary>Start an asynchronous transfer of a file from the Alive data folder on the server to a local file on the client.</summary>
    /// <param name="remoteFileName">File name of a file to download from the Alive data folder on the server.</param>
    public void DownloadFile(string remoteFileName, string localFileName, FileTransferCompleteDelegate transferComplete, object data)
    {
      DownloadFileWorkerDelegate worker = new DownloadFileWorkerDelegate(DownloadFileWorker);
      worker.BeginInvoke(remoteFileName, localFileName, transferComplete, data, null, null);
    }

    /// <summary>Transfer a file from the Alive data folder on the server to a local file on the client.</summary>
    /// <returns>Returns true if the local file matches the file on the server after the call. Returns false on any error (no file on server or network problem).</returns>
    /// <param name="remoteFileName">File name of a file to download from the Alive data folder on the server.</param>
    public bool DownloadFileWorker(string remoteFileName, string localFileName, FileTransferCompleteDelegate transferComplete, object data)
    {
      for (int tries = 0; tries < fileTransferTries; tries++)
      {
        string exceptionMessage = null;
        try
        {
          lock (mSyncObj)
          {
            // Create Directory if needed
            string localFolder = Path.GetDirectoryName(localFileName);
            // localFileName needs a folder part. For a bare name Path.GetDirectoryName gives an
            // empty string, creating that folder throws, and the attempt counts as failed.
            if (!Directory.Exists(localFolder))
              Directory.CreateDirectory(localFolder);

            DownloadRequest downloadRequest = new DownloadRequest();
            downloadRequest.FileName = remoteFileName;

            // Length, write time and MD5 of the local copy let the server decide whether it
            // already matches.
            if (File.Exists(localFileName))
            {
              // Create a remote download request from local file and let the server figure out if it is OK.
              FileInfo fileInfo = new FileInfo(localFileName);
              downloadRequest.Length = fileInfo.Length;
              downloadRequest.LastWriteTime = fileInfo.LastWriteTime;

              downloadRequest.checksumPrinciple = ChecksumPrinciple.MD5;
              using (Stream fileStream = new FileStream(localFileName, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
              {
                System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                downloadRequest.checksum = md5.ComputeHash(fileStream);
                md5.Clear();
              }
            }
            else
            {
              // Set and/or reset request values
              downloadRequest.checksumPrinciple = ChecksumPrinciple.None;
              downloadRequest.checksum = null;

              // Is the file name recently uploaded?
              string fileName = downloadRequest.FileName.Substring(downloadRequest.FileName.LastIndexOf("\\") + 1).ToLower();
              // With no local copy, the length comes from this session's uploads when the same
              // lower-cased name was uploaded; otherwise it keeps its default.
              foreach (UploadedFile uploadedFile in uploadedFiles)
              {
                if (uploadedFile.FileName == fileName)
                {
                  downloadRequest.Length = uploadedFile.Length;
                  break;
                }
              }

              downloadRequest.LastWriteTime = DateTime.Now; // not used but must be set to prevent serialize error
            }

            DownloadResult downloadResult = mFileTransferServiceProxy.DownloadFile(downloadRequest);
            // The decision of whether the file is ok or not can be determined by the properties of the returned object of type DownloadResult
            bool haveTheSameFile = (downloadResult.ProbablySameAsRequestedFile && File.Exists(localFileName));

            // A mismatching copy has to go first because the download opens the file with
            // FileMode.CreateNew, which throws if it exists.
            if (File.Exists(localFileName) && !haveTheSameFile)
              File.Delete(localFileName);
            // From here the server's length, not the local or uploaded one, is the expected size
            // for progress and the completeness check.
            downloadRequest.Length = downloadResult.mLength;

            bool transferOk = true;
            if (!haveTheSameFile)
            {
              // There was no file, or it was not the correct file so lets try to download it
              int tryAgain = 3;
              bool doChecksum = false;
              transferOk = false;
              while (!transferOk && tryAgain > 0)
              {
                const int sizeOfReadChunks = 1024;
                byte[] buffer = new byte[sizeOfReadChunks];
                long bytesRead = 0L;
                // Download
                using (FileStream fs = new FileStream(localFileName, FileMode.CreateNew, FileAccess.Write))
                {
                  using (Stream downloadStream = mFileTransferServiceProxy.GetDownloadStream(downloadRequest.FileName))
                  {
                    while (true)
                    {
                      int n = downloadStream.Read(buffer, 0, sizeOfReadChunks);
                      if (n == 0)
                        break;
                      fs.Write(buffer, 0, n);
                      fs.Flush();
                      bytesRead += n;
                      AddProgressMessage(TransferDirection.DOWNLOAD, localFileName, bytesRead, downloadRequest.Length);
                    }
                  }
                }
                // Check if it did it work
                if (doChecksum)
                {
                  tryAgain--;
                  try
                  {
                    using (Stream fileStream = new FileStream(localFileName, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                    {
                      System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
                      byte[] checksum = md5.ComputeHash(fileStream);
                      md5.Clear();
                      transferOk = FileTransferService.EqualCheckSums(checksum, downloadRequest.checksum);
                    }
                    continue; // No IOException - proceed to the final check of doChecksum.
                  }
                  catch (IOException)
                  {
                    transferOk = false;
                    continue; // IOExcetion - don't try again - retry loop.
                  }
                }
                else
                {
                  // Completeness is judged only by byte count: 4096 expected and 4095 received is
                  // a failed transfer.
                  transferOk = (downloadRequest.Length == bytesRead);
                  continue; // Go to final test and maybe end of loop.
                }
              } // End of while transfer not ok
              
              if (transferOk)
                File.SetLastWriteTime(localFileName, downloadResult.LastWriteTime);
              else
              {
                try
                {
                  // Should not happen, but let's check before we try to delete it.
                  if (File.Exists(localFileName))
                    File.Delete(localFileName);
                }
                catch (Exception)
                {
                  // We tried and failed - this is an error case and the local file is most likely wrong - a changed version
                  // of the local (server data) file.
                }
              }
            }
            // Success and checked failure both return here, inside the lock. The cleanup below the
            // catch blocks only runs after an exception.
            if (transferComplete != null)
              transferComplete.BeginInvoke(remoteFileName, data, transferOk, null, null);
            return transferOk;
          }
        }
        catch (FaultException<FileException> e)
        {
          exceptionMessage = e.Detail.Message;
          ClientWarningManager.get().reportException(e, "Exception when trying to DownloadFile in FileTransferClient." + Environment.NewLine +
                                                         "Local file name: " + localFileName + Environment.NewLine +
                                                         " Remote file name: " + remoteFileName + Environment.NewLine +
                                                         "Exception: " + exceptionMessage);

          // Setting tries to the limit ends the loop after this pass, so a FileException fault is
          // never retried.
          tries = fileTransferTries; // End the transfer, we can't try to get the same file again.
        }
        catch (Exception e)
        {
          // Inner messages are joined line by line so the report shows the whole chain.
          Exception inner = e.InnerException;
          exceptionMessage = e.Message;
          while (inner != null)
          {
            exceptionMessage = exceptionMessage + Environment.NewLine + inner.Message;
            inner = inner.InnerException;
          }
          ClientWarningManager.get().reportException(e, "Exception when trying to DownloadFile in FileTransferClient." + Environment.NewLine +
                                                         "Local file name: " + localFileName + Environment.NewLine +
                                                         " Remote file name: " + remoteFileName + Environment.NewLine +
                                                         "Exception: " + exceptionMessage);                                                         
        }

        // If we got here, something must have failed with the exception of wrong checksum
        if (exceptionMessage != null)
        {
          // Make sure we don't leave an unchecked file sitting around - the remote transfer service will give more info about what is wrong than we know here - so we trust the exception message more than the original request values from local file.
          try
          {
            // The delete should not throw an exception, but who knows - let's make this safe.
            if (File.Exists(localFileName))
              File.Delete(localFileName);
          }
          catch (Exception e)
          {
            ClientWarningManager.get().reportException(e, "Exception when trying to delete file after fail in FileTransferClient.");
          }

          AddProgressMessage(TransferDirection.DOWNLOAD, remoteFileName, 0, 0);
        }
      }// End for number of tries

      if (transferComplete != null)
        transferComplete.BeginInvoke(remoteFileName, data, false, null, null);
      return false;
    }


    /// <summary>
    /// Faults are not caught here, and the proxy must already be connected.
    /// </summary>
    public RemoteFileInfo[] GetFileInformation(string[] files)
    {
      return mFileTransferServiceProxy.GetFileInformation(files);
    }

    /// <summary>Rename a remote file in Alive data folder on the server. Source and target must both be in the Alive data folder on the server.</summary>
    /// <param name="name">An absolute or relative file name in the Alive data folder. I.e. "templates\wrapper.scad".</param>
    /// <param name="newName">An absolute or relative file name in the Alive data folder. I.e. "templates\temp\tmp.scad".</param>
    public bool RenameFile(string name, string newName)
    {
      // Only FileException faults turn into false; communication errors and timeouts still reach
      // the caller.
      try
      {
        return mFileTransferServiceProxy.RenameFile(name, newName);
      }
      catch (FaultException<FileException> e)
      {
        ClientWarningManager.get().reportException(e, "Exception when trying to RenameFile in FileTransferClient." + Environment.NewLine +
                                                       "Old file name: " + name + Environment.NewLine + 
                                                       " New file name: " + newName + Environment.NewLine +
                                                       "Exception: " + e.Detail.Message);
      }
      return false;
    }


    /// <summary>
    /// Runs until it finds the queue empty. The callback is invoked outside the lock so a slow
    /// handler does not block transfers that queue progress.
    /// </summary>
    void DoProgressReporting()
    {
      while (mProgressReporterIsRunning)
      {
        ProgressMessage progress = null;
        lock (mProgressSyncObj)
        {
          if (mProgressQueue.Count > 0)
          {
            progress = mProgressQueue.Dequeue();
          }
        }
        if (progress != null)
          if (transferProgressChangedDelegate != null)
            transferProgressChangedDelegate(progress.direction, progress.fileName, progress.bytes, progress.length);
        lock (mProgressSyncObj)
        {
          // The flag is cleared under the same lock AddProgressMessage checks. Either this thread
          // sees a new message, or AddProgressMessage sees false and starts a new thread, so no
          // message is stranded.
          mProgressReporterIsRunning = (mProgressQueue.Count > 0);
        }
      }
    }

    /// <summary>
    /// Queues a report at most every 500 ms, plus the one where bytes reaches length. A 3 s
    /// download gives about 6 reports however many 1024-byte chunks arrive. With length 0, every
    /// nonzero call is queued.
    /// </summary>
    void AddProgressMessage(TransferDirection direction, string fileName, long bytes, long length)
    {
      if (transferProgressChangedDelegate != null)
      {
        // Report download exception for progress bar
        if (bytes == 0)
        {
          // A zero byte count queues nothing. It only restarts the 500 ms window, so the next
          // report waits for the window unless it completes the file.
          mLastProgressReport = DateTime.Now;
        }
        else if ((DateTime.Now - mLastProgressReport).TotalMilliseconds > 500 || bytes >= length)
        {
          mLastProgressReport = DateTime.Now;
          ProgressMessage message = new ProgressMessage();
          message.direction = direction;
          message.fileName = fileName;
          message.bytes = bytes;
          message.length = length;
          lock (mProgressSyncObj)
          {
            mProgressQueue.Enqueue(message);
            if (!mProgressReporterIsRunning)
            {
              mProgressReporterIsRunning = true;
              mProgressReporter = new Thread(DoProgressReporting);
              mProgressReporter.IsBackground = true;
              mProgressReporter.Name = "FileTransferClient_ProgressReporter";
              mProgressReporter.Start();
            }
          }
        }
      }
    }
  }
}
