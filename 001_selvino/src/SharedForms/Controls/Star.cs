/*
 * Holds one star's position and lit state with change notification, and turns a tap command from
 * the view into StarTappedEvent for the owning control to handle.
 */
using System;
using Prism.Mvvm;
using Xamarin.Forms;
using Prism.Commands;

namespace SharedForms.Controls
{
    public class Star: BindableBase
    {
        int sequenceId;
        bool isStarred;

        public event EventHandler<EventArgs> StarTappedEvent;

        public int SequenceId { get { return this.sequenceId;} 
                                       set { SetProperty(ref sequenceId, value); } }
        public bool IsStarred { get { return this.isStarred; } 
                                     set { SetProperty(ref isStarred, value); } }

        public DelegateCommand<Star> StarTappedCommand { get; set; }

        public Star(int sequenceId)
        {
            this.SequenceId = sequenceId;
            this.IsStarred = false;

            // The command's parameter, not this instance, is passed on as the event sender.
            StarTappedCommand = new DelegateCommand<Star>(StarTapped);
        }

        void StarTapped(Star star)
        {
            StarTappedEvent(star, EventArgs.Empty);
        }
    }
}
