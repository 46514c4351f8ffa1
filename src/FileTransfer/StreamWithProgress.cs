/*
 * Wraps a FileStream for forward-only reading and raises ProgressChanged after each read that
 * returns data. Each event carries the file's position and length. Writing, seeking and setting
 * the length throw NotSupportedException.
 */
using System;
using System.IO;

namespace NetFileLib.Wcf
{
  /// <summary>A read-only stream over a file that reports how far the file has been read. Closing it leaves the file open to its owner.</summary>
  public class StreamWithProgress : Stream
  {
    public class ProgressChangedEventArgs : EventArgs
    {
      /// <summary>
      /// The file's position after the read, so it is cumulative and includes any offset the file
      /// already had when it was wrapped.
      /// </summary>
      public long BytesRead;
      public long Length;
    }

    public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

    public FileStream file;

    public StreamWithProgress(FileStream file)
    {
      this.file = file;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      int bytesRead = file.Read(buffer, offset, count);
      // A read that returns zero bytes at the end raises no event. When the file has not changed,
      // the last event is the one where BytesRead equals Length.
      if (bytesRead > 0 && ProgressChanged != null)
      {
        ProgressChangedEventArgs args = new ProgressChangedEventArgs();
        args.BytesRead = file.Position;
        args.Length = file.Length;
        ProgressChanged(this, args);
      }
      return bytesRead;
    }

    public override bool CanRead { get { return true; } }
    /// <summary>
    /// Not seekable, so consumers can only read forward.
    /// </summary>
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    public override long Length { get { return file.Length; } }

    public override long Position
    {
      get { return file.Position; }
      set { throw new NotSupportedException(); }
    }

    /// <summary>
    /// Nothing is ever written, so there is nothing to flush.
    /// </summary>
    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      throw new NotSupportedException();
    }
  }
}
