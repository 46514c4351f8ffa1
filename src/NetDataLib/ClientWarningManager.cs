using System;

namespace NetDataLib
{
  public class ClientWarningManager
  {
    /// <summary>
    /// One shared instance, created when the class is first used; get always returns it.
    /// </summary>
    private static ClientWarningManager sThis = new ClientWarningManager();

    public static ClientWarningManager get()
    {
      return sThis;
    }

    /// <summary>Writes the message with the exception to standard error.</summary>
    public void reportException(Exception e, string message)
    {
      Console.Error.WriteLine(message + Environment.NewLine + e);
    }
  }
}
