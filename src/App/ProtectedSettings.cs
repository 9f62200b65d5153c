/*
 * Stores settings one key/value per line in a single file. GetValue returns the first matching
 * line's value, and SetValue rewrites the file with that key's old lines dropped and the new line
 * appended. Values for keys that IsProtectedKey accepts get the KI() marker plus Base64 DPAPI
 * output, which GetValue recognises by that marker and reverses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace App
{
  internal static class ProtectedSettings
  {
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.Strings.A(), Localization.Strings.KJ());

    private static bool IsProtectedKey(string key)
    {
      return key.StartsWith(Localization.Strings.bg());
    }

    public static string GetValue(string key)
    {
      string value;
      try
      {
        // Splits only at the first '=', so values may contain '='; with duplicate keys the
        // earliest line wins.
        value = File.ReadAllLines(SettingsPath)
          .Select(line => line.Split(new char[] { '=' }, 2))
          .Where(parts => parts.Length == 2 && parts[0] == key)
          .Select(parts => parts[1])
          .FirstOrDefault();
      }
      catch
      {
        return null;
      }

      // Decryption is chosen by the stored marker, not the key, so any value starting with it is
      // treated as ciphertext.
      if (value != null && value.StartsWith(Localization.Strings.KI()))
      {
        try
        {
          return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value.Substring(6)), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
          return null;
        }
      }

      return value;
    }

    public static void SetValue(string key, string value)
    {
      if (IsProtectedKey(key) && value != null)
      {
        try
        {
          value = Localization.Strings.KI() + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }
        catch
        {
        }
      }

      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
        // Old lines for this key are removed before appending, so the new entry always ends up
        // last.
        List<string> lines = File.Exists(SettingsPath)
          ? File.ReadAllLines(SettingsPath).Where(line => !line.StartsWith(key + Localization.Strings.Ki())).ToList()
          : new List<string>();
        lines.Add(key + Localization.Strings.Ki() + value);
        File.WriteAllLines(SettingsPath, lines);
      }
      catch
      {
      }
    }
  }
}
