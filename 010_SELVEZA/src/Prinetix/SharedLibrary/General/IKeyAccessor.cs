using System;

namespace Prinetix.SharedLibrary.General
{
    /// <summary>
    /// Gives the key under which an object is kept.
    /// </summary>
    public interface IKeyAccessor
    {
        Object GetKey(Object x);
    }
}
