/*
 * Exception whose message always goes through string.Format with the given arguments, so literal
 * braces in msg must be doubled. ToString returns the message alone.
 */
using System;

namespace SSOnChecker
{
    public class CheckerException : Exception
    {
        public CheckerException(string msg, params object[] obj)
            : base(string.Format(msg, obj))
        {
        }

        public override string ToString()
        {
            return this.Message;
        }
    }
}
