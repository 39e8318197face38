using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace LanmeRia.Core
{
    /// <summary>Whether the host's audio reaches a phone, on which route, and the phone's name.</summary>
    public sealed record HostLink(bool Connected, LinkRoute? Route, string PhoneName, bool AskingOwner)
    {
        public static readonly HostLink None = new(false, null, "", false);
    }

    /// <summary>Decides how devices are reached right now: the cable first, otherwise WiFi while a phone is talking.</summary>
    public static class LinkPolicy
    {
        /// <summary>The route a device is reached on, or none.</summary>
        public static LinkRoute? Route(bool cableConnected, bool receiving) =>
            cableConnected ? LinkRoute.Cable : receiving ? LinkRoute.WiFi : null;

        /// <summary>The host's link: connected or not, its route, and the phone's name.</summary>
        public static HostLink Decide(CableStatus cable, PairedPhone? talking)
        {
            // A non-empty name reported over the cable wins over the name of the talking phone.
            string name = cable.Connected && cable.PhoneName.Length > 0 ? cable.PhoneName : talking?.PhoneName ?? "";
            var route = Route(cable.Connected, talking != null);
            // The owner prompt comes from the cable and is passed through even when there is no
            // route.
            return new HostLink(route != null, route, name, cable.AskingOwner);
        }

        /// <summary>Which device each route reaches just now: the cable at most one, under the given phone id, and every
        /// other paired phone that is talking over WiFi.</summary>
        public static IReadOnlyList<DeviceLink> Links(CableStatus cable, string cablePhoneId, IReadOnlyList<PairedPhone> phones,
            IReadOnlyList<string> talking)
        {
            var links = new List<DeviceLink>();
            // The cable phone is listed once, on Cable, and is left out of the WiFi entries even
            // while it talks.
            var onCable = cable.Connected ? cablePhoneId : null;
            if (onCable != null)
            {
                // An empty cable name falls back to the paired phone's name, then to an empty
                // string.
                var name = cable.PhoneName.Length > 0 ? cable.PhoneName : phones.FirstOrDefault(p => p.PhoneId == onCable)?.PhoneName ?? "";
                links.Add(new DeviceLink(onCable, LinkRoute.Cable, name));
            }
            links.AddRange(phones.Where(p => p.PhoneId != onCable && talking.Contains(p.PhoneId)).Select(p => new DeviceLink(p.PhoneId, LinkRoute.WiFi, p.PhoneName)));
            return links;
        }
    }
}
