using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BrSecurityAlertInspector.Properties;
using ValneMex.Properties;

namespace BrSecurityAlertInspector
{
    /// <summary>
    ///     Security alert event.
    /// </summary>
    internal class Event
    {
        /// <summary>
        ///     Event timestamp.
        /// </summary>
        private long mTimestamp;

        /// <summary>
        ///     Default constructor.
        /// </summary>
        public Event()
        {
            // set default values
            Path = "";
            Title = "";
            RootNode = false;
            EventType = "";
            Icon = null;
            IconSmall = null;
            Gradient = null;
            // Timestamp is not set here, so an event without tstamp keeps 0 and empty time strings
            // instead of a formatted 1601 date.
            TimeShort = "";
            TimeFull = "";
            InEdges = 0;
            OutEdges = 0;
            X = 0;
            Y = 0;
            Md5 = "";
            Sha1 = "";
            Filesize = "";
        }

        /// <summary>
        ///     Event identifier.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        ///     Event timestamp.
        /// </summary>
        public long Timestamp
        {
            get { return mTimestamp; }
            set
            {
                mTimestamp = value;
                // The value is a Windows file time (100-nanosecond ticks since 1601 UTC), shown in
                // local time. Negative or too-large values make FromFileTimeUtc throw.
                var dateTime = DateTime.FromFileTimeUtc(mTimestamp).ToLocalTime();
                // Hour, minute and second only, with no date; 09:05:03 local time becomes
                // "09:05.03".
                TimeShort = string.Format("{0:00}:{1:00}.{2:00}", dateTime.Hour, dateTime.Minute, dateTime.Second);
                // Uses the current culture's date and time format.
                TimeFull = dateTime.ToString();
            }
        }

        /// <summary>
        ///     Event path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        ///     Event title.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        ///     Is this a root node?
        /// </summary>
        public bool RootNode { get; set; }

        /// <summary>
        ///     Event type.
        /// </summary>
        public string EventType { get; set; }

        /// <summary>
        ///     Event icon - resource path of the image.
        /// </summary>
        public string Icon { get; set; }

        /// <summary>
        ///     Small event icon - resource path of the image.
        /// </summary>
        public string IconSmall { get; set; }

        /// <summary>
        ///     Event gradient.
        /// </summary>
        public string Gradient { get; set; }

        /// <summary>
        ///     Event timestamp - short timestamp format.
        /// </summary>
        public string TimeShort { get; set; }

        /// <summary>
        ///     Event timestamp - full timestamp format.
        /// </summary>
        public string TimeFull { get; set; }

        /// <summary>
        ///     Number of incoming edges (edges pointing to this event).
        /// </summary>
        public int InEdges { get; set; }

        /// <summary>
        ///     Number of outgoing edges (edges to other events).
        /// </summary>
        public int OutEdges { get; set; }

        /// <summary>
        ///     X position in canvas.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        ///     Y position in canvas.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        ///     Event file's MD5 hash.
        /// </summary>
        public string Md5 { get; set; }

        /// <summary>
        ///     Event file's SHA1 hash.
        /// </summary>
        public string Sha1 { get; set; }

        /// <summary>
        ///     Event files size, in bytes.
        /// </summary>
        public string Filesize { get; set; }

        #region Loader

