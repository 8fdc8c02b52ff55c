/*
 * Writes an alert file with a fixed header and the nodes and edges each test supplies. It loads
 * the file into an XmlDocument and checks what Event.Load and Edge.Load extract from it. The first
 * test covers event order, root flags, icon mapping, gradients, file details and edge flags. The
 * second checks which malformed nodes and edges are dropped and which are kept with defaults. Each
 * test instance gets its own temporary file, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using BrSecurityAlertInspector;
using Xunit;

namespace Tests
{
    // SecurityFile (the ucVM* header) holds a WPF Brush and reads through the device service, so it does not
    // load under Mono; the test reads the file's XML as SecurityFile.GetXmlDocument does and goes on from there.
    public class AlertInspectorTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in the name gives each test instance its own file, because xUnit builds a
        /// new instance for every test.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "alert-" + Guid.NewGuid().ToString("N") + ".xevts");

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// The header elements are always written before the body, so every loaded document has the
        /// same timestamp, severity, app type, alert, URL and description, and only the nodes and
        /// edges vary.
        /// </summary>
        private XmlDocument Write(string body)
        {
            File.WriteAllText(file,
                "<events><ucVMTimeStamp value=\"131000000000000000\"/><ucVMSeverity str=\"High\"/>" +
                "<ucVMAppType str=\"IE\"/><ucVMAlert str=\"Malware detected\"/>" +
                "<ucVMRemoteURL str=\"http://bad.example/\"/><ucvmAlertDesc>A page dropped a file.</ucvmAlertDesc>" +
                body + "</events>");
            // With XmlResolver set to null, the document does not fetch external entities or DTDs
            // while loading.
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(new MemoryStream(File.ReadAllBytes(file)));
            return doc;
        }

        [Fact]
        public void EventsAndEdgesOfAnAlertFileGiveKindsTreeAndDetails()
        {
            // The nodes are written in id order 3, 1, 2 and their tstamps rise with the id. The
            // expected order 1, 2, 3 shows that Load sorts them, but this data cannot show whether
            // it sorts by id or by timestamp.
            var doc = Write(
                "<node id=\"3\" tstamp=\"131000000300000000\" Icon=\"usrm_privesc\" NodeText=\"Escalated\" PathStr=\"C:\\x\\evil.exe\"/>" +
                "<node id=\"1\" tstamp=\"131000000100000000\" Icon=\"proc\" RootNode=\"yes\" NodeText=\"Invoked\" gradient=\"#fff/#eee\"/>" +
                "<node id=\"2\" tstamp=\"131000000200000000\" Icon=\"odd\" NodeText=\"Dropped\" PathStr=\"C:\\x\\evil.exe\">" +
                "<Properties fileSize=\"1234\" MD5Hash=\"d41d8cd9\" SHA1Hash=\"da39a3ee\"/></node>" +
                "<edge from=\"1\" to=\"2\"/><edge from=\"2\" to=\"3\" isdirected=\"False\" isdashed=\"TRUE\"/>");

            var events = Event.Load(doc);
            var edges = Edge.Load(doc);

            Assert.Equal(new[] { "1", "2", "3" }, events.Select(e => e.Id));
            Assert.Equal(new[] { true, false, false }, events.Select(e => e.RootNode));
            // EventType keeps the raw Icon attribute, even the unrecognised "odd", while Icon maps
            // it to an image, and "odd" maps to SecFileSystem.png.
            Assert.Equal(new[] { "proc", "odd", "usrm_privesc" }, events.Select(e => e.EventType));
            Assert.Equal(new[] { "SecProcess.png", "SecFileSystem.png", "SecPrivEscalation.png" },
                events.Select(e => e.Icon.Replace("/BrSecurityAlertInspector;component/Images/", "")));
            Assert.Equal("/BrSecurityAlertInspector;component/Images/SecPrivEscalationSmall.png", events[2].IconSmall);
            Assert.Equal("#fff/#eee", events[0].Gradient);

            // details, as shown and as split by the CSV export (value after the label)
            Assert.StartsWith("File size: 1234", events[1].Filesize);
            Assert.Equal("MD5 d41d8cd9", events[1].Md5);
            Assert.Equal("SHA1 da39a3ee", events[1].Sha1);
            // Node 1 has no Properties element, so its hash text is an empty string rather than
            // null.
            Assert.Equal("", events[0].Md5);

            Assert.Equal(new[] { "1>2", "2>3" }, edges.Select(e => e.From + ">" + e.To));
            // The first edge has no isdirected attribute and still counts as directed. The values
            // "False" and "TRUE" on the second edge show that both flags are read without regard
            // to case.
            Assert.Equal(new[] { true, false }, edges.Select(e => e.IsDirected));
            Assert.Equal(new[] { false, true }, edges.Select(e => e.IsDashed));
        }

        [Fact]
        public void NodesAndEdgesMissingARequiredAttributeAreLeftOut()
        {
            // The first node has no id and the second has the unparsable tstamp "soon". Two of the
            // edges each lack one end.
            var doc = Write(
                "<node tstamp=\"131000000100000000\" Icon=\"file\"/><node id=\"7\" tstamp=\"soon\" Icon=\"reg\"/>" +
                "<edge from=\"7\"/><edge to=\"7\"/><edge from=\"7\" to=\"8\"/>");

            var events = Event.Load(doc);

            // The node without an id is dropped, while the node with an unparsable timestamp is
            // kept with Timestamp 0.
            Assert.Equal("7", Assert.Single(events).Id);
            Assert.Equal(0, events[0].Timestamp);
            // Only the edge with both ends survives, even though its target 8 names no loaded
            // node.
            Assert.Equal("8", Assert.Single(Edge.Load(doc)).To);
        }
    }
}
