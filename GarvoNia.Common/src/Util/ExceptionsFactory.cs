using System;

namespace GarvoNia.Common.Util
{
	/// <summary>
	/// Some exceptions within our world get used between applications and services
	/// so they are consolidated here to guarantee the same definition
	/// </summary>
	public class ExceptionsFactory
	{
		/// <summary>
		/// There is an unresolved problem with the last data point.
		/// The service can choose to repeat the point, discard the point
		/// and continue (maxFERROR may not be satisfied) or Cancel
		/// </summary>
        public class DataPointException : Exception
        {
            /// <summary>
            /// All of these derive directly from Exception and not from each other. A catch for one
            /// type never catches another, so each must be caught by its own type or by Exception.
            /// Being nested, each is named through ExceptionsFactory.
            /// </summary>
            public DataPointException() { }
            public DataPointException(string message) : base(message) { }
        }

        /// <summary>
        /// Thrown by drivers if anything appears wrong with the execution state, etc.
        /// e.g. controller, chamber, etc.
        /// </summary>
        public class RunFailedException : Exception
		{
            /// <summary>
            /// RunAbortException is not a subtype of this, so a handler for failed runs does not
            /// catch aborts.
            /// </summary>
            public RunFailedException() { }
            public RunFailedException(string message) : base(message) { }
        }

		/// <summary>
		/// An ErrorHandler could decide to Abort, perhaps even in the case of RunFailedException
		/// </summary>
        public class RunAbortException : Exception
		{
            public RunAbortException() { }
            public RunAbortException(string message) : base(message) { }
        }

        /// <summary>
        /// Instability of the chamber or controller is not a RunFailedException and needs its own
        /// catch.
        /// </summary>
        public class ChamberUnstableException : Exception
        {
            public ChamberUnstableException() { }
            public ChamberUnstableException(string message) : base(message) { }
        }

        public class ControllerUnstableException : Exception
        {
            public ControllerUnstableException() { }
            public ControllerUnstableException(string message) : base(message) { }
        }

        public class InvalidRunNumberException : Exception
        {
            public InvalidRunNumberException() { }
            public InvalidRunNumberException(string message) : base(message) { }
        }

        /// <summary>
        /// Some drivers will reject the leak check mode (and instead only do one pressure)
        /// </summary>
        public class LeakCheckModeNotSupportedException : Exception
        {
            public LeakCheckModeNotSupportedException() { }
            public LeakCheckModeNotSupportedException(string message) : base(message) { }
        }

        public class NotAPressurePortException : Exception
        {
            public NotAPressurePortException() { }
            public NotAPressurePortException(string message) : base(message) { }
        }

        public class SkipSensorException : Exception
        {
            public SkipSensorException() { }
            public SkipSensorException(string message) : base(message) { }
        }
    }
}
