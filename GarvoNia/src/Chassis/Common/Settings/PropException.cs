/*
 * Exceptions for the settings classes; each constructor builds either a free message or an
 * expected-versus-received type message, optionally ending with the property name.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings
{
    public class PropException : Exception
    {
        public PropException(string message) : base(message) { }
        public PropException(Type expectedType, Type actualType) :
            base(String.Format("Object of type {0} expected.  Received type of {1}", expectedType, actualType)) { }
        public PropException(Type expectedType, Type actualType, string name) :
            base(String.Format("Object of type {0} expected.  Received type of {1}  | name={2}", expectedType, actualType, name)) { }
    }

    /// <summary>
    /// Subtype raised by value validators, so callers can catch type-check failures apart from
    /// other PropException errors; its constructors pass straight through.
    /// </summary>
    public class PropValidatorException : PropException
    {
        public PropValidatorException(string message) : base(message) { }
        public PropValidatorException(Type expectedType, Type actualType) : base(expectedType, actualType) { }
        public PropValidatorException(Type expectedType, Type actualType, string name) : base(expectedType, actualType, name) { }
    }
}
