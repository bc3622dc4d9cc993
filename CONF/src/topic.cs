/*
 * Serializes a topic as one type byte followed by its fields. Parsing reads that byte, asks the
 * template service for an empty topic of that type, and fills its fields from the same buffer.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace CONF
{
    /// <summary>
    /// 协议(type 6)的主题
    /// </summary>
    public class topic : PxsObject, ICloneable
    {
        /// <summary>
        /// 父级协议
        /// </summary>
        [JsonIgnore]
        public Protocol Parent { get; set; }

        public object Clone()
        {
            return CloneTo(new topic());
        }

        /// <summary>
        /// 字节流：主题类型(1字节)，然后是各字段
        /// </summary>
        public byte[] GetBytes()
        {
            MemoryStream memory = new MemoryStream();
            // The cast keeps only the low 8 bits of type: 6 stays 6, while 300 would become 44.
            memory.WriteByte((byte)type);
            return WriteFields(memory);
        }

        /// <summary>
        /// 按主题类型从模板创建主题并解析，无此类型或数据不足时返回null
        /// </summary>
        public static topic Parse(byte[] data, ref int offset)
        {
            // offset++ moves past the type byte before the fields are read, even when no template
            // topic matches and null is returned.
            return ParseFields(Services.TemplateService.CreateTopicByType(data[offset++]), data, ref offset);
        }
    }
}
