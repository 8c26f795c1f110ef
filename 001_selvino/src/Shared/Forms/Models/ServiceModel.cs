/*
 * An identifier and display name for one bookable service.
 */
using System;

namespace Shared.Forms.Models
{
    public class ServiceModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
