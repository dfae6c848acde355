/*
 * Event data for firmware update progress: which operation is running, its state, the percent
 * complete, the module number, the firmware version and a message. The two shorter constructors
 * chain to the full one and pass string.Empty for whatever they omit, so FirmwareVersion and
 * Message are null only when a caller passes null explicitly.
 */
using System;

namespace GarvoNia.Common
{
    public class FirmwareUpdateEventArgs : EventArgs
    {
        public enum FirmwareUpdateOperation
        {
            Erase,
            Save,
            Update,
            Verify,
            Reset,
            Disconnect
        }
        /// <summary>
        /// Failure comes in three values: Failed, FailedInvokeBSL and FailedResetBSL. A handler
        /// that checks only Failed will miss the other two. Resets are signalled separately by
        /// InProcessRequiresReset and NeedsReset.
        /// </summary>
        public enum FirmwareUpdateState
        {
            Starting,
            Start,
            InProcess,
            InProcessRequiresReset,
            NeedsReset,
            Finish,
            Success,
            Failed,
            FailedInvokeBSL,
            FailedResetBSL,
        }

        private FirmwareUpdateOperation _operation;
        private FirmwareUpdateState _state;
        private object _sender;
        /// <summary>
        /// Stored exactly as given; nothing here limits it to 0–100.
        /// </summary>
        private float _percentComplete;
        private int _moduleNumber;
        private string _firmwareVersion = string.Empty;
        private string _message;

        public FirmwareUpdateOperation Operation { get { return _operation; } }
        public FirmwareUpdateState State { get { return _state; } }
        public object Sender { get { return _sender; } }
        public float PercentComplete { get { return _percentComplete; } }
        public int ModuleNumber { get { return _moduleNumber; } }
        public string FirmwareVersion { get { return _firmwareVersion; } }
        public string Message { get { return _message; } }
        

        public FirmwareUpdateEventArgs(object sender, float percentComplete, int moduleNumber,
        FirmwareUpdateState state, FirmwareUpdateOperation operation, string firmwareVersion, string msg)
        {
            _operation = operation;
            _state = state;
            _sender = sender;
            _percentComplete = percentComplete;
            _moduleNumber = moduleNumber;
            _firmwareVersion = firmwareVersion;
            _message = msg;
        }

        public FirmwareUpdateEventArgs(object sender, float percentComplete, int moduleNumber,
        FirmwareUpdateState state, FirmwareUpdateOperation operation, string firmwareVersion)
            : this(sender, percentComplete, moduleNumber, state, operation, firmwareVersion, string.Empty)
        {
        }

        public FirmwareUpdateEventArgs(object sender, float percentComplete, int moduleNumber,
        FirmwareUpdateState state, FirmwareUpdateOperation operation)
            : this(sender, percentComplete, moduleNumber, state, operation, string.Empty, string.Empty)
        {
        }
    }
}
