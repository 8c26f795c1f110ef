/*
 * Carries one route offer: names, logo URL, next departure time and a departure list that only
 * code in this assembly can assign.
 */
using System;
using System.Collections.Generic;

namespace Shared.Forms.Models
{
    public class MiritecOffer
    {
        public string RouteName { get; set; }

        public Guid RouteId { get; set; }


        public string StationName { get; set; }

        public string LogoUrl { get; set; }

        public DateTime NextDeparture { get; set; }

        public List<selvino.Services.PelvenixDepartures> Departures { get; internal set; }

    }
}
