/*
 * Maps nonzero native result codes to named errors and to an exception that carries one; for
 * example, code 4 yields a message naming ConnectionBroken.
 */
using System;


namespace welveLio.Net
{
    public enum AutomationError
    {
        GeneralError     = 1,
        InvalidParameter = 2,
        OutOfMemory      = 3,
        ConnectionBroken = 4,
        CannotStartApp   = 5,
        CannotConnect    = 6,
        InvalidData      = 7,
    }


    public class AutomationException : Exception
    {
        readonly AutomationError error;


        public AutomationException(AutomationError error) : base(string.Format("welveLio call failed with error '{0}'.", error))
        {
            this.error = error;
        }


        public AutomationError Error => error;
    }
}
