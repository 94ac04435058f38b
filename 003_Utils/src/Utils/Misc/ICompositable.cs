using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace TELTANEX.VALRIBEX.Utils
{
    public interface ICompositable
    {
        /// <summary>
        /// Add a compositable artifact to this artifact, 'this' artifact will not check for duplicates, nor will it add an artifact that has no properties.
        /// </summary>
        /// <param name="addTo"></param>
        void Add(ICompositable addTo);

        /// <summary>
        /// Returns all of the ICompositable members of this shared artifact.
        /// </summary>
        /// <returns></returns>
        IEnumerable<ICompositable> GetItems();

        /// <summary>
        /// Lock / unlock the artifact, so that the code can turn on and off the ability to update properties on a given artifact.
        /// </summary>
        [Browsable(false)]
        bool IsLocked
        {
            get;
        }

        /// <summary>
        /// Returns the guid that is associated with the composite artifact.
        /// </summary>
        [Browsable(false)]
        Guid CompositeGuid
        {
            get;
        }
    }
}
