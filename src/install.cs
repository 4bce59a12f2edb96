/*
 * Installs two embedded Office add-ins for the current user: a Word template in Word's startup
 * folder and an Excel add-in in the AddIns folder. It also registers the Excel add-in under the
 * user's Excel options key and saves a record of the work as XML. Every file write goes through a
 * Transaction, which backs up each file before its first change. If Commit is not reached before
 * Dispose, the Transaction restores those files. Plan finds existing registrations of the same
 * add-in so Install can remove them before adding one fresh entry.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace ZenmeTix {
 /// <summary>
 /// Each instance owns a uniquely named backup folder under the root, and Dispose deletes that
 /// folder, so an instance must always be disposed.
 /// </summary>
 internal sealed class Transaction:IDisposable{
  private readonly string folder;private bool done;private readonly List<Before> changes=new List<Before>();
  public Transaction(string root){Program.SafePath(root);Directory.CreateDirectory(root);folder=Path.Combine(root,"transaction-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(folder);}
  /// <summary>
  /// Only the first change to a path is recorded, so the backup holds its content from before the
  /// transaction. Backups are named by index, so the third recorded file becomes "2.before".
  /// </summary>
  private void Remember(string path){path=Path.GetFullPath(path);Program.SafePath(path);if(changes.Any(c=>Program.SamePath(c.Path,path)))return;Before b=new Before{Path=path,Existed=File.Exists(path)};if(b.Existed){b.Backup=Path.Combine(folder,changes.Count+".before");File.Copy(path,b.Backup);}changes.Add(b);}
  /// <summary>
  /// The bytes go to a uniquely named temporary file beside the target and are then swapped in, so
  /// the target is not left half written. The finally block removes the temporary file if the swap
  /// failed.
  /// </summary>
  internal static void AtomicWrite(string path,byte[] bytes){Program.SafePath(path);Directory.CreateDirectory(Path.GetDirectoryName(path));string tmp=path+".valvabex-"+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(tmp,bytes);if(File.Exists(path))File.Replace(tmp,path,null);else File.Move(tmp,path);}finally{if(File.Exists(tmp))File.Delete(tmp);}}
  public void Write(string path,byte[] bytes){Remember(path);AtomicWrite(path,bytes);}public void Delete(string path){Remember(path);if(File.Exists(path))File.Delete(path);}public void Commit(){done=true;}
  /// <summary>
  /// Changes are undone newest first. A file that did not exist beforehand is deleted rather than
  /// restored.
  /// </summary>
  public void Rollback(){if(done)return;for(int i=changes.Count-1;i>=0;i--){Before b=changes[i];if(b.Existed)AtomicWrite(b.Path,File.ReadAllBytes(b.Backup));else if(File.Exists(b.Path))File.Delete(b.Path);}done=true;}
  public void Dispose(){if(!done)Rollback();foreach(string f in Directory.GetFiles(folder))File.Delete(f);Directory.Delete(folder,false);}
  private sealed class Before{public string Path;public string Backup;public bool Existed;}
 }
 internal static class PayloadHashes{
  public const string Word="96f566b39e510ccc8b34b4b5649a4cd802e6ff6fed119cf5ba142239aed6d192";
  public const string Excel="140d6f0ae3a3e0757a91415df10877320d44c4784624e872a098fa1673181c96";
 }
 internal static class Program{
  internal const string Options=@"Software\Microsoft\Office\16.0\Excel\Options";
  /// <summary>
  /// Returns 0 on success, or 1 after showing the error message.
  /// </summary>
  [STAThread] private static int Main(){try{Install(Plan());MessageBox.Show("ZenmeTix is installed for Word and Excel.","ZenmeTix");return 0;}catch(Exception e){MessageBox.Show(e.Message,"ZenmeTix",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;}}
  private static string AppData(params string[] parts){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),Path.Combine(parts));}
  /// <summary>
  /// A value qualifies only if it is OPEN followed by digits alone (OPEN, OPEN2) and its path, with
  /// quotes trimmed, matches the Excel add-in path.
  /// </summary>
  internal static OfficePlan Plan(){OfficePlan p=new OfficePlan{WordPath=AppData("Microsoft","Word","STARTUP","ZenmeTix.dotm"),ExcelPath=AppData("Microsoft","AddIns","ZenmeTix.xlam")};using(RegistryKey k=Registry.CurrentUser.OpenSubKey(Options))if(k!=null)p.OldExcel.AddRange(k.GetValueNames().Where(n=>n.StartsWith("OPEN")&&n.Skip(4).All(char.IsDigit)&&SamePath((k.GetValue(n)+"").Trim('"'),p.ExcelPath)));return p;}
  /// <summary>
  /// The registry is changed before Commit and is not rolled back.
  /// </summary>
  internal static void Install(OfficePlan plan){OfficeState s=new OfficeState();using(Transaction t=new Transaction(AppData("ZenmeTix"))){foreach(string kind in new[]{"Word","Excel"}){bool word=kind=="Word";byte[] payload=Payload(word?"ZenmeTix.dotm":"ZenmeTix.xlam");AddonRecord r=new AddonRecord{Kind=kind,Target=word?plan.WordPath:plan.ExcelPath,InstalledHash=Hash(payload)};if(File.Exists(r.Target)){byte[] old=File.ReadAllBytes(r.Target);r.OriginalHash=Hash(old);if(r.OriginalHash!=r.InstalledHash)t.Write(r.Backup=AppData("ZenmeTix",kind+".backup"),old);}t.Write(r.Target,payload);s.Files.Add(r);}using(RegistryKey k=Registry.CurrentUser.CreateSubKey(Options)){foreach(string n in plan.OldExcel)k.DeleteValue(n,false);string name="OPEN";for(int i=1;k.GetValue(name)!=null;i++)name="OPEN"+i;k.SetValue(name,"\""+plan.ExcelPath+"\"");s.ExcelRegistrations.Add(name);}MemoryStream m=new MemoryStream();new XmlSerializer(typeof(OfficeState)).Serialize(m,s);t.Write(AppData("ZenmeTix","state.xml"),m.ToArray());t.Commit();}}
  private static byte[] Payload(string name){using(Stream s=typeof(Program).Assembly.GetManifestResourceStream(name)){MemoryStream m=new MemoryStream();s.CopyTo(m);return m.ToArray();}}
  /// <summary>
  /// Produces 64 lowercase hex characters.
  /// </summary>
  private static string Hash(byte[] bytes){using(SHA256 h=SHA256.Create())return string.Concat(h.ComputeHash(bytes).Select(b=>b.ToString("x2")));}
  /// <summary>
  /// Walks from the path up through each parent directory. A relative path starts as "" and throws
  /// at once. Any existing component with the reparse-point attribute also throws.
  /// </summary>
  internal static void SafePath(string path){for(string p=Path.IsPathRooted(path)?path:"";p!=null;p=Path.GetDirectoryName(p))if(p==""||(File.Exists(p)||Directory.Exists(p))&&File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Unsafe path: "+path);}
  /// <summary>
  /// Both paths are expanded to full paths and then compared ordinally, ignoring case.
  /// </summary>
  internal static bool SamePath(string a,string b){return string.Equals(Path.GetFullPath(a),Path.GetFullPath(b),StringComparison.OrdinalIgnoreCase);}
 }
}
