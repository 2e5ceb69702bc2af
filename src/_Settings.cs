/*
 * Holds settings as public fields that XmlSerializer reads and writes under a "root" element, with
 * field initializers supplying defaults for any element missing from the file.
 */
using System.Xml.Serialization;

namespace IxreLix {
    [XmlRoot("root")]
    public class _Settings {
        public string key = "";
        public bool isFirstRun = true;
        public bool isEnabled = true;
        public bool showRawPointers = false;
        public bool done086Upgrade = false;
        public bool done095Upgrade = false;
        public int maxWidth = 20;
        public bool limitDecimals = false;
        public int limitDecimalsTo = 4;
        /// <summary>
        /// Flat list of every pinned popup; Settings.Load regroups them by scope and identifier.
        /// </summary>
        public System.Collections.Generic.List<PinnedPopup> pinnedPopups = new System.Collections.Generic.List<PinnedPopup>();
        public bool hoverPopups = true;
        /// <summary>
        /// These three lists have no initializer, so each stays null when its element is absent
        /// from the XML; every inner list is one row of strings.
        /// </summary>
        public System.Collections.Generic.List<System.Collections.Generic.List<string>> substitutions;
        public System.Collections.Generic.List<System.Collections.Generic.List<string>> accessors;
        public System.Collections.Generic.List<System.Collections.Generic.List<string>> formats;
    }
}
