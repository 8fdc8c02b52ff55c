/*
 * Keeps a caller-owned list of SecurityFile records in step with the scrambled XML event files
 * (*.xevts) under a folder. Reload scans the folder and drops files that have a matching
 * "-info.xevts" companion. It also drops entries whose file is gone and reloads entries whose
 * last-write time changed. Load parses one file through GetXmlDocument and the attribute helpers,
 * and the private constructor turns the raw strings into sort keys, a local display time and image
 * paths. A static set of failed paths is shared by every Reload call, so each failing file is
 * logged only the first time it fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Media;
using System.Xml;
using Bralara;
using ValneMex;

namespace ElbeNix
{
    public class SecurityFile
    {
        public const string kSeverityUnknown = "Unknown";
        public const string kSeverityInfo = "Info";
        public const string kSeverityLow = "Low";
        public const string kSeverityMedium = "Medium";
        public const string kSeverityHigh = "High";
        public const string kTimeSortName = "TimeSort";
        public const string kSeveritySortName = "SeveritySort";
        public const string kResponseSortName = "Response";
        public const string kAlertSortName = "AlertDisplay";
        public const string kActionSetSortName = "ActionSet";
        /// <summary>
        /// Cached brush for SeverityBulletColor; it stays null for "Unknown" and for any severity
        /// the switch does not list.
        /// </summary>
        private Brush mSeverityBulletColor;
        /// <summary>
        /// Set after the first read of SeverityBulletColor, so the brush is worked out once and
        /// later changes to SeverityDisplay do not change it.
        /// </summary>
        private bool mGotSeverityBullet;
        private const string kStrAttribute = "str";
        private const string kValueAttribute = "value";
        /// <summary>
        /// GetElementsByTagName matches element names case-sensitively, so each of these tags must
        /// match the file's spelling exactly.
        /// </summary>
        private const string kTimeStampTag = "ucVMTimeStamp";
        private const string kSeverityTag = "ucVMSeverity";
        private const string kAppTypeTag = "ucVMAppType";
        private const string kAlertTag = "ucVMAlert";
        private const string kDocFilePathTag = "ucVMDocFilePath";
        private const string kRemoteUrlTag = "ucVMRemoteURL";
        private const string kResponseTag = "ucVMResponse";
        private const string kActionSetTag = "ucVMActionSet";
        private const string kAlertDescTag = "ucvmAlertDesc";
        private const string kExeNameTag = "ucVMExeName";

        public string TimeDisplay { get; set; }
        /// <summary>
        /// Holds the raw timestamp as Windows file-time ticks, since the constructor converts it
        /// with DateTime.FromFileTimeUtc.
        /// </summary>
        public long TimeSort { get; set; }
        /// <summary>
        /// Ranges from 0 to 5 in order of rising severity, with 0 for unrecognised text, so sorting
        /// on it puts High last when ascending.
        /// </summary>
        public int SeveritySort { get; set; }
        
        public Brush SeverityBulletColor 
        { 
            get
            {
                if (!mGotSeverityBullet)
                {
                    // Matches the exact, case-sensitive severity text, for example "Medium" gives
                    // the orange brush, while "medium" gives null.
                    switch (SeverityDisplay)
                    {
                        case kSeverityInfo:
                            mSeverityBulletColor = Helpers.BrushFromHexRGB("#828591");
                            break;
                        case kSeverityLow:
                            mSeverityBulletColor = Helpers.BrushFromHexRGB("#d2d3d6");
                            break;
                        case kSeverityMedium:
                            mSeverityBulletColor = Helpers.BrushFromHexRGB("#f08805");
                            break;
                        case kSeverityHigh:
                            mSeverityBulletColor = Helpers.BrushFromHexRGB("#e74127");
                            break;
                    }
                    mGotSeverityBullet = true;
                }
                return mSeverityBulletColor;
            }
        }
        
        public string SeverityDisplay { get; set; }
        public string AlertDisplay { get; set; }
        public string AlertImageSource { get; set; }
        public string AlertImageSourceLarge { get; set; }
        public string AlertDescription { get; set; }
        public string Response { get; set; }
        public string ActionSet { get; set; }
        public string Id { get; set; }
        public DateTime FileTime { get; set; }
        public string AlertType { get; set; }
        public string DocFilePath { get; set; }
        public string ExeFilePath { get; set; }
        public List<string> Urls { get; set; }

        /// <summary>
        /// Changes fileInfoList in place and returns true if any entry was added, removed or
        /// replaced. A null, empty or missing path leaves no files, so every existing entry is
        /// removed.
        /// </summary>
        public static bool Reload(string path, ref List<SecurityFile> fileInfoList)
        {
            List<string> allFiles = new List<string>();

            // build the list of all active sec files that exist
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                allFiles.AddRange(Directory.GetFiles(path, "*.xevts", SearchOption.AllDirectories));
            }

            bool changed = false;

            //remove xevts files that have corresponding remove-info.xevts
            for (int i = allFiles.Count - 1; i >= 0; --i)
            {
                string eventFile = allFiles[i];
                if (eventFile.EndsWith("-info.xevts"))
                {
                    string filePath = eventFile.Replace("-info.xevts", ".xevts");
                    if (allFiles.Contains(filePath))
                    {
                        changed = true;
                        // FirstOrDefault yields null when the superseded file was never loaded,
                        // and Remove then just finds nothing.
                        fileInfoList.Remove(fileInfoList.FirstOrDefault(f => f.Id.Equals(filePath)));
                        allFiles.Remove(filePath);
                    }
                }
            }

            // remove any entries in the fileInfoList that we no longer have sec files for
            for (int f = fileInfoList.Count - 1; f >= 0; --f)
            {
                // Also removes entries for files dropped by the companion step above, since those
                // are no longer in allFiles.
                if (!allFiles.Contains(fileInfoList[f].Id))
                {
                    changed = true;
                    fileInfoList.RemoveAt(f);
                }
            }

            // read the info out of all sec files that are new or changed
            foreach (string filePath in allFiles)
            {
                bool foundEntry = false;

                // Each Id is the full path returned by Directory.GetFiles, so this exact string
                // compare is how a file is matched to its entry.
                foreach (SecurityFile f in fileInfoList)
                {
                    if (f.Id == filePath)
                    {
                        // this file is already in the list, check the modify time to see if it needs refreshing
                        DateTime fileTime = File.GetLastWriteTimeUtc(filePath);
                        // FileTime was stored from the same UTC call in Load, so any rewrite of
                        // the file makes them differ.
                        if (f.FileTime != fileTime)
                        {
                            // The stale entry is removed here and a fresh one is loaded below,
                            // because foundEntry stays false.
                            fileInfoList.Remove(f);
                            changed = true;
                        }
                        else
                        {
                            foundEntry = true;
                        }

                        // Leaving the foreach right after Remove keeps the enumerator from being
                        // advanced over a modified list, which would throw.
                        break;
                    }
                }

                if (!foundEntry)
                {
                    try
                    {
                        // Load throws on unreadable XML, a missing required attribute or a
                        // non-numeric timestamp. A failed file then has no entry and is retried on
                        // every later Reload.
                        fileInfoList.Add(Load(filePath));
                        changed = true;
                    }
                    catch (Exception ex)
                    {
                        if (!mLoadFailures.Contains(filePath))
                        {
                            Utils.LogMsg("Failed to load " + filePath + "\n" + ex);
                            mLoadFailures.Add(filePath);
                        }
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Reads the attribute from the first matching element only and throws if the element or
        /// attribute is missing, which makes Load fail for that file.
        /// </summary>
        private static string GetRequiredAttribute(XmlDocument doc, string elementName, string attributeName)
        {
            XmlNodeList elements = doc.GetElementsByTagName(elementName);
            if (elements.Count == 0)
            {
                throw (new Exception(String.Format("Unable to find attributes on element {0}", elementName)));
            }

            XmlAttribute attr = elements[0].Attributes[attributeName];
            if (attr == null)
            {
                throw (new Exception(String.Format("Unable to find attribute {0} on element {1}", attributeName, elementName)));
            }

            return attr.Value;
        }

        /// <summary>
        /// Same lookup as GetRequiredAttribute, but it returns defaultValue instead of throwing.
        /// </summary>
        private static string GetOptionalAttribute(XmlDocument doc, string elementName, string attributeName, string defaultValue)
        {
            XmlNodeList elements = doc.GetElementsByTagName(elementName);
            if (elements.Count == 0)
            {
                return defaultValue;
            }

            XmlAttribute attr = elements[0].Attributes[attributeName];
            if (attr == null)
            {
                return defaultValue;
            }

            return attr.Value;
        }

        /// <summary>
        /// Collects the attribute from every matching element in document order, skipping elements
        /// where it is missing or empty, so the result can be an empty list but never null.
        /// </summary>
        private static List<string> GetAttributeFromElements(XmlDocument doc, string elementName, string attributeName)
        {
            List<string> list = new List<string>();

            foreach (XmlNode element in doc.GetElementsByTagName(elementName))
            {
                XmlAttribute attr = element.Attributes[attributeName];
                if (null != attr)
                {
                    string value = attr.Value;
                    if (!String.IsNullOrEmpty(value))
                    {
                        list.Add(value);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the InnerText of the first matching element, which can be empty when the element
        /// exists without text.
        /// </summary>
        private static string GetNodeValue(XmlDocument doc, string elementName, string defaultValue)
        {
            XmlNodeList nl = doc.GetElementsByTagName(elementName);
            if (nl.Count == 0)
            {
                return defaultValue;
            }

            return nl[0].InnerText;
        }

        public static XmlDocument GetXmlDocument(string file)
        {
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the parser from fetching external DTDs or entities while
            // loading.
            doc.XmlResolver = null;
            // The bytes come from CppLibs.ReadScrambledFile rather than a direct file read, and
            // are parsed as XML from memory.
            MemoryStream ms = new MemoryStream(CppLibs.ReadScrambledFile(file));
            doc.Load(ms);
            return doc;
        }

        /// <summary>
        /// Timestamp, severity, app type and alert text are required, while the rest fall back to
        /// defaults such as "Isolated" for response and "Continued" for action set.
        /// </summary>
        public static SecurityFile Load(string file)
        {
            XmlDocument doc = GetXmlDocument(file);

            string timeStampVal = GetRequiredAttribute(doc, kTimeStampTag, kValueAttribute);
            string severityVal = GetRequiredAttribute(doc, kSeverityTag, kStrAttribute);
            string appTypeVal = GetRequiredAttribute(doc, kAppTypeTag, kStrAttribute);
            string alertVal = GetRequiredAttribute(doc, kAlertTag, kStrAttribute);

            //iterate each event for Urls
            List<string> urlList = GetAttributeFromElements(doc, kRemoteUrlTag, kStrAttribute);

            string docFilePath = GetOptionalAttribute(doc, kDocFilePathTag, kStrAttribute, "");

            string exeName = GetOptionalAttribute(doc, kExeNameTag, kStrAttribute, "");

            string responseVal = GetOptionalAttribute(doc, kResponseTag, kStrAttribute, "Isolated");

            string actionSetVal = GetOptionalAttribute(doc, kActionSetTag, kStrAttribute, "Continued");

            string description = GetNodeValue(doc, kAlertDescTag, "");

            // The stored write time is read after parsing, and Reload compares against it to
            // detect a rewritten file.
            return new SecurityFile(file, File.GetLastWriteTimeUtc(file), timeStampVal, severityVal, appTypeVal, alertVal,
                                    description, actionSetVal, responseVal, docFilePath, exeName, urlList);
        }

        private SecurityFile(string id, DateTime filetime, string timestamp, string severity, string alertType,
                                string alertText, string alertDesc, string actionSet, string response, string docFilePath, string exeName, 
                                List<string> urls)
        {
            Id = id;
            FileTime = filetime;
            DocFilePath = docFilePath;
            ExeFilePath = exeName;
            Urls = urls;

            // Throws FormatException for non-numeric text, and the exception leaves through Load
            // to the catch in Reload.
            TimeSort = long.Parse(timestamp);

            string strIcon;
            // FromFileTimeUtc throws for negative tick counts, and the result is converted to
            // local time so the display matches the user's clock.
            DateTime localTime = DateTime.FromFileTimeUtc(TimeSort);
            localTime = localTime.ToLocalTime();
            // ToString with no format uses the current culture, so TimeDisplay is for showing only
            // and TimeSort is the sort key.
            TimeDisplay = localTime.ToString();

            SeverityDisplay = severity;
            switch (severity)
            {
                case kSeverityUnknown:
                    SeveritySort = 1;
                    break;
                case kSeverityInfo:
                    SeveritySort = 2;
                    break;
                case kSeverityLow:
                    SeveritySort = 3;
                    break;
                case kSeverityMedium:
                    SeveritySort = 4;
                    break;
                case kSeverityHigh:
                    SeveritySort = 5;
                    break;
                // Unrecognised severity text sorts below "Unknown", since it gets 0 and "Unknown"
                // gets 1.
                default:
                    SeveritySort = 0;
                    break;
            }

            AlertType = alertType;
            AlertDisplay = alertText;
            AlertDescription = alertDesc;
            strIcon = AlertTypeToIcon(alertType);

            // With alertType "PDF" these become "/ElbeNix;component/Images/SecAcrobatSmall.png"
            // and ".../SecAcrobat.png", resource paths inside the ElbeNix assembly.
            AlertImageSource = "/ElbeNix;component/Images/" + strIcon + "Small.png";
            AlertImageSourceLarge = "/ElbeNix;component/Images/" + strIcon + ".png";
            ActionSet = actionSet;
            Response = response;
        }

        private static string AlertTypeToIcon(string type)
        {
            // Matching is exact and case-sensitive, so "MSMEDIAPlYR" only matches that spelling.
            // Any other value, including null, falls through to "SecFileSystem".
            switch (type)
            {
                case "IE":
                    return "SecBrowserIE";
                case "CHROME":
                    return "SecBrowserChrome";
                case "PDF":
                    return "SecAcrobat";
                case "MSWORD":
                    return "SecWord";
                case "MSEXCEL":
                    return "SecExcel";
                case "MSPOWERPNT":
                    return "SecPowerpoint";
                case "MSMEDIAPlYR":
                    return "SecWMP";
                case "APPLEQT":
                    return "SecQuickTime";
                case "MSPHOTOVWR":
                    return "SecPhotoViewer";
                case "FIREFOX":
                    return "SecBrowserFirefox";
                default:
                    return "SecFileSystem";
            }
        }

        /// <summary>
        /// Shared by all Reload calls, and entries are only added here, so a file that keeps
        /// failing is logged once while its load is still retried each time.
        /// </summary>
        private static HashSet<string> mLoadFailures = new HashSet<string>();
    }
}
