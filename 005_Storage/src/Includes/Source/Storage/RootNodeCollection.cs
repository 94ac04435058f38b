/*
 * Supplies a NodeCollection whose Path getter always returns the shared constant
 * TeltaNexStrings.ROOT_WORKGROUP and adds no other behaviour.
 */
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    public class RootNodeCollection : NodeCollection
    {
        public RootNodeCollection() 
        { }

        public override string Path
        {
            get { return TeltaNexStrings.ROOT_WORKGROUP; }
        }
    }
}
