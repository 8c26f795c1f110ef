using System;

namespace SharedForms.Models
{
    /// <summary>
    /// An order in the user's history ("orders/historyList").
    /// </summary>
    public class SelvinoOrder
    {
        public Guid Id { get; set; }
    }
}
