/*
 * FileTransferServer creates a temp folder with a "data" subfolder, hosts the service over it and
 * connects the client. Its Dispose disconnects, closes the host and deletes the folder.
 * FileTransferTests share that fixture and client through IClassFixture and keep their local files
 * beside the data folder. Some tests build their own FileTransferService and call it directly,
 * which checks server rules without WCF.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using NetDataLib;
using NetFileLib.Wcf;
using NetFileLib.Wcf.Client;
using NetFileLib.Wcf.Server;
using Xunit;

namespace NetFileLib.Tests
{
  /// <summary>A FileTransferService hosted on the App.config's loopback address over a temp data folder.</summary>
  public class FileTransferServer : IDisposable
  {
    /// <summary>
    /// A random name per fixture, holding both the data folder and the local test files.
    /// </summary>
    public string mFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    public string mDataFolder;
    public ServiceHost mHost;

    public FileTransferServer()
    {
      mDataFolder = Directory.CreateDirectory(Path.Combine(mFolder, "data")).FullName;
      mHost = new ServiceHost(new FileTransferService(mDataFolder));
      mHost.Open();
      // The tests take their client from sGet too, and Dispose disconnects through it.
      FileTransferClient.sGet().ConnectToServer(Address.ToString(), TimeSpan.FromSeconds(30), RiAppCertificateValidator.RiServerCertificateSubject);
    }

    public Uri Address
    {
      get { return mHost.Description.Endpoints[0].Address.Uri; }
    }

    public void Dispose()
    {
      FileTransferClient.sGet().DisconnectAll();
      mHost.Close();
      // The recursive delete removes the data folder and the local files together.
      Directory.Delete(mFolder, true);
    }
  }

  public class FileTransferTests : IClassFixture<FileTransferServer>
  {
    FileTransferServer mServer;
    FileTransferClient mClient = FileTransferClient.sGet();

    public FileTransferTests(FileTransferServer server)
    {
      mServer = server;
    }

    string LocalFile(string name, int length)
    {
      string fileName = Path.Combine(mServer.mFolder, name);
      byte[] content = new byte[length];
      // Seeded by the length, so two files of the same length get the same bytes, e.g. both
      // 10-byte files used below.
      new Random(length).NextBytes(content);
      File.WriteAllBytes(fileName, content);
      return fileName;
    }

    string DataFile(string name)
    {
      // Maps backslashes the same way the service does, so the tests find the files it writes.
      return Path.Combine(mServer.mDataFolder, name.Replace('\\', Path.DirectorySeparatorChar));
    }

    [Fact]
    public void UploadReportsSuccessAndTheFileArrives()
    {
      string local = LocalFile("upload.bin", 300000);
      // A fixed timestamp lets the test check that the server copies it to the uploaded file.
      File.SetLastWriteTime(local, new DateTime(2020, 5, 6, 7, 8, 9));
      bool? success = null;
      ManualResetEvent done = new ManualResetEvent(false);
      // The completion callback can run on another thread, so the event signals the waiting test,
      // which waits up to 30 seconds.
      mClient.UploadFile(local, "up\\upload.bin", (file, data, ok) => { success = ok; done.Set(); }, null);
      Assert.True(done.WaitOne(30000));
      Assert.True(success);
      Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(DataFile("up\\upload.bin")));
      Assert.Equal(new DateTime(2020, 5, 6, 7, 8, 9), File.GetLastWriteTime(DataFile("up\\upload.bin")));
    }

    [Fact]
    public void DownloadGetsTheFileAndKeepsAnUnchangedOne()
    {
      File.Copy(LocalFile("source.bin", 100000), DataFile("download.bin"));
      // The "local" subfolder does not exist yet; the test expects the download to create it.
      string local = Path.Combine(mServer.mFolder, "local", "download.bin");
      Assert.True(mClient.DownloadFileAndWait("download.bin", local));
      Assert.Equal(File.ReadAllBytes(DataFile("download.bin")), File.ReadAllBytes(local));

      DateTime untouched = new DateTime(2001, 1, 1);
      File.SetLastWriteTime(local, untouched);
      // The content is unchanged, so the server reports the copies as the same and the test
      // expects the local file, timestamp included, to be left alone.
      Assert.True(mClient.DownloadFileAndWait("download.bin", local));
      Assert.Equal(untouched, File.GetLastWriteTime(local));
    }

    [Fact]
    public void DownloadOfAMissingFileFailsAndLeavesNoFile()
    {
      string local = Path.Combine(mServer.mFolder, "missing.bin");
      // A failed download must report false and leave no partial file behind.
      Assert.False(mClient.DownloadFileAndWait("missing.bin", local));
      Assert.False(File.Exists(local));
    }

    [Fact]
    public void AFailedTransferIsReportedOnce()
    {
      int failures = 0;
      FileTransferClient.FileTransferCompleteDelegate complete = (file, data, ok) => { if (!ok) Interlocked.Increment(ref failures); };
      // A directory now occupies the remote name "folder", so an upload to that name cannot be
      // written.
      Directory.CreateDirectory(DataFile("folder"));
      Assert.False(mClient.UploadFileWorker(LocalFile("folder.bin", 10), "folder", complete, null));
      Assert.False(mClient.UploadFileWorker(Path.Combine(mServer.mFolder, "absent.bin"), "absent.bin", complete, null));
      // The local target lies beneath a file, not a folder, so it cannot be created.
      Assert.False(mClient.DownloadFileWorker("folder.bin", Path.Combine(LocalFile("file.bin", 10), "folder.bin"), complete, null));
      // The pause lets any late or duplicate reports arrive before the count is checked.
      Thread.Sleep(1000);
      Assert.Equal(3, failures);
    }

    [Fact]
    public void FileInformationDescribesTheFilesThatExist()
    {
      File.Copy(LocalFile("info.bin", 1234), DataFile("info.bin"));
      // "nothing.bin" does not exist and is left out.
      RemoteFileInfo[] infos = mClient.GetFileInformation(new string[] { "info.bin", "nothing.bin" });
      Assert.Equal("info.bin", Assert.Single(infos).FileName);
      Assert.Equal(1234, infos[0].Length);
      Assert.Equal(File.GetLastWriteTime(DataFile("info.bin")), infos[0].LastWriteTime);
      // An MD5 checksum is 16 bytes.
      Assert.Equal(16, infos[0].checksum.Length);
      // A data folder given with a trailing separator still accepts names, because GetFullName
      // trims it before the prefix test.
      Assert.Single(new FileTransferService(mServer.mDataFolder + Path.DirectorySeparatorChar).GetFileInformation(new string[] { "info.bin" }));
    }

    [Fact]
    public void RenameMovesTheFileAndRefusesAMissingOne()
    {
      File.Copy(LocalFile("rename.bin", 10), DataFile("rename.bin"));
      // The service creates the missing target subfolders.
      Assert.True(mClient.RenameFile("rename.bin", "templates\\temp\\renamed.bin"));
      Assert.True(File.Exists(DataFile("templates\\temp\\renamed.bin")));
      Assert.False(File.Exists(DataFile("rename.bin")));
      // The source has already moved, so this returns false rather than throwing a fault.
      Assert.False(mClient.RenameFile("rename.bin", "other.bin"));
    }

    [Fact]
    public void ProgressIsReportedToTheEnd()
    {
      string local = LocalFile("progress.bin", 200000);
      ManualResetEvent done = new ManualResetEvent(false);
      // Only the report where bytes equals length signals the event.
      mClient.SetTransferProgressCallback((direction, file, bytes, length) => { if (bytes == length) done.Set(); });
      try
      {
        Assert.True(mClient.UploadFileAndWait(local, "progress.bin"));
        Assert.True(done.WaitOne(10000));
      }
      finally
      {
        // Cleared afterwards because the other tests share this client.
        mClient.SetTransferProgressCallback(null);
      }
    }

    [Fact]
    public void ConnectByThisMachinesNameReachesTheLocalServer()
    {
      // Reconnects by this machine's host name instead of the loopback address, passing no
      // certificate subject.
      mClient.DisconnectAll();
      UriBuilder address = new UriBuilder(mServer.Address);
      address.Host = HostNameInfo.GetBonjourAndAliveDataName();
      mClient.ConnectToServer(address.ToString(), TimeSpan.FromSeconds(30));
      // An empty answer still shows that the call reached the server.
      Assert.Empty(mClient.GetFileInformation(new string[] { "nothing.bin" }));
    }

    [Fact]
    public void ServerAnswersWaitWhileAnUploadIsPending()
    {
      // A fresh instance, apart from the hosted one, so its pending slot starts empty.
      FileTransferService service = new FileTransferService(mServer.mDataFolder);
      RemoteFileInfo request = new RemoteFileInfo();
      request.FileName = "pending.bin";
      Assert.True(service.UploadFile(request).GoAhead);
      // The second request comes within the timeout, so the slot is still taken.
      UploadResult second = service.UploadFile(request);
      Assert.False(second.GoAhead);
      Assert.True(second.WaitAndTryAgain);
    }

    [Fact]
    public void ServerAsksForRetransmitOnAWrongChecksumAndKeepsTheOldFile()
    {
      File.WriteAllText(DataFile("old.txt"), "old");
      FileTransferService service = new FileTransferService(mServer.mDataFolder);
      RemoteFileInfo request = new RemoteFileInfo();
      request.FileName = "old.txt";
      request.checksumPrinciple = ChecksumPrinciple.MD5;
      request.checksum = new byte[16];
      service.UploadFile(request);
      // The content { 1, 2, 3 } does not match the checksum given in the request.
      Assert.Equal(StreamResult.RETRANSMIT, service.SetUploadStream(new MemoryStream(new byte[] { 1, 2, 3 })));
      Assert.Equal("old", File.ReadAllText(DataFile("old.txt")));
    }

    [Fact]
    public void ServerRefusesANameOutsideTheDataFolder()
    {
      File.WriteAllText(Path.Combine(mServer.mFolder, "outside.txt"), "outside");
      FileTransferService service = new FileTransferService(mServer.mDataFolder);
      Assert.Throws<FaultException<FileException>>(() => service.GetDownloadStream("..\\outside.txt"));
      // Both names are resolved before the existence check, so the rename throws a fault rather
      // than returning false.
      Assert.Throws<FaultException<FileException>>(() => service.RenameFile("..\\outside.txt", "inside.txt"));
    }
  }
}
