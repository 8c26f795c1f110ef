using System;
using System.Threading.Tasks;
using Shared.Forms;
using SharedForms.Events;

namespace selvino.Services
{
    /// <summary>
    /// The driver's check-in: a job that fetches the current instructions and publishes them.
    /// </summary>
    public class NorviriaCheckInService
    {
        public TimeSpan UpdateDriverInstructionsTime { get; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// When the check-in last ran (UTC).
        /// </summary>
        public DateTime CheckinLastRunDriverInstruction { get; private set; }

        /// <summary>
        /// Always returns true, so the job keeps running when a fetch fails.
        /// </summary>
        public async Task<bool> UpdateDriverInstructionsCheckin()
        {
            var instructions = await NorviRiaDispatchService.GetDriverInstructionAsync();
            CheckinLastRunDriverInstruction = DateTime.UtcNow;
            SharedApp.EventAggregator.GetEvent<DriverInstructionCheckinEvent>().Publish(instructions);
            return true;
        }
    }
}
