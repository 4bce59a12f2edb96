/*
 * Exercises Transaction and Program.Install against fresh temp directories and the current user's
 * registry. The transaction tests check that disposing without commit restores earlier contents
 * and that relative or symlinked paths throw IOException. The install test runs the install twice
 * over an existing user file.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;
using Xunit;

namespace ZenmeTix {
 public class Tests{
  /// <summary>
  /// The GUID name gives each test its own empty directory.
  /// </summary>
  private static string Temp(){string d=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));Directory.CreateDirectory(d);return d;}
  private static long Payload(string name){return typeof(Program).Assembly.GetManifestResourceStream(name).Length;}
  /// <summary>
  /// Writing kept twice proves the first original content returns; the final check shows nothing
  /// else is left in d.
  /// </summary>
  [Fact] public void TransactionWithoutCommitPutsBackWhatWasThere(){string d=Temp(),kept=Path.Combine(d,"kept"),made=Path.Combine(d,"made");File.WriteAllText(kept,"before");using(Transaction t=new Transaction(d)){t.Write(kept,new byte[]{1});t.Write(kept,new byte[]{2});t.Write(made,new byte[]{3});}Assert.Equal("before",File.ReadAllText(kept));Assert.False(File.Exists(made));Assert.Equal(new[]{kept},Directory.GetFileSystemEntries(d));}
  /// <summary>
  /// The link points at d, so the last assert shows the refused write never reached it.
  /// </summary>
  [Fact] public void TransactionRefusesRelativeAndLinkedPaths(){string d=Temp(),link=d+"-link";Process.Start("ln","-s "+d+" "+link).WaitForExit();Assert.Throws<IOException>(()=>new Transaction("relative"));using(Transaction t=new Transaction(d))Assert.Throws<IOException>(()=>t.Write(Path.Combine(link,"f"),new byte[0]));Assert.False(File.Exists(Path.Combine(d,"f")));}
  /// <summary>
  /// The foreign OPEN value must survive both installs.
  /// </summary>
  [Fact] public void InstallingTwiceKeepsTheUsersFileAndOneOpenValue(){string home=Temp();Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",home);string key=Program.Options;Registry.CurrentUser.DeleteSubKeyTree(key,false);Registry.CurrentUser.CreateSubKey(key).SetValue("OPEN","other.xlam");
   OfficePlan p=Program.Plan();Directory.CreateDirectory(Path.GetDirectoryName(p.WordPath));File.WriteAllText(p.WordPath,"mine");
   // A second run must not overwrite the backup with the installed payload.
   for(int i=0;i<2;i++){Program.Install(Program.Plan());Assert.Equal(Payload("ZenmeTix.dotm"),new FileInfo(p.WordPath).Length);Assert.Equal(Payload("ZenmeTix.xlam"),new FileInfo(p.ExcelPath).Length);Assert.Equal("mine",File.ReadAllText(Path.Combine(home,"ZenmeTix","Word.backup")));
    // Sorted by name, the seeded value comes first, and exactly one other value holds the quoted
    // Excel path.
    using(RegistryKey k=Registry.CurrentUser.OpenSubKey(key))Assert.Equal(new[]{"other.xlam","\""+p.ExcelPath+"\""},k.GetValueNames().OrderBy(n=>n).Select(n=>k.GetValue(n)));}}
 }
}
