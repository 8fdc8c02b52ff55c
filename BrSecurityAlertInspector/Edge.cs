using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BrSecurityAlertInspector
{
    /// <summary>
    ///     Edge in an event graph.
    /// </summary>
    internal class Edge
    {
        /// <summary>
        ///     Default constructor.
        /// </summary>
        public Edge()
        {
            // Edges without isdirected or isdashed attributes keep these defaults: directed and
            // solid.
            From = "";
            To = "";
            IsDirected = true;
            IsDashed = false;
        }

        /// <summary>
        ///     A string identifying the event from which this edge is going.
        /// </summary>
        public string From { get; set; }

        /// <summary>
        ///     A string identifying the event to which this edge is going.
        /// </summary>
        public string To { get; set; }

        /// <summary>
        ///     Is the edge directed (with an arrow)?
        /// </summary>
        public bool IsDirected { get; set; }

        /// <summary>
        ///     Is the edge with the dashed line?
        /// </summary>
        public bool IsDashed { get; set; }


        #region Loader

        /// <summary>
        ///     Load a list of edges from an XML file.
        /// </summary>
        /// <param name="doc">
        ///     XML file.
        /// </param>
        /// <returns>
        ///     A list of edges.
        /// </returns>
        public static List<Edge> Load(XmlDocument doc)
        {
            // Matches edge elements at any depth, in document order; duplicate edges are kept.
            var nodes = doc.GetElementsByTagName("edge");
            var edges = new List<Edge>();
            // Elements lacking from or to are skipped silently instead of failing the load.
            foreach (XmlNode node in nodes)
            {
                // sanity check
                if ((node == null) || (node.Attributes == null) || (node.Attributes["from"] == null) ||
                    (node.Attributes["to"] == null))
                    continue;

                // create a new edge
                var edge = new Edge
                {
                    From = node.Attributes["from"].Value,
                    To = node.Attributes["to"].Value
                };
                if (node.Attributes["isdirected"] != null)
                {
                    // Case-insensitive; any value other than true, such as yes or 1, gives false.
                    // An absent attribute keeps the default.
                    edge.IsDirected = (node.Attributes["isdirected"].Value.ToLower() == "true");
                }
                if (node.Attributes["isdashed"] != null)
                {
                    // Same rule as isdirected: only true, in any case, sets the dashed style.
                    edge.IsDashed = (node.Attributes["isdashed"].Value.ToLower() == "true");
                }
                edges.Add(edge);
            }

            return edges;
        }

        #endregion
    }
}
