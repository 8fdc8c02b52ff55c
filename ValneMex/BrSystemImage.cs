/*
 * Copies a loaded template's description into read-only properties and formats them for logs. The
 * creation time is converted through Helpers.ParseUnixTime.
 */
using System;
using Bralara;

namespace ValneMex
{
    public class BrSystemImage
    {
        public DateTime CreationTime { get; private set; }
        public long GenerationCount { get; private set; }
        public string Location { get; private set; }
        public string Name { get; private set; }
        public string TemplateId { get; private set; }

        public BrSystemImage(ManageabilityLib.LoadedTemplateInfo data)
        {
            this.CreationTime = Helpers.ParseUnixTime(data.creationTime);
            this.GenerationCount = data.generationCount;
            this.Location = data.locationPath;
            this.Name = data.stage2Name;
            this.TemplateId = data.stage2Uuid;
        }

        /// <summary>
        /// base.ToString() yields the runtime type's full name, so the output reads
        /// ValneMex.BrSystemImage[CreationTime: ..., GenerationCount: ..., Location: ..., Name:
        /// ..., TemplateId: ...].
        /// </summary>
        public override string ToString()
        {
            string str = "[";
            str += "CreationTime: " + Helpers.DateTimeLogString(this.CreationTime);
            str += ", GenerationCount: " + this.GenerationCount;
            str += ", Location: " + this.Location;
            str += ", Name: " + this.Name;
            str += ", TemplateId: " + this.TemplateId;
            return base.ToString() + str + "]";
        }
    }
}
