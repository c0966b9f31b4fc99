// Stand-in for the maker's framework (FrameworkCore), which is not part of this project: the
// exception that Registry's privilege checks throw.
using System;

namespace Torritix.Obviria.FrameworkCore
{
    [Serializable]
    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(string message)
            : base(message)
        {
        }
    }
}
