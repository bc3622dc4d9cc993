/*
 * Plain data holder for a device's name, numeric identifiers and memory regions; the constructor
 * makes Base, PNIO and Subnets non-null, and ProfinetType starts at 0.
 */
using System.Collections.Generic;

namespace AnybusConfig.Model
{
    public class Device
    {
        public string Name { get; set; }
        public uint Hardware { get; set; }
        public uint ID { get; set; }
        public uint CONF { get; set; }
        public Region Base { get; set; }
        public Region PNIO { get; set; }
        public List<Region> Subnets { get; set; }

        public Device()
        {
            Subnets = new List<Region>();
            Base = new Region();
            PNIO = new Region();
        }
        public int ProfinetType { get; set; } = 0;
    }

    /// <summary>
    /// An address paired with a size.
    /// </summary>
    public class Region
    {
        public uint Address { get; set; }
        public int Size { get; set; }
    }
}
