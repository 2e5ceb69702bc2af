using System.Collections.Generic;

namespace IxreLix {
    public class PinnedPopup {
        public PinnedPopup() { }
        public string scope;
        public string identifier;
        public bool isUserEntered;
        public int x;
        public int y;
        public int width;
        public int height;
    }
    /// <summary>
    /// limitDecimals and limitDecimalsTo are the defaults Parse uses when an atom has no precision
    /// suffix. An atom suffix overrides both.
    /// </summary>
    public class _Settings {
        public string key = "";
        public bool isFirstRun = true;
        public bool isEnabled = false;

        public int maxWidth = 20;
        public bool showRawPointers = false;
        public bool hoverPopups = true;
        public List<PinnedPopup> pinnedPopups = new List<PinnedPopup>();
        public List<List<string>> substitutions = new List<List<string>>();
        public List<List<string>> accessors = new List<List<string>>();
        public List<List<string>> formats = new List<List<string>>();

        public bool limitDecimals = false;
        public int limitDecimalsTo = 4;
        /// <summary>
        /// Both upgrade flags start false, so a settings object that has just been created counts
        /// as not yet upgraded.
        /// </summary>
        public bool done086Upgrade;
        public bool done095Upgrade;
    }
}
