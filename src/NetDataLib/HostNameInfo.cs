using System;
using System.Text.RegularExpressions;

namespace NetDataLib
{
  public static class HostNameInfo
  {
    /// <summary>The name this machine goes by: its host name.</summary>
    public static string GetBonjourAndAliveDataName()
    {
      return Environment.MachineName;
    }

    /// <summary>Replaces in text the names this machine goes by with replacement.</summary>
    public static string ReplaceLocalHostSynonymsWith(string text, string replacement, bool caseSensitive)
    {
      RegexOptions options = caseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;
      // The name is escaped so its characters match literally. Example: on host PC-1, "pc-1:80"
      // with caseSensitive false becomes replacement + ":80".
      return Regex.Replace(text, Regex.Escape(GetBonjourAndAliveDataName()), replacement, options);
    }
  }
}