        /// <summary>
        ///     Load a list of events from an XML file.
        /// </summary>
        /// <param name="doc">
        ///     XML file.
        /// </param>
        /// <returns>
        ///     A list of events, ordered by event timestamp.
        /// </returns>
        public static List<Event> Load(XmlDocument doc)
        {
            // Picks up node elements at any depth; elements without an id are dropped.
            var nodes = doc.GetElementsByTagName("node");
            var events = new List<Event>();
            foreach (XmlNode node in nodes)
            {
                // sanity check
                if ((node == null) || (node.Attributes == null) || (node.Attributes["id"] == null))
                    continue;

                // create a new event
                var eventData = new Event {Id = node.Attributes["id"].Value};
                if (node.Attributes["tstamp"] != null)
                {
                    try
                    {
                        // A non-numeric or out-of-range tstamp makes long.Parse throw; the event
                        // then keeps timestamp 0 and sorts first.
                        eventData.Timestamp = long.Parse(node.Attributes["tstamp"].Value);
                    }
                    catch (Exception)
                    {
                        // nothing - timestamp stays the same
                    }
                }
                if (node.Attributes["PathStr"] != null)
                {
                    eventData.Path = node.Attributes["PathStr"].Value;
                }
                if (node.Attributes["NodeText"] != null)
                {
                    eventData.Title = node.Attributes["NodeText"].Value;
                }
                if (node.Attributes["RootNode"] != null)
                {
                    // Exact, case-sensitive match: only yes marks a root node.
                    eventData.RootNode = (node.Attributes["RootNode"].Value == "yes");
                }

                // get file hashes and file size
                foreach (XmlNode child in node.ChildNodes)
                {
                    // Only children named exactly Properties count; if there are several, later
                    // ones overwrite earlier values.
                    if ((child == null) || (child.Attributes == null) || (child.Name != "Properties"))
                        continue;

                    if (child.Attributes["fileSize"] != null)
                    {
                        // The attribute text is passed to the format unparsed, so the size appears
                        // as written in the file.
                        var size = string.Format(ValneMex.Properties.Resources.SizeBytes_Fmt, child.Attributes["fileSize"].Value);
                        eventData.Filesize =
                            string.Format("{0} {1}", BrSecurityAlertInspector.Properties.Resources.DetailFileSize,
                                size);
                    }
                    if (child.Attributes["MD5Hash"] != null)
                    {
                        // Md5 and Sha1 hold display strings, the localized label followed by the
                        // hash, not the bare hash.
                        eventData.Md5 = string.Format("{0} {1}",
                            BrSecurityAlertInspector.Properties.Resources.DetailChecksumMD5,
                            child.Attributes["MD5Hash"].Value);
                    }
                    if (child.Attributes["SHA1Hash"] != null)
                    {
                        eventData.Sha1 = string.Format("{0} {1}",
                            BrSecurityAlertInspector.Properties.Resources.DetailChecksumSHA1,
                            child.Attributes["SHA1Hash"].Value);
                    }
                }

                // process icon type
                if (node.Attributes["Icon"] != null)
                {
                    // EventType keeps the raw attribute, and both icon paths come from one base
                    // name. For example, proc gives SecProcess.png and SecProcessSmall.png.
                    // Without an Icon attribute, both stay null.
                    eventData.EventType = node.Attributes["Icon"].Value;
                    var icon = TypeToIcon(eventData.EventType);
                    eventData.Icon = icon + ".png";
                    eventData.IconSmall = icon + "Small.png";
                }

                // process event gradient
                if (node.Attributes["gradient"] != null)
                {
                    eventData.Gradient = node.Attributes["gradient"].Value;
                }

                // Every event with an id is kept. The final OrderBy is stable, so events with
                // equal timestamps, including all those left at 0, keep document order.
                events.Add(eventData);
            }

            // order events by time
            return events.OrderBy(node => node.Timestamp).ToList();
        }

        /// <summary>
        ///     Convert supplied type string to icon name.
        /// </summary>
        /// <param name="eventType">
        ///     Event type.
        /// </param>
        /// <returns>
        ///     Icon to match the provided type.
        /// </returns>
        private static string TypeToIcon(string eventType)
        {
            // setup base path
            var iconBase = "/BrSecurityAlertInspector;component/Images/";

            // Matching is case-sensitive; any unlisted or empty type falls through to the
            // file-system icon.
            switch (eventType)
            {
                    #region Behavioral event types

                case "file":
                    return iconBase + "SecFileSystem";
                case "proc":
                    return iconBase + "SecProcess";
                case "cmd":
                    return iconBase + "SecCMD";
                case "reg":
                    return iconBase + "SecRegistry";
                case "netacl":
                    return iconBase + "SecNetwork";
                case "dnsacl":
                    return iconBase + "SecDNS";
                case "intro":
                    return iconBase + "SecCPU";

                #endregion

                    #region User mode event sources

                // intro_cpu reuses the icon of intro, and intro_hd reuses that of file.
                case "intro_cpu":
                    return iconBase + "SecCPU";
                case "intro_hd":
                    return iconBase + "SecFileSystem";
                case "usrm_apiw":
                    return iconBase + "SecApiWarning";
                case "usrm_meminsp":
                    return iconBase + "SecMemoryInspection";
                case "usrm_privesc":
                    return iconBase + "SecPrivEscalation";

                    #endregion
            }

            // generic icon
            return iconBase + "SecFileSystem";
        }

        #endregion
    }
}
