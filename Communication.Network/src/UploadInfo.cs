/*
 * One ID/Size pair parsed from the UploadInfo reply, each big-endian.
 */
namespace Communication.Network
{
    public class UploadInfo
    {
        public ushort ID { get; set; }
        public ushort Size { get; set; }
    }
}
