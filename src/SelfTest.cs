/*
 * Runs an end-to-end self-test of the installer inside a new absolute directory and writes a PASS
 * or FAIL report there, returning 0 or 1. It drives InstallEngine through discovery, validation,
 * install, update, rollback, ownership and uninstall scenarios. Failures are injected by passing a
 * named point string as the last argument to Install or Uninstall. After each injected failure,
 * manifests and registration values are compared with copies captured earlier. The steps depend on
 * each other: later checks rely on the installs and manifests left by earlier ones, so their order
 * matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ElriFen {
 internal static class SelfTest {
  /// <summary>
  /// Counts passed checks; it is incremented only after a passing Check and appears in both the
  /// PASS and the FAIL report.
  /// </summary>
  static int count;
  /// <summary>
  /// The first false condition throws, which stops Run at that point, and the message ends up in
  /// the FAIL report written by Run's catch.
  /// </summary>
  static void Check(bool success,string message){if(!success)throw new Exception(message);count++;}
  /// <summary>
  /// Any exception counts as a rejection; the cause is not inspected, so a test passes whatever
  /// throws.
  /// </summary>
  static bool Fails(Action action){try{action();return false;}catch{return true;}}
  /// <summary>
  /// Builds a year-to-path selection with fake paths, e.g. Selection(2025,2027) gives
  /// {2025:"TEST-REVIT-2025", 2027:"TEST-REVIT-2027"}. Selection() gives an empty map, and
  /// repeating a year makes ToDictionary throw.
  /// </summary>
  static Dictionary<int,string> Selection(params int[] years){return years.ToDictionary(y=>y,y=>"TEST-REVIT-"+y);}
  /// <summary>
  /// Deep-copies packages, including the byte arrays, so the corrupt, incomplete and update
  /// variants can be mutated without changing the original packages used later.
  /// </summary>
  static Dictionary<int,List<PayloadFile>> Clone(Dictionary<int,List<PayloadFile>> packages){return packages.ToDictionary(p=>p.Key,p=>p.Value.Select(f=>new PayloadFile{Name=f.Name,Hash=f.Hash,Bytes=(byte[])f.Bytes.Clone()}).ToList());}
  internal static int Run(string root){
   // Stays null until the root path is accepted, so a failure before that point writes no report.
   string result=null;
   try{
    // Requires an absolute path that does not exist yet, so the test never mixes its files with
    // existing data.
    if(!Path.IsPathRooted(root)||Directory.Exists(root)||File.Exists(root))throw new ArgumentException("Self-test requires a new absolute directory.");
    root=Path.GetFullPath(root);
    InstallEngine engine=new InstallEngine(root);Directory.CreateDirectory(root);
    result=Path.Combine(root,"self-test-result.txt");
    // Each payload must contain exactly as many files as Program.Allowed lists.
    Dictionary<int,List<PayloadFile>> packages=Program.Years.ToDictionary(y=>y,Program.ReadPayload);
    foreach(int year in Program.Years)Check(packages[year].Count==Program.Allowed.Length,"Allowlisted payload count "+year);
    // The validator accepts only "custom-<year>" and never for 2026, so 2025 and 2027 resolve to
    // their custom path while 2026 stays null.
    var found=Program.Discover(y=>new[]{"wrong-year","custom-"+y},(p,y)=>y!=2026&&p=="custom-"+y);
    Check(found[2025]=="custom-2025"&&found[2027]=="custom-2027","Discovery chooses valid custom paths per year");
    Check(found[2026]==null,"Unavailable versions remain unavailable");
    // Uses the real validator against the test root, where no Revit install exists, and against
    // 2028, which is outside the supported years.
    Check(!Program.ValidRevit(root,2025)&&!Program.ValidRevit(root,2028),"Real validation rejects missing and unsupported Revit");
    Check(Fails(()=>engine.Install(packages,Selection(),null)),"No selection rejected");
    Check(Fails(()=>engine.Install(packages,Selection(2024),null)),"Unsupported version rejected");
    // Gives 2027 the path that belongs to 2025, so the year check on the selected path must reject
    // it.
    var wrong=Selection(2025,2027);wrong[2027]="TEST-REVIT-2025";
    Check(Fails(()=>engine.Install(packages,wrong,null)),"Incorrect year path rejected");
    // No 2025 manifest may exist after the rejected calls, which shows that every selected version
    // is checked before anything is written.
    Check(!File.Exists(engine.Manifest(2025)),"All versions validated before install");
    // Flipping the low bit of 2027's first byte breaks its hash, while 2025 stays intact.
    var corrupt=Clone(packages);corrupt[2027][0].Bytes[0]^=1;
    Check(Fails(()=>engine.Install(corrupt,Selection(2025,2027),null)),"Corrupt second package rejected");
    Check(!File.Exists(engine.Manifest(2025)),"Corrupt second package does not alter first version");
    var incomplete=Clone(packages);incomplete[2025].RemoveAt(0);
    Check(Fails(()=>engine.Install(incomplete,Selection(2025),null)),"Incomplete payload rejected");
    Check(Fails(()=>engine.Install(packages,Selection(2025),"after-extract-2025")),"Extraction failure injected");
    Check(!File.Exists(engine.Manifest(2025)),"Extraction failure leaves no active add-in");
    Check(Fails(()=>engine.Install(packages,Selection(2025,2027),"after-registration-2027")),"Multi-version post-registration failure injected");
    // After a failure injected once 2027 is registered, both years must have neither a manifest
    // nor a registry DisplayName.
    foreach(int year in new[]{2025,2027}){Check(!File.Exists(engine.Manifest(year)),"First install manifest rollback "+year);Check(engine.RegistrationText(year,"DisplayName")==null,"First install registry rollback "+year);}
    var first=engine.Install(packages,Selection(2025,2027),null);
    // For each installed year, checks ownership, that loading waits for the next session, that the
    // payload directory name contains "Revit<year>", the file hashes, and an uninstall string
    // ending in the year.
    foreach(int year in first.Keys){Check(engine.OwnedManifest(engine.Manifest(year)),"First install ownership "+year);var doc=new XmlDocument();doc.Load(engine.Manifest(year));Check(doc.SelectSingleNode("/RevitAddIns/AddIn/AllowLoadingIntoExistingSession").InnerText=="No","New installation waits for next Revit session "+year);Check(first[year].Contains("Revit"+year),"API payload path separated "+year);foreach(var file in packages[year])Check(Program.HashMatches(File.ReadAllBytes(Path.Combine(first[year],file.Name)),file.Hash),"Installed checksum "+year+" "+file.Name);Check(engine.RegistrationText(year,"UninstallString").EndsWith("--uninstall "+year),"Year-specific uninstall entry "+year);}
    Check(!File.Exists(engine.Manifest(2026)),"Unchecked version untouched");
    // Snapshots of the manifests and install locations serve as the baseline for the byte-for-byte
    // rollback checks below.
    byte[] bytes2025=File.ReadAllBytes(engine.Manifest(2025)),bytes2027=File.ReadAllBytes(engine.Manifest(2027));
    string location2025=engine.RegistrationText(2025,"InstallLocation"),location2027=engine.RegistrationText(2027,"InstallLocation");
    var update=Clone(packages);
    // Flips the last byte of the main DLL and recomputes its hash, so the update is a valid but
    // different payload.
    foreach(int year in new[]{2025,2027}){var changed=update[year].Single(f=>f.Name==Program.MainDll);changed.Bytes[changed.Bytes.Length-1]^=1;changed.Hash=Program.Hash(changed.Bytes);}
    Check(Fails(()=>engine.Install(update,Selection(2025,2027),"after-registration-2027")),"Update failure after both manifests injected");
    Check(bytes2025.SequenceEqual(File.ReadAllBytes(engine.Manifest(2025)))&&bytes2027.SequenceEqual(File.ReadAllBytes(engine.Manifest(2027))),"Entire update restores prior manifests byte-for-byte");
    Check(engine.RegistrationText(2025,"InstallLocation")==location2025&&engine.RegistrationText(2027,"InstallLocation")==location2027,"Entire update restores prior uninstall entries");
    var updated=engine.Install(update,Selection(2025),null);
    // A changed payload must get a new directory, while the old directory stays on disk (checked
    // below).
    Check(updated[2025]!=first[2025],"Updated DLL uses new version directory");
    Check(bytes2027.SequenceEqual(File.ReadAllBytes(engine.Manifest(2027))),"Unchecked existing installation remains unchanged");
    Check(File.Exists(Path.Combine(first[2025],Program.MainDll)),"Previous payload retained for recovery");
    // Reinstalling the original packages must produce exactly bytes2025 again, so the manifest
    // content for the same payload is reproducible.
    engine.Install(packages,Selection(2025),null);
    Check(bytes2025.SequenceEqual(File.ReadAllBytes(engine.Manifest(2025))),"Repeated install remains valid");
    // 2026 has not been installed up to this point.
    engine.Install(packages,Selection(2026),null);
    Check(engine.OwnedManifest(engine.Manifest(2026)),"Third version can be installed independently");
    // Swapping Program.AddInId for another GUID makes the 2027 manifest look foreign.
    string unrelated=File.ReadAllText(engine.Manifest(2027)).Replace(Program.AddInId,"00000000-0000-0000-0000-000000000001");
    File.WriteAllText(engine.Manifest(2027),unrelated);
    Check(Fails(()=>engine.Install(update,Selection(2025,2027),null)),"Unrelated second manifest blocks whole installation");
    Check(bytes2025.SequenceEqual(File.ReadAllBytes(engine.Manifest(2025))),"Ownership preflight preserves first version");
    Check(Fails(()=>engine.Uninstall(new[]{2025,2027},null)),"Uninstall refuses unrelated manifest");
    Check(File.Exists(engine.Manifest(2025))&&File.ReadAllText(engine.Manifest(2027))==unrelated,"Unrelated uninstall preserves all selections");
    File.WriteAllBytes(engine.Manifest(2027),bytes2027);
    // Restores the owned bytes first, then changes only the class name, so the ownership test
    // isolates that one field.
    File.WriteAllText(engine.Manifest(2027),File.ReadAllText(engine.Manifest(2027)).Replace(Program.ClassName,"Other.App"));
    Check(!engine.OwnedManifest(engine.Manifest(2027)),"Class ownership checked");
    // Rewrite fixture and replace class ownership with wrong directory ownership.
    File.WriteAllBytes(engine.Manifest(2027),bytes2027);
    // Points Assembly at the test root instead of the engine's payload directory, keeping
    // everything else valid.
    var wrongDir=new XmlDocument();wrongDir.Load(engine.Manifest(2027));wrongDir.SelectSingleNode("/RevitAddIns/AddIn/Assembly").InnerText=Path.Combine(root,Program.MainDll);wrongDir.Save(engine.Manifest(2027));
    Check(!engine.OwnedManifest(engine.Manifest(2027)),"Assembly directory ownership checked");
    File.WriteAllBytes(engine.Manifest(2027),bytes2027);
    // Restores the owned manifest before the failed uninstall, so both years start in an owned
    // state.
    Check(Fails(()=>engine.Uninstall(new[]{2025,2027},"after-uninstall-2027")),"Uninstall failure injected");
    Check(bytes2025.SequenceEqual(File.ReadAllBytes(engine.Manifest(2025)))&&bytes2027.SequenceEqual(File.ReadAllBytes(engine.Manifest(2027))),"Uninstall failure restores all manifests");
    Check(engine.RegistrationText(2025,"DisplayName")!=null&&engine.RegistrationText(2027,"DisplayName")!=null,"Uninstall failure restores all registrations");
    // A file in ApplicationRoot that is not part of any payload must survive uninstall.
    string personal=Path.Combine(engine.ApplicationRoot,"user-settings.txt");File.WriteAllText(personal,"preserve");
    engine.Uninstall(new[]{2025},null);
    Check(!File.Exists(engine.Manifest(2025))&&engine.RegistrationText(2025,"DisplayName")==null,"Selected uninstall removes only selected registration");
    Check(File.Exists(engine.Manifest(2026))&&bytes2027.SequenceEqual(File.ReadAllBytes(engine.Manifest(2027))),"Selected uninstall preserves unchecked versions");
    engine.Uninstall(new[]{2026,2027},null);
    Check(Program.Years.All(y=>!File.Exists(engine.Manifest(y))),"All selected manifests removed");
    Check(File.ReadAllText(personal)=="preserve","Personal data preserved");
    // At least three manifest backups must remain from the updates, reinstalls and uninstalls
    // above.
    Check(Directory.GetFiles(Path.Combine(engine.ApplicationRoot,"Backups"),"*.addin",SearchOption.AllDirectories).Length>=3,"Per-version recovery backups kept");
    Check(!Directory.GetDirectories(engine.ApplicationRoot,".staging-*").Any(),"All staging directories cleaned");
    // Both scenarios use their own engine in a subdirectory, so they start from empty state.
    CheckLiveUpdates(root,packages,update);CheckLegacyMigration(root,packages);
    // Written only after every check passed; count gives the total.
    File.WriteAllText(result,"PASS: "+count+" checks.\r\nPayload version: "+Program.Version+"\r\nVersions: 2025, 2026, 2027\r\nScope: "+root+"\r\nNo live Revit registration or user registry changes. Registry rollback tested with an isolated in-memory store.\r\n",Encoding.UTF8);return 0;
   }catch(Exception ex){if(result!=null)File.WriteAllText(result,"FAIL after "+count+" checks\r\n"+ex,Encoding.UTF8);return 1;}
  }
  static void CheckLiveUpdates(string root,Dictionary<int,List<PayloadFile>> packages,Dictionary<int,List<PayloadFile>> update){
   // Read locks with FileShare.Read make later writes or deletes of these payload files fail while
   // the streams are open.
   InstallEngine live=new InstallEngine(Path.Combine(root,"live-update"));var first=live.Install(packages,Selection(2025,2027),null);var locks=new List<FileStream>();
   try{foreach(int year in first.Keys)foreach(var file in packages[year])locks.Add(new FileStream(Path.Combine(first[year],file.Name),FileMode.Open,FileAccess.Read,FileShare.Read));
    // Reinstalling identical payloads must reuse the existing directories even though their files
    // cannot be written or deleted.
    var stillLoaded=live.Install(packages,Selection(2025,2027),null);
    Check(stillLoaded[2025]==first[2025]&&stillLoaded[2027]==first[2027],"Reinstall succeeds while existing payloads deny writes and deletes");
    var second=live.Install(update,Selection(2025,2027),null);
    foreach(int year in first.Keys){
     Check(second[year]!=first[year],"Live update has a separate directory "+year);
     foreach(var file in packages[year])Check(Program.HashMatches(File.ReadAllBytes(Path.Combine(first[year],file.Name)),file.Hash),"Loaded payload is preserved "+year+" "+file.Name);
     var doc=new XmlDocument();doc.Load(live.Manifest(year));Check(doc.SelectSingleNode("/RevitAddIns/AddIn/AllowLoadingIntoExistingSession").InnerText=="No","Live update cannot hot-load "+year);
    }
    byte[] before=File.ReadAllBytes(live.Manifest(2025));
    // Rolls back to the original packages with the old files still locked; the manifest must stay
    // unchanged.
    Check(Fails(()=>live.Install(packages,Selection(2025),"after-registration-2025")),"Live rollback failure injected with old files locked");
    Check(before.SequenceEqual(File.ReadAllBytes(live.Manifest(2025))),"Live update rollback preserves prior registration");
   }finally{foreach(FileStream stream in locks)stream.Dispose();}
  }
  static void CheckLegacyMigration(string root,Dictionary<int,List<PayloadFile>> packages){
   // No install has run here yet, so the application root and the manifest folder are created by
   // hand.
   InstallEngine legacy=new InstallEngine(Path.Combine(root,"legacy-migration"));Directory.CreateDirectory(legacy.ApplicationRoot);Directory.CreateDirectory(Path.GetDirectoryName(legacy.Manifest(2025)));
   string oldDll=Path.Combine(legacy.ApplicationRoot,"ArchThermalStudio_v12.dll");File.WriteAllText(oldDll,"old loaded payload remains untouched");
   // An older manifest form that has a ClientId element and no AddInId; the Assembly path is
   // filled in next.
   var doc=new XmlDocument();doc.LoadXml("<RevitAddIns><AddIn Type=\"Application\"><Name>ArchThermal Studio</Name><Assembly/><FullClassName>ArchThermalStudio.App</FullClassName><ClientId>B84F7691-37E4-428E-B962-4D3E0213B44B</ClientId><VendorId>FWZ</VendorId></AddIn></RevitAddIns>");
   doc.SelectSingleNode("/RevitAddIns/AddIn/Assembly").InnerText=oldDll;doc.Save(legacy.Manifest(2025));
   byte[] before=File.ReadAllBytes(legacy.Manifest(2025));
   Check(legacy.OwnedManifest(legacy.Manifest(2025)),"Known v12 ClientId registration recognized");
   // Holds the old DLL open through both the failed and the successful migration.
   using(var locked=new FileStream(oldDll,FileMode.Open,FileAccess.Read,FileShare.Read)){
    Check(Fails(()=>legacy.Install(packages,Selection(2025),"after-registration-2025")),"Legacy migration rollback injected");
    Check(before.SequenceEqual(File.ReadAllBytes(legacy.Manifest(2025))),"Failed legacy migration restores original XML");
    legacy.Install(packages,Selection(2025),null);Check(File.ReadAllText(oldDll)=="old loaded payload remains untouched","Legacy loaded DLL is preserved");
   }
   // Some backup file must match the original legacy XML exactly.
   Check(Directory.GetFiles(Path.Combine(legacy.ApplicationRoot,"Backups"),"*.addin",SearchOption.AllDirectories).Any(p=>before.SequenceEqual(File.ReadAllBytes(p))),"Legacy XML kept in recovery backup");
   string valid=File.ReadAllText(legacy.Manifest(2025));
   // Each variant changes one thing in the legacy XML: it replaces Program.AddInId text, changes
   // VendorId, renames the DLL, or adds an AddInId beside ClientId. Every variant must be rejected
   // as not owned.
   foreach(string unsafeCandidate in new[]{Encoding.UTF8.GetString(before).Replace(Program.AddInId,"00000000-0000-0000-0000-000000000001"),Encoding.UTF8.GetString(before).Replace("<VendorId>FWZ</VendorId>","<VendorId>OTHER</VendorId>"),Encoding.UTF8.GetString(before).Replace("ArchThermalStudio_v12.dll","Other.dll"),Encoding.UTF8.GetString(before).Replace("</ClientId>","</ClientId><AddInId>B84F7691-37E4-428E-B962-4D3E0213B44B</AddInId>")}){
    File.WriteAllText(legacy.Manifest(2025),unsafeCandidate);Check(!legacy.OwnedManifest(legacy.Manifest(2025)),"Foreign or ambiguous legacy registration rejected");
   }
   // Puts back the manifest written by the successful migration.
   File.WriteAllText(legacy.Manifest(2025),valid);
  }
 }
}
