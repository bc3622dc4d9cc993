/*
 * Name and version text that ReadInfo parses from a 33-byte reply.
 */
using System;

namespace Communication.Network
{
    public class DeviceInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
