/*
 * Records which GstarCAD R25 profile is active for every release subkey under the current user,
 * and keeps a text backup of each. While a watched process runs, it switches the profile back to
 * that recorded one whenever the registry shows the own profile as active. Capture must run before
 * Watch, because Watch only restores what Capture stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
namespace RenbeRo {
internal sealed class ProfileGuard {
  private const string Own="RenbeRo-2025";
  private readonly Dictionary<string,string> originals=new Dictionary<string,string>();
  /// <summary>
  /// When the own profile is already active, the profile to restore comes from the backup file of
  /// an earlier run, and it must name an existing profile other than Own. Otherwise the current
  /// name is written to the backup. A missing release key or no usable profile throws.
  /// </summary>
  public static ProfileGuard Capture(string folder) {
    ProfileGuard guard=new ProfileGuard();
    using(RegistryKey release=Registry.CurrentUser.OpenSubKey(@"Software\Gstarsoft\GstarCAD\R25")) {
      if(release==null) throw new Exception("GstarCAD 2025'i önce normal kısayolundan bir kez açıp kapatın.");
      foreach(string name in release.GetSubKeyNames()) {
        string path=@"Software\Gstarsoft\GstarCAD\R25\"+name+@"\Profiles";
        using(RegistryKey profiles=Registry.CurrentUser.OpenSubKey(path,true)) {
          // Release subkeys without a Profiles key, or with an empty default value, are skipped
          // and not recorded.
          if(profiles==null) continue; string current=profiles.GetValue("") as string; if(string.IsNullOrEmpty(current)) continue;
          string backup=Path.Combine(folder,"normal-profile-"+name+".txt");
          if(current==Own) {
            if(!File.Exists(backup)) throw new Exception("GstarCAD seçeneklerinden normal profilinizi etkinleştirip kapatın; ardından MELVANIA CalriRio'i açın.");
            current=File.ReadAllText(backup);
            using(RegistryKey profile=profiles.OpenSubKey(current)) if(profile==null || current==Own) throw new Exception("Önceki GstarCAD profili bulunamadı.");
          } else File.WriteAllText(backup,current);
          guard.originals.Add(path,current);
        }
      }
    }
    // Throws when every release subkey was skipped, so Watch never runs with nothing to restore.
    if(guard.originals.Count==0) throw new Exception("GstarCAD normal profili bulunamadı.");
    return guard;
  }
  private void Restore() {
    // Overwrites the default value only while it is exactly Own (ordinal compare). A profile the
    // user switched to in the meantime is left alone, and keys that disappeared are skipped.
    foreach(KeyValuePair<string,string> item in originals) using(RegistryKey k=Registry.CurrentUser.OpenSubKey(item.Key,true)) { if(k!=null && string.Equals(k.GetValue("") as string,Own,StringComparison.Ordinal)) k.SetValue("",item.Value,RegistryValueKind.String); }
  }
  /// <summary>
  /// Polls every 100 ms while the process lives, and the finally block restores once more after
  /// exit or on an exception.
  /// </summary>
  public void Watch(Process process) { try { while(!process.WaitForExit(100)) Restore(); } finally { Restore(); } }
}
}
