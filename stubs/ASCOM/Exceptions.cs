// Stand-in for the ASCOM Platform's driver exceptions: the ones the driver throws.
using System;

namespace ASCOM
{
    /// <summary>
    /// Base of every error a driver reports to its client.
    /// </summary>
    public class DriverException : Exception
    {
        public DriverException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The call needs a connected device.
    /// </summary>
    public class NotConnectedException : DriverException
    {
        public NotConnectedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A value outside the range the driver accepts.
    /// </summary>
    public class InvalidValueException : DriverException
    {
        public InvalidValueException(string propertyOrMethod, string value, string range)
            : base(propertyOrMethod + " = " + value + " is outside " + range)
        {
        }
    }

    /// <summary>
    /// An Action the driver does not offer.
    /// </summary>
    public class ActionNotImplementedException : DriverException
    {
        public ActionNotImplementedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A method the driver does not offer.
    /// </summary>
    public class MethodNotImplementedException : DriverException
    {
        public MethodNotImplementedException(string method) : base(method + " is not implemented")
        {
        }
    }
}
