/*
 * Holds the header text, tooltip and tag of one grid column; the tag carries the property name to
 * sort by.
 */
namespace BellaLia
{
    public class ColumnDesc
    {
        public string Header { get; set; }
        public string Tag { get; set; }
        public string ToolTipContent { get; set; }

        public ColumnDesc(string tag, string header, string toolTipContent)
        {
            Header = header;
            Tag = tag;
            ToolTipContent = toolTipContent;
        }
    }
}
