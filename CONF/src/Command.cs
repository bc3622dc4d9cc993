/*
 * Represents one node instruction. It copies, serialises and parses itself by handing the work to
 * the CloneTo, WriteFields and ParseFields helpers. Parse picks the concrete instruction template
 * from the function-code byte before reading any fields.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace CONF
{
    /// <summary>
    /// 节点指令，pxs[0]为功能码
    /// </summary>
    public class Command : PxsObject, ICloneable
    {
        /// <summary>
        /// 父级节点
        /// </summary>
        [JsonIgnore]
        public Node Parent { get; set; }

        public object Clone()
        {
            return CloneTo(new Command());
        }

        /// <summary>
        /// 将指令的字段转为字节流
        /// </summary>
        public byte[] GetBytes()
        {
            return WriteFields(new MemoryStream());
        }

        /// <summary>
        /// 按offset处的功能码从模板创建指令并解析，无此功能码或数据不足时返回null
        /// </summary>
        public static Command Parse(byte[] data, ref int offset)
        {
            // The byte at offset is read before anything else, so offset must already lie inside
            // data. The same offset is then passed on by reference to ParseFields.
            return ParseFields(Services.TemplateService.CreateCmdByFuncCode(data[offset]), data, ref offset);
        }
    }
}
