/*
 * Holds a pinned popup's scope, identifier, user-entered flag, position and size as public fields
 * with no logic.
 */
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
}
