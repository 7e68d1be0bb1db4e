/*
 * A plain list of Application objects with only an empty constructor added.
 */
using System.Collections.Generic;

namespace Melretro.SQLelements.Core.CommonLayer
{
    public class ApplicationCollection : List<Application>
    {
        #region Constructor

        public ApplicationCollection()
            : base()
        {
        }

        #endregion
    }
}
