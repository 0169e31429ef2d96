/*
 * Exception for an error reply from the device. It keeps the property code and the error text
 * separately, while the base message joins them with a comma.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace DetectorControl
{
    public class SerialException : Exception
    {
        public string Property     { get; set; }
        public string ErrorMessage { get; set; }

        public SerialException(string property, string errorMessage) : base(property + ", " + errorMessage)
        {
            this.Property     = property;
            this.ErrorMessage = errorMessage;
        }
    }
}
