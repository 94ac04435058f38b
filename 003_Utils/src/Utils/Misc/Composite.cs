using System;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// The composite artifacts on show (speaker arrays, ground stacks, their bandpasses), grouped by their
    /// CompositeGuid: an artifact read from a venue file joins the others of its composite.
    /// </summary>
    public static class Composite
    {
        private static readonly Dictionary<Guid, List<ICompositable>> _visible = new Dictionary<Guid, List<ICompositable>>();

        public static void RemoveFromVisibleComposites(ICompositable artifact)
        {
            List<ICompositable> members;
            if (_visible.TryGetValue(artifact.CompositeGuid, out members))
            {
                members.Remove(artifact);
                if (members.Count == 0)
                    _visible.Remove(artifact.CompositeGuid);
            }
        }

        public static class XmlHelper
        {
            /// <summary>
            /// Registers an artifact read from a file; the artifacts already shown with the same CompositeGuid take it in.
            /// </summary>
            public static void AddElement(ICompositable artifact)
            {
                List<ICompositable> members;
                if (!_visible.TryGetValue(artifact.CompositeGuid, out members))
                {
                    members = new List<ICompositable>();
                    _visible[artifact.CompositeGuid] = members;
                }
                if (members.Contains(artifact))
                    return;
                foreach (ICompositable member in members)
                    member.Add(artifact);
                members.Add(artifact);
            }
        }
    }
}
