// Replacement for the maker's library (Util.Cyan): the window-state flags shared with the main
// product (the main product writes them as the first byte of its window-state file; the chat
// window keeps its own). Written by H8 (chat) from the callers.
using System;

namespace Util.Cyan
{
    [Flags]
    public enum MainWindowStates : byte
    {
        Normal = 0,
        Minimized = 0x01,
        FullScreen = 0x02,
        Hide_Minimize = 0x04,
        Show_CurrentFocus = 0x08
    }
}
