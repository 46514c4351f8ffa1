/*
 * Parses the command line and hosts a FileTransferService over the data folder inside this
 * process. It then connects the client to the host's first endpoint and runs exactly one command,
 * printing its result. Any argument mix it does not recognise prints the usage text and returns 1
 * without starting anything. The finally block disconnects the client and closes the host even
 * when a command throws.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using NetFileLib.Wcf;
using NetFileLib.Wcf.Client;
using NetFileLib.Wcf.Server;

namespace NetFileLib.Example
{
  /// <summary>Hosts a FileTransferService over a data folder and runs one FileTransferClient job against it.</summary>
  class Program
  {
    static int Main(string[] args)
    {
      // The command is the second argument, after the data folder; with fewer than two arguments
      // it is empty and falls through to the usage text.
      string command = args.Length > 1 ? args[1] : "";
      bool twoNames = (command == "upload" || command == "download" || command == "rename");
      // Accepted shapes: "data upload a.bin b.bin" has exactly 4 arguments, and info needs at
      // least one remote name, so more than 2 arguments.
      if (!(twoNames && args.Length == 4) && !(command == "info" && args.Length > 2))
      {
        Console.WriteLine("usage: NetFileLib.Example.exe <dataFolder> upload <localFile> <remoteName>");
        Console.WriteLine("                                           download <remoteName> <localFile>");
        Console.WriteLine("                                           info <remoteName>...");
        Console.WriteLine("                                           rename <remoteName> <newRemoteName>");
        return 1;
      }

      ServiceHost host = new ServiceHost(new FileTransferService(args[0]));
      host.Open();
      FileTransferClient client = FileTransferClient.sGet();
      // The third argument is the server certificate subject the client expects; calls wait up to
      // one minute.
      client.ConnectToServer(host.Description.Endpoints[0].Address.Uri.ToString(), TimeSpan.FromMinutes(1), RiAppCertificateValidator.RiServerCertificateSubject);
      client.SetTransferProgressCallback((direction, file, bytes, length) => Console.WriteLine(direction + " " + file + ": " + bytes + " of " + length + " bytes"));
      try
      {
        // There is no default case because the check above admits only these four commands.
        switch (command)
        {
          case "upload":
            // The local path is made absolute against the current directory before it is handed to
            // the client.
            Console.WriteLine(client.UploadFileAndWait(Path.GetFullPath(args[2]), args[3]));
            break;
          case "download":
            Console.WriteLine(client.DownloadFileAndWait(args[2], Path.GetFullPath(args[3])));
            break;
          case "rename":
            Console.WriteLine(client.RenameFile(args[2], args[3]));
            break;
          case "info":
            // The service skips names that do not exist, so fewer lines than names can be printed.
            foreach (RemoteFileInfo info in client.GetFileInformation(args.Skip(2).ToArray()))
              Console.WriteLine(info.FileName + " " + info.Length + " bytes, last written " + info.LastWriteTime);
            break;
        }
      }
      finally
      {
        client.DisconnectAll();
        host.Close();
      }
      return 0;
    }
  }
}
