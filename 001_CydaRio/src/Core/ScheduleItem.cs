/*
 * Holds one scheduled entry, its time, text and notified flag, plus two derived strings for
 * display.
 */
using System;

namespace CydaRio.Core
{
    public class ScheduleItem
    {
        public DateTime ScheduledTime { get; set; }
        public string Content { get; set; } = string.Empty;
        public bool IsNotified { get; set; }

        /// <summary>
        /// One of two fixed labels, chosen by IsNotified.
        /// </summary>
        public string StatusText => IsNotified ? "通知済" : "未通知";

        public string SingleLineContent
        {
            get
            {
                if (string.IsNullOrEmpty(Content)) return string.Empty;
                // Any line-break style splits the text; "Meeting\nRoom 3" yields "Meeting...", and
                // single-line text is returned unchanged.
                var lines = Content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                string firstLine = lines[0];
                return lines.Length > 1 ? firstLine + "..." : firstLine;
            }
        }
    }
}
