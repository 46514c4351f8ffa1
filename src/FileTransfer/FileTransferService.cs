/*
 * Stores and serves files under one data folder. Uploads take two calls: UploadFile puts the file
 * description into a single pending slot, and SetUploadStream takes it, checks the MD5 checksum
 * and writes the file. Every name passes through GetFullName, which keeps it inside the folder or
 * throws a FaultException<FileException>. DownloadFile reports whether the client's copy already
 * matches, and GetDownloadStream returns the content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace NetFileLib.Wcf.Server
{
  /// <summary>Serves the files of one data folder. Hosted as one instance, so that an upload's UploadFile and SetUploadStream meet in it.</summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  public class FileTransferService : IFileTransferService
  {
    /// <summary>
    /// Absolute path, set once; GetFullName tests every resolved name against it as a prefix.
    /// </summary>
    string mDataFolder;
    /// <summary>
    /// The one upload allowed between UploadFile and SetUploadStream; null when the slot is free.
    /// </summary>
    RemoteFileInfo mPendingUpload = null;
    DateTime mPendingUploadTime;
    static TimeSpan sPendingUploadTimeout = TimeSpan.FromMinutes(10); // WCF's default receive timeout, after which a silent client's session is over
    Object mSyncObj = new Object();

    public FileTransferService(string dataFolder)
    {
      // Made absolute so the prefix test compares absolute paths; a trailing separator here is
      // trimmed in that test.
      mDataFolder = Path.GetFullPath(dataFolder);
    }

    /// <summary>True when both checksums are given and equal byte for byte.</summary>
    public static bool EqualCheckSums(byte[] checksum1, byte[] checksum2)
    {
      return checksum1 != null && checksum2 != null && checksum1.SequenceEqual(checksum2);
    }

    public UploadResult UploadFile(RemoteFileInfo remoteFileInfo)
    {
      // Called only to validate the name: a name outside the folder throws a fault before the slot
      // is taken.
      GetFullName(remoteFileInfo.FileName);
      UploadResult result = new UploadResult();
      lock (mSyncObj)
      {
        // A client that got the go-ahead but sent no stream within the timeout has gone, or failed.
        result.GoAhead = (mPendingUpload == null || DateTime.UtcNow - mPendingUploadTime > sPendingUploadTimeout);
        // The two flags are always opposite.
        result.WaitAndTryAgain = !result.GoAhead;
        if (result.GoAhead)
        {
          mPendingUpload = remoteFileInfo;
          mPendingUploadTime = DateTime.UtcNow;
        }
      }
      return result;
    }

    public StreamResult SetUploadStream(Stream remoteStream)
    {
      // Taken into a local because the finally block clears the slot on every outcome, RETRANSMIT
      // included, so a retransmission must begin again with UploadFile.
      RemoteFileInfo request = mPendingUpload;
      if (request == null)
        return StreamResult.FAIL;
      try
      {
        string fileName = GetFullName(request.FileName);
        byte[] content;
        using (MemoryStream memoryStream = new MemoryStream())
        {
          // The whole upload is buffered before the checksum test, so the existing file is left
          // untouched unless the content passes.
          remoteStream.CopyTo(memoryStream);
          content = memoryStream.ToArray();
        }
        // Only the MD5 principle is checked; under any other principle the content is written
        // without a test.
        if (request.checksumPrinciple == ChecksumPrinciple.MD5 && !EqualCheckSums(ComputeChecksum(content), request.checksum))
          return StreamResult.RETRANSMIT;

        Directory.CreateDirectory(Path.GetDirectoryName(fileName));
        File.WriteAllBytes(fileName, content);
        // Keeps the client's timestamp, which DownloadFile and GetFileInformation later report.
        File.SetLastWriteTime(fileName, request.LastWriteTime);
        return StreamResult.OK;
      }
      catch (IOException)
      {
        // Only IOException turns into FAIL; other exceptions propagate to the caller.
        return StreamResult.FAIL;
      }
      finally
      {
        mPendingUpload = null;
      }
    }

    public DownloadResult DownloadFile(DownloadRequest request)
    {
      string fileName = GetExistingFile(request.FileName);
      FileInfo fileInfo = new FileInfo(fileName);
      DownloadResult result = new DownloadResult();
      result.mLength = fileInfo.Length;
      result.LastWriteTime = fileInfo.LastWriteTime;
      // The && order means the file is hashed only when the lengths match and the request names
      // MD5; otherwise the result is false without reading the file.
      result.ProbablySameAsRequestedFile = request.Length == fileInfo.Length && request.checksumPrinciple == ChecksumPrinciple.MD5 &&
                                           EqualCheckSums(request.checksum, ComputeChecksum(File.ReadAllBytes(fileName)));
      return result;
    }

    public Stream GetDownloadStream(string filename)
    {
      return new MemoryStream(File.ReadAllBytes(GetExistingFile(filename)));
    }

    public bool RenameFile(string name, string newName)
    {
      // Both names are resolved before the existence test, so a name outside the folder throws a
      // fault rather than returning false.
      string fileName = GetFullName(name);
      string newFileName = GetFullName(newName);
      if (!File.Exists(fileName))
        return false;
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(newFileName));
        // File.Move throws when the target already exists; that error, like any other, is passed
        // on as a fault carrying its message.
        File.Move(fileName, newFileName);
        return true;
      }
      catch (Exception e)
      {
        throw CreateFault(e.Message);
      }
    }

    public RemoteFileInfo[] GetFileInformation(string[] files)
    {
      List<RemoteFileInfo> fileInformation = new List<RemoteFileInfo>();
      // Missing names are skipped, so the result can be shorter than the input but keeps its
      // order.
      foreach (string name in files)
      {
        FileInfo fileInfo = new FileInfo(GetFullName(name));
        if (!fileInfo.Exists)
          continue;
        RemoteFileInfo info = new RemoteFileInfo();
        // The name as the caller gave it, not the full path.
        info.FileName = name;
        info.Length = fileInfo.Length;
        info.LastWriteTime = fileInfo.LastWriteTime;
        info.checksumPrinciple = ChecksumPrinciple.MD5;
        info.checksum = ComputeChecksum(File.ReadAllBytes(fileInfo.FullName));
        fileInformation.Add(info);
      }
      return fileInformation.ToArray();
    }

    /// <summary>The full name of a name in the data folder: relative names, with '\' as separator, are in it; absolute names must lie in it.</summary>
    string GetFullName(string name)
    {
      // Backslashes become the platform separator so Windows-style names work elsewhere.
      // GetFullPath resolves "..", so "..\\outside.txt" lands beside the data folder and fails the
      // next test.
      string fullName = Path.GetFullPath(Path.Combine(mDataFolder, name.Replace('\\', Path.DirectorySeparatorChar)));
      // The appended separator stops a sibling folder such as "data2" passing as "data". A name
      // resolving to the data folder itself also fails, because it lacks the trailing separator.
      if (!fullName.StartsWith(mDataFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
        throw CreateFault("The file is not in the data folder: " + name);
      return fullName;
    }

    string GetExistingFile(string name)
    {
      string fileName = GetFullName(name);
      if (!File.Exists(fileName))
        throw CreateFault("The file does not exist: " + name);
      return fileName;
    }

    static FaultException<FileException> CreateFault(string message)
    {
      FileException fileException = new FileException();
      fileException.Message = message;
      // A typed fault whose detail carries the same message as the exception.
      return new FaultException<FileException>(fileException, message);
    }

    static byte[] ComputeChecksum(byte[] content)
    {
      using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
        return md5.ComputeHash(content);
    }
  }
}
