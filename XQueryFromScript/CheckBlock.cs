/*
 * A node of the check-block tree: ID, name, nested blocks and checks, both lists created empty for
 * appending.
 */
using System.Collections.Generic;

namespace XQueryFromScript
{
    public class CheckBlock
    {
        public string ID;
        public string Name;
        public List<CheckBlock> CheckBlocks;
        public List<Check> Checks;

        public CheckBlock()
        {
            CheckBlocks = new List<CheckBlock>();
            Checks = new List<Check>();
        }
    }
}
