/*
 * Public-field data classes with no behaviour: per-file add-on records, a state object grouping
 * them in lists, and a plan of paths.
 */
using System.Collections.Generic;

namespace ZenmeTix {
 public class AddonRecord { public string Kind,Target,Backup,OriginalHash,InstalledHash; }
 /// <summary>
 /// Every list starts empty, not null, so entries can be added without null checks; Schema defaults
 /// to 1.
 /// </summary>
 public class OfficeState { public string Sid; public int Schema=1; public List<AddonRecord> Files=new List<AddonRecord>(),LegacyFiles=new List<AddonRecord>(); public List<string> ExcelRegistrations=new List<string>(); }
 public class OfficePlan { public string WordPath,ExcelPath; public List<string> OldExcel=new List<string>(); }
}
