/*
 * Extends a management agent action, built from an existing one through the base constructor, with
 * confirm and cancel callbacks plus caption and text strings.
 */
using System;
using ValneMex;

namespace QuaraTec
{
    public class TrayAction : BrManagementAgentAction
    {
        public Action Confirm { get; set; }
        public Action Cancel { get; set; }
        public string Caption { get; set; }
        public string Text { get; set; }

        public TrayAction(BrManagementAgentAction action)
            : base(action)
        {
        }
    }
}
