/*
 * Holds the extension's settings in static fields, persists them as XML under the user's
 * application data folder, and tracks license and trial state. Load and Save each hold a named
 * mutex for their whole run, so a Load that calls Save re-enters a mutex its own thread already
 * owns. Load rebuilds the accessor and format lookup tables from the row lists and then checks the
 * license. Save writes the fields and pinned popups, rechecks the license, and then enables or
 * disables watches through IxreLixPackage.Instance. CheckTrial keeps a day count in the registry
 * and can reload settings to pick up a license.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Win32;
using System.Text.RegularExpressions;
namespace IxreLix {
 internal class InlineWatchSettings {
 private static string settingsPath;
 public static string LicenseKey;
 public static bool IsFirstRun;
 public static bool IsEnabled;
 public static bool ShowRawPointers;
 public static bool Done086Upgrade;
 public static bool Done095Upgrade;
 public static int MaxWidth;
 public static bool LimitDecimals;
 public static int LimitDecimalsTo;
 public static bool HoverPopups;
 public static List<List<string>> Substitutions;
 public static List<List<string>> Accessors;
 public static HashSet<string> AccessorNames;
 /// <summary>
 /// Keys are a type name and an accessor name joined by a decoded separator. RebuildAccessors fills
 /// it from Accessors.
 /// </summary>
 public static Dictionary<string, string> AccessorLookup;
 public static List<List<string>> Formats;
 public static Dictionary<string, string> ShortFormats;
 /// <summary>
 /// Holds only types whose format row has a third cell.
 /// </summary>
 public static Dictionary<string, string> FullFormats;
 /// <summary>
 /// The outer key is a popup's scope and the inner key is its identifier, as Load builds them.
 /// </summary>
 public static ConcurrentDictionary<string, Dictionary<string, PinnedPopup>> PinnedPopups;
 public static bool IsTrialExpired;
 public static bool IsLicensed;
 public static bool ExtraFlag;
 public static string LicenseDescription;
 public static string LicenseNumber;
 private static string registryKeyPart0;
 private static string registryKeyPart1;
 private static string registryKeyPart2;
 private static string registryKeyPart3;
 private static string registryKeyPart4;
 private static string registryKeyPart5;
 private static string registryKeyPart6;
 private static string registryKeyPart7;
 private static string registryKeyPart8;
 private static string registryKeyPart9;
 private static string registryValuePart0;
 private static string registryValuePart1;
 private static string registryValuePart2;
 private static string registryValuePart3;
 private static string registryValuePart4;
 private static string registryValuePart5;
 private static string registryValuePart6;
 private static string registryValuePart7;
 private static string registryKey;
 private static string registryValueName;
 private static DateTime startTime;
 private static DateTime lastTrialDay;
 public static int TrialDaysLeft;
 public static int Counter;
 /// <summary>
 /// The mutex is named, so any process that opens the same name shares it.
 /// </summary>
 private static Mutex settingsMutex;
 private static Regex oldFormatRegex1;
 private static Regex oldFormatRegex2;
 private static Regex oldFormatRegex3;
 static InlineWatchSettings() {
 settingsPath=Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)+Path.DirectorySeparatorChar+Licensing.DecodeString("Pm dta2JaZxl CZ2ViZ14ZU F ptXGE.")+Path.DirectorySeparatorChar+Licensing.DecodeString("Pmdta2 JaZ 0 J nZW Jn Xl Ba b Vx hTF5tbWJnYGwncWZl");
 LicenseKey="";
 IsFirstRun=true;
 IsEnabled=true;
 ShowRawPointers=false;
 Done086Upgrade=true;
 Done095Upgrade=true;
 MaxWidth=20;
 LimitDecimals=false;
 LimitDecimalsTo=4;
 HoverPopups=true;
 Substitutions=new List<List<string>>();
 Accessors=new List<List<string>>();
 AccessorNames=new HashSet<string>();
 AccessorLookup=new Dictionary<string, string>();
 Formats=new List<List<string>>();
 ShortFormats=new Dictionary<string, string>();
 FullFormats=new Dictionary<string, string>();
 PinnedPopups=new ConcurrentDictionary<string, Dictionary<string, PinnedPopup>>();
 IsTrialExpired=false;
 IsLicensed=false;
 ExtraFlag=false;
 LicenseDescription=Licensing.DecodeString("TWtiWmUZZWJcXmds X h kh XGViX GQZb WgZXm dtX m s ZZW JcXmdsXhlkXnIi");
 LicenseNumber=Licensing.DecodeString("IU1rYlplGWV i XF5 nbF4i");
 registryKeyPart0=Licensing.DecodeString("Q UQ,Ulg8 TktLPkd NW E5MPks.");
 registryKeyPart1=Licensing.DecodeString("V Q..");
 registryKeyPart2=Licensing.DecodeString("TGhfb XBaa14.");
 registryKeyPart3=Licensing.DecodeString("VQ..");
 registryKeyPart4=Licensing.DecodeString("RmJca2hsaF9t");
 registryKeyPart5=Licensing.DecodeString("VQ..");
 registryKeyPart6=Licensing.DecodeString("UGJnXWh wbA..");
 registryKeyPart7=Licensing.DecodeString("VQ..");
 registryKeyPart8=Licensing.DecodeString("PG5ra1 5nbQ..");
 registryKeyPart9=Licensing.DecodeString("T15rbGJ oZw..");
 registryValuePart0=Licensing.DecodeString("dCo.");
 registryValuePart1=Licensing.DecodeString("LC0wXFwp");
 registryValuePart2=Licensing.DecodeString("L iYvMQ..");
 registryValuePart3=Licensing.DecodeString("LS4mLTA.");
 registryValuePart4=Licensing.DecodeString("MFwmW14.");
 registryValuePart5=Licensing.DecodeString("KSkm Wis.");
 registryValuePart6=Licensing.DecodeString("XS 0vXCt eWzA.");
 registryValuePart7=Licensing.DecodeString("M i92");
 registryKey=null;
 registryValueName=null;
 startTime=DateTime.Now.Subtract(new TimeSpan(6,0,0));
 lastTrialDay=new DateTime(2000,1,1);
 // 999 means the registry value has not been read yet. The first CheckTrial call replaces it.
 TrialDaysLeft=999;
 Counter=0;
 settingsMutex=new Mutex(false,Licensing.DecodeString("Pmdta2J aZ0JnZWJnXlBabVx h WE xeb W1iZ2BsWEZubV5x"));
 oldFormatRegex1=new Regex(Licensing.DecodeString("VXQh VFd0dlYkIlV2"));
 oldFormatRegex2=new Regex(Licensing.DecodeString("ITg1GlV VInQ."));
 oldFormatRegex3=new Regex(Licensing.DecodeString("I Tg1G lV VInY."));
 }
 public static Dictionary<string, PinnedPopup> CreatePopupDictionary(string unusedKey) {
 return new Dictionary<string, PinnedPopup>();
 }
 /// <summary>
 /// isFirstRun is always written as false, so the next Load reports a non-first run. Any exception,
 /// including one from CheckLicense, ends in a message box, and watches are still switched by the
 /// current flags afterwards.
 /// </summary>
 public static void Save(){ Lock();
 try {
 StreamWriter writer=null;
 try {
 string directory=Path.GetDirectoryName(settingsPath);
 if(!Directory.Exists(directory)){
 Directory.CreateDirectory(directory);
 }
 writer=new StreamWriter(settingsPath);
 var settings=new _Settings();
 settings.key=LicenseKey;
 settings.isFirstRun=false;
 settings.isEnabled=IsEnabled;
 settings.showRawPointers=ShowRawPointers;
 settings.done086Upgrade=Done086Upgrade;
 settings.done095Upgrade=Done095Upgrade;
 settings.maxWidth=MaxWidth;
 settings.limitDecimals=LimitDecimals;
 settings.limitDecimalsTo=LimitDecimalsTo;
 settings.hoverPopups=HoverPopups;
 // Flattens the scope-to-identifier map into one list. Load rebuilds the map from each popup's
 // scope and identifier.
 foreach(var scope in PinnedPopups){
 foreach(var popup in scope.Value){
 settings.pinnedPopups.Add(popup.Value);
 }
 }
 settings.substitutions=Substitutions;
 settings.accessors=Accessors;
 settings.formats=Formats;
 var serializer=new XmlSerializer(typeof(_Settings));
 serializer.Serialize(writer,settings);
 writer.Close();
 // Nulling the writer keeps the finally block from closing it a second time.
 writer=null;
 CheckLicense();
 }
 finally {
 if(writer!=null){
 writer.Close();
 }
 Unlock();
 }
 }
 catch(Exception exception){
 MessageBox.Show(exception.Message,Licensing.DecodeString("Pmd ta2JaZxlCZ 2Vi Z 14ZU FptXGE."));
 }
 if(IsEnabled&&!IsTrialExpired){
 IxreLixPackage.Instance.EnableWatches();
 }
 else {
 IxreLixPackage.Instance.DisableWatches();
 }
 }
 /// <summary>
 /// If the file cannot be opened with an IOException, every field keeps its current value, and the
 /// finally block still releases the mutex.
 /// </summary>
 public static void Load(){ Lock();
 try {
 StreamReader reader=null;
 try {
 try {
 reader=new StreamReader(settingsPath);
 }
 catch(IOException) {
 return;
 }
 var serializer=new XmlSerializer(typeof(_Settings));
 var settings=(_Settings)serializer.Deserialize(reader);
 reader.Close();
 reader=null;
 LicenseKey=settings.key.Replace(Licensing.DecodeString("Bg.."),"").Replace(Licensing.DecodeString("A w.."),Licensing.DecodeString("BgM."));
 IsFirstRun=settings.isFirstRun;
 IsEnabled=settings.isEnabled;
 ShowRawPointers=settings.showRawPointers;
 Done086Upgrade=settings.done086Upgrade;
 Done095Upgrade=settings.done095Upgrade;
 // Widths below 8 are raised, so a stored 5 loads as 8.
 MaxWidth=Math.Max(8,settings.maxWidth);
 LimitDecimals=settings.limitDecimals;
 LimitDecimalsTo=settings.limitDecimalsTo;
 HoverPopups=settings.hoverPopups;
 PinnedPopups.Clear();
 foreach(var popup in settings.pinnedPopups){
 if(!PinnedPopups.ContainsKey(popup.scope)){
 PinnedPopups[popup.scope]=new Dictionary<string,PinnedPopup>();
 }
 PinnedPopups[popup.scope][popup.identifier]=popup;
 }
 Substitutions=settings.substitutions;
 Accessors=settings.accessors;
 Formats=settings.formats;
 // This is captured before RebuildAccessors and RebuildFormats set both flags to true, so a
 // pending upgrade still leads to one Save at the end.
 var needsSave=!Done086Upgrade||!Done095Upgrade;
 // Only an exact 15 is changed to 20. Every other width stays as loaded.
 if (!Done095Upgrade && MaxWidth==15) {
 MaxWidth=20;
 }
 // These must run after both upgrade flags are loaded, because the upgrade helpers rewrite rows
 // only while their flag is false.
 RebuildAccessors();
 RebuildFormats();
 CheckLicense();
 if(needsSave){
 // Save takes the mutex again on the same thread, which is allowed because this thread already
 // owns it.
 Save();
 }
 }
 finally {
 if (reader!=null){
 reader.Close();
 }
 Unlock();
 }
 }
 catch(Exception exception){
 MessageBox.Show(exception.Message,Licensing.DecodeString("Pmdta2JaZxl CZ 2Vi Z14ZUFptXGE."));
 }
 }
 public static void ResetCounter() {
 Counter=0;
 }
 /// <summary>
 /// Only an actual change reaches the package. An expired trial keeps watches disabled even when
 /// enabling.
 /// </summary>
 public static void SetEnabled(bool isEnabled) {
 if (IsEnabled != isEnabled) {
 IsEnabled = isEnabled;
 if(isEnabled && !IsTrialExpired){
 IxreLixPackage.Instance.EnableWatches();
 }
 else{
 IxreLixPackage.Instance.DisableWatches();
 }
 }
 }
 /// <summary>
 /// Keeps rows whose cell count lies between length and length+optional inclusive. For example,
 /// length 1 with optional 2 keeps rows of 1 to 3 cells and drops empty rows. The row lists are
 /// shared with the source, so in-place edits change the source too.
 /// </summary>
 public static List<List<string>> FilterRows(List<List<string>> setting,int length,int optional) {
 var rows=new List<List<string>>();
 foreach (var row in setting) {
 if(row.Count>=length && row.Count<=length+optional){
 rows.Add(row);
 }
 }
 return rows;
 }
 public static void SetSubstitutions(List<List<string>> newSubstitutions) {
 Substitutions=newSubstitutions;
 IxreLixPackage.Instance.RefreshWatches();
 }
 public static void SetAccessors(List<List<string>> newAccessors) {
 Accessors=newAccessors;
 RebuildAccessors();
 IxreLixPackage.Instance.RefreshWatches();
 }
 /// <summary>
 /// Tries the full type name first. For a generic name such as List&lt;int&gt;, it retries with the
 /// part before '&lt;'. A name that starts with '&lt;' gives index 0 and skips that retry. The
 /// result is null when neither key exists.
 /// </summary>
 public static string GetAccessor(string type, string accessor) {
 string result;
 if (!AccessorLookup.TryGetValue(type+Licensing.DecodeString("Mw..")+accessor,out result)) {
 int genericStart=type.IndexOf('<');
 if (genericStart>0) {
 string baseType=type.Substring(0,genericStart);
 AccessorLookup.TryGetValue(baseType+Licensing.DecodeString("Mw..")+accessor,out result);
 }
 }
 return result;
 }
 public static bool IsAccessor(string accessor) {
 return AccessorNames.Contains(accessor);
 }
 private static void RebuildAccessors() {
 AccessorLookup.Clear();
 AccessorNames.Clear();
 // Only rows with exactly three cells count: type, accessor name and accessor text. The third cell
 // is upgraded in place, so the next Save persists it.
 foreach (var row in FilterRows(Accessors,3,0)) {
 row[2]=UpgradeAccessor(row[2]);
 AccessorLookup[row[0]+Licensing.DecodeString("M w..")+row[1]]=row[2];
 AccessorNames.Add(row[1]);
 }
 // After this, later rebuilds leave accessor text unchanged.
 Done095Upgrade=true;
 }
 public static void SetFormats(List<List<string>> newFormats) {
 Formats=newFormats;
 RebuildFormats();
 IxreLixPackage.Instance.RefreshWatches();
 }
 public static string GetFormat(string type, bool isFullValue) {
 string result;
 Dictionary<string, string> lookup=isFullValue ? FullFormats : ShortFormats;
 if (!lookup.TryGetValue(type, out result)) {
 int genericStart=type.IndexOf('<');
 if (genericStart>0) {
 string baseType=type.Substring(0,genericStart);
 lookup.TryGetValue(baseType,out result);
 }
 }
 return result;
 }
 private static void RebuildFormats() {
 ShortFormats.Clear();
 FullFormats.Clear();
 // Rows hold a type, an optional short format and an optional full format. A one-cell row gets an
 // empty short format appended in place. The full format is never upgraded.
 foreach (var row in FilterRows(Formats,1,2)) {
 // The type key has a decoded substring removed, so lookups through GetFormat match only names in
 // that reduced form.
 string type=row[0].Replace(Licensing.DecodeString("GQ.."),"");
 if (row.Count==1) {
 row.Add("");
 }
 else {
 row[1]=UpgradeFormat(row[1]);
 }
 ShortFormats[type]=row[1];
 if (row.Count>=3) {
 FullFormats[type]=row[2];
 }
 }
 Done086Upgrade=true;
 }
 /// <summary>
 /// Applies only while Done086Upgrade is false. The three regex rewrites run first and the two
 /// plain replacements after them, each step seeing the previous step's output.
 /// </summary>
 private static string UpgradeFormat(string format) {
 if (!Done086Upgrade) {
 format=oldFormatRegex1.Replace(format,Licensing.DecodeString("Ax0 qAg.."));
 format=oldFormatRegex2.Replace(format,Licensing.DecodeString("VXQ."));
 format=oldFormatRegex3.Replace(format,Licensing.DecodeString("V XY."));
 format=format.Replace(Licensing.DecodeString("Aw.."),Licensing.DecodeString("dA.."));
 format=format.Replace(Licensing.DecodeString("Ag.."),Licensing.DecodeString("dg.."));
 }
 return format;
 }
 /// <summary>
 /// Before the 095 upgrade, wraps the text in a decoded prefix and suffix unless it already
 /// contains the prefix.
 /// </summary>
 private static string UpgradeAccessor(string accessor) {
 if (!Done095Upgrade && accessor.IndexOf(Licensing.DecodeString("dA.."))==-1) {
 accessor=Licensing.DecodeString("dA..")+accessor+Licensing.DecodeString("dg..");
 }
 return accessor;
 }
 /// <summary>
 /// When update is true, the stored day count drops at most once per calendar day. When message is
 /// true, settings are reloaded and a reminder may be shown. A licensed state clears expiry and
 /// returns at once.
 /// </summary>
 public static void CheckTrial(bool update, bool message) {
 if (IsLicensed) {
 IsTrialExpired=false;
 return;
 }
 var now=DateTime.Now;
 if (registryValueName==null) {
 // Built once from its parts and cached for later calls.
 registryKey=registryKeyPart0 + registryKeyPart1 + registryKeyPart2 + registryKeyPart3 + registryKeyPart4 + registryKeyPart5 + registryKeyPart6 + registryKeyPart7 + registryKeyPart8 + registryKeyPart9;
 registryValueName=registryValuePart0 + registryValuePart1 + registryValuePart2 + registryValuePart3 + registryValuePart4 + registryValuePart5 + registryValuePart6 + registryValuePart7;
 }
 if (TrialDaysLeft==999) {
 // Without a stored value, this default gives 63328 / 1979 = 32 days, with the current ticks as
 // the last counted day.
 string defaultValue=63328.ToString()+Licensing.DecodeString("X w..")+now.Ticks;
 string stored=(string)(Registry.GetValue(registryKey, registryValueName, defaultValue));
 // A value that does not split into exactly two parts on 'f' is replaced by the same default. A
 // part that is not a number still throws on parse.
 string[] parts=stored.Split('f');
 if (parts.Length!=2) {
 parts=new string[] { 63328.ToString(), ""+now.Ticks };
 }
 TrialDaysLeft=int.Parse(parts[0])/1979;
 lastTrialDay=new DateTime(long.Parse(parts[1]));
 }
 if (update && TrialDaysLeft!=0) {
 // A count of 32 always decrements, so the first update drops it to 31 even on the same day.
 // Otherwise only a change of year or day of year counts. The count is stored multiplied by 1979,
 // so 31 is written as 61349.
 if (TrialDaysLeft==32 || now.Year!=lastTrialDay.Year || now.DayOfYear!=lastTrialDay.DayOfYear) {
 lastTrialDay=now;
 TrialDaysLeft--;
 string newValue=(TrialDaysLeft*1979).ToString()+Licensing.DecodeString("X w..")+lastTrialDay.Ticks;
 Registry.SetValue(registryKey, registryValueName, newValue);
 }
 }
 // Re-reads the settings file, so a license key saved there is honoured before expiry is set.
 if (message || TrialDaysLeft==0) {
 Load();
 if (IsLicensed) {
 IsTrialExpired=false;
 return;
 }
 }
 // The reminder shows one day fewer than the counter, and appears when that number is 10, 5, or 2
 // or less. For example, a counter of 6 shows 5 and triggers it.
 int daysShown=Math.Max(0,TrialDaysLeft-1);
 if (message) {
 if (daysShown==10 || daysShown==5 || daysShown<=2) {
 Helpers.ShowModal(new TrialReminder(TrialDaysLeft));
 }
 }
 IsTrialExpired=TrialDaysLeft==0;
 }
 private static void CheckLicense() {
 string name,number,error;
 if (Licensing.ValidateLicense(LicenseKey,out name,out number, out error)) {
 IsLicensed=true;
 LicenseDescription=Licensing.DecodeString("RWJ cXm dsXl0ZbWgZ")+name;
 LicenseNumber=number;
 }
 else {
 IsLicensed=false;
 LicenseDescription=Licensing.DecodeString("TWtiWm UZZWJcXmdsXhk hXGViX GQZbWgZ Xmd t XmsZZWJcXmdsXhlkXnIi");
 LicenseNumber=Licensing.DecodeString("I U1rYl plGW ViXF5nbF4i");
 }
 }
 /// <summary>
 /// WaitOne still acquires an abandoned mutex while throwing, so swallowing the exception leaves
 /// this thread as the owner.
 /// </summary>
 private static void Lock() {
 try {
 settingsMutex.WaitOne();
 }
 catch(AbandonedMutexException) {
 }
 }
 private static void Unlock() {
 settingsMutex.ReleaseMutex();
 }
 }
}
