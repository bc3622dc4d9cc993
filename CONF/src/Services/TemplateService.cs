/*
 * Hands out clones from template lists that are assigned from outside: a Command matched by the
 * unsigned_char_value of its first pxs entry, the first Node, or a topic matched by type. Each
 * lookup returns a clone of the first match, or null when nothing matches.
 */
namespace CONF.Services
{
    using System.Collections.Generic;

    public static class TemplateService
    {
        public static Command CreateCmdByFuncCode(int funcCode)
        {
            // Cmds and Topics must be assigned before lookup, because foreach over a null list
            // throws.
            foreach (Command cmd in Cmds)
            {
                if (funcCode == cmd.pxs[0].unsigned_char_value)
                {
                    return (Command) cmd.Clone();
                }
            }
            return null;
        }

        public static Node CreateNode()
        {
            // Only a null list gives null. An empty list makes nodes[0] throw.
            if (!ReferenceEquals(nodes, null))
            {
                return (Node) nodes[0].Clone();
            }
            return null;
        }

        public static topic CreateTopicByType(int type)
        {
            foreach (topic topic in Topics)
            {
                if (type == topic.type)
                {
                    return (topic) topic.Clone();
                }
            }
            return null;
        }

        public static IList<Command> Cmds { get; set; }

        public static IList<Node> nodes { get; set; }

        public static IList<topic> Topics { get; set; }
    }
}
