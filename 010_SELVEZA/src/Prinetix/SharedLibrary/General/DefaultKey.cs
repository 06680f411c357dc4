/*
 * Identity key accessor: GetKey hands back the object it is given, unchanged, as its own key.
 */
using System;

namespace Prinetix.SharedLibrary.General
{
    public class DefaultKey : IKeyAccessor
    {

        public Object GetKey(Object x)
        {
            return x;
        }
    }
}
