/*
 * Carries one section change to the controller and its event handlers: the target Section, the
 * view model it acts on, an optional callback, and flag and text extras.
 */
using System;
using selvino.ViewModels;

namespace Shared.Forms
{
    public class SectionEventArgs : EventArgs
    {
        public Section Section { get; set; }
        public bool PickedMeetingPointFromMap { get; set; }
        public bool KeepPreviousSectionInMemory { get; set; }
        public RootPageViewModel Context { get; set; }
        public Action<object> Callback { get; set; }
        public string parameters { get; set; }
    }
}
