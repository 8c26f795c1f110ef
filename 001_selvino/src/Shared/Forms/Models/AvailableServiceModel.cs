/*
 * Pairs one service with the list of slots offered for it.
 */
using System.Collections.Generic;

namespace Shared.Forms.Models
{
    public class AvailableServiceModel
    {
        public ServiceModel Service { get; set; }
        public List<SlotModel> Slots { get; set; }
    }
}
