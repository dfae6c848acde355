/*
 * Rounds out the XP2i chassis with its identity, display properties and EE editing. Calls this
 * gauge can't serve throw NotSupportedException. EE edits go through WriteModuleEE into
 * _eeChanged, and ClearChanges discards them. WriteChanges sends each byte that differs from
 * _eeGauge as a "!W/E" command, trying each up to three times, then makes _eeGauge match.
 */
#region using
using System;
using System.Diagnostics;
using GarvoNia.Common;
using GarvoNia.Common.Communication;
using System.IO.Ports;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Util;
using System.Drawing;
using static GarvoNia.Common.Unit;
using GarvoNia.Chassis;
#endregion
namespace GarvoNia.Chassis
{
    public partial class ChassisXP2i : ChassisBase
    {
        #region overidde
        public override ProductIDs ProductID
        {
            get
            {
                return ProductIDs.XP2I;
            }
        }

        public override void SyncTime()
        {
            throw new System.NotSupportedException();
        }
        #endregion

        #region intervace rerouted NotImplementedException
        /// <summary>
        /// These four internal overrides throw for every input, so callers of the shared chassis
        /// interface can't route module block transfers to an XP2i.
        /// </summary>
        internal override void SensorToPC(int moduleNumber)
        {
            throw new NotSupportedException();
        }

        internal override void SensorToChassis(int moduleNumber)
        {
            throw new NotSupportedException();
        }

        internal override bool RxDataBlock(int moduleNumber, int address, byte[] aBytes)
        {
            throw new NotSupportedException();
        }

        internal override bool TxDataBlock(int moduleNumber, int address, ref byte[] receiveBuf)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region public override
        /// <summary>
        /// Accepts only slot 0 and an open port; either violation throws InvalidOperationException.
        /// </summary>
        public override bool ReadModuleEE(byte slotNumber, ushort offset, out byte val)
        {
            bool b = false;
            val = 0xFF;

            if (slotNumber != 0)
            {
                throw new InvalidOperationException("slotNumber must be 0");
            }
            if (!_comm.IsOpen)
            {
                throw new InvalidOperationException("COM port must be open");
            }

            return b;
        }

        /// <summary>
        /// Only edits the working copy: offsets 0..255 are allowed, and 256 or more throw. The
        /// change is sent by WriteChanges or dropped by ClearChanges.
        /// </summary>
        public override bool WriteModuleEE(byte slotNumber, ushort offset, byte val)
        {
            if (offset >= this._eeChanged.Length)
            {
                throw new InvalidOperationException(string.Format("offset must be less than {0}",  this._eeChanged.Length));
            }

            _eeChanged[offset] = val;

            return true;
        }

        #endregion

        public override bool StillConnected()
        {
            return false;
        }

        public override string QuickSummary //display this string in combobox deviceList
        {
            get
            {
                return "XP2i";
            }
        }

        /// <summary>
        /// Discards pending edits; afterwards no byte differs, so ComittEEToGauge would send
        /// nothing.
        /// </summary>
        public override void ClearChanges()
        {
            // Make all EE bytes identical
            for (int x = 0; x < _eeChanged.Length; x++)
            {
                _eeChanged[x] = _eeGauge[x];
            }
        }

        public override Image Image { get { return Common.Properties.Resources.xp2I_48; } }

        public override string SerialNumber
        {
            get { return _SerialNumber; }
            internal set { _SerialNumber = value; }
        }

        public override string ModelNameAndPosition
        {
            get
            {
                return Model;
            }
        }

        /// <summary>
        /// Set by ReadSummary from the trimmed ?MOD reply; ModelNameAndPosition returns the same
        /// string.
        /// </summary>
        public override string Model
        {
            get { return _Model; }
            internal set { _Model = value; }
        }

        public override string MessageStore
        {
            get
            {
                return _MessageStore;
            }
            set
            {
                _MessageStore = value;
            }
        }

        /// <summary>
        /// Commit failures are traced, not thrown; the result is the negation of HasChanges as read
        /// after the commit attempt.
        /// </summary>
        public override bool WriteChanges()
        {
            try
            {
                ComittEEToGauge();
            }

            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.Message);
            }
            return !HasChanges;
        }
        #region privated method
        /// <summary>
        /// Sends only the bytes where _eeGauge and _eeChanged differ; if only offset 112 changed,
        /// one command is written. The copy into _eeGauge runs only when every write succeeded.
        /// After a failure, bytes already written still differ and are sent again on the next
        /// commit.
        /// </summary>
        private bool ComittEEToGauge()
        {
            bool wasSuccessful = true;
            try
            {
                _comm.Flush();

                // Write EE a byte at a time if the byte has changed
                for (int x = 0; x < _eeChanged.Length; x++)
                {
                    if (_eeGauge[x] != _eeChanged[x])
                    {
                        WriteEEByte(x);
                    }
                }

                // Make _eeGauge appear identical to content in gauge
                for (int x = 0; x < _eeChanged.Length; x++)
                {
                    _eeGauge[x] = _eeChanged[x];
                }
            }

            catch (Exception)
            {
                wasSuccessful = false;
            }

            return wasSuccessful;
        }

        /// <summary>
        /// Writes one changed EE byte to the gauge, trying up to three times
        /// </summary>
        protected virtual void WriteEEByte(int offset)
        {
            // Both numbers become two hex digits with a separator after the first. Value 0x3A at
            // offset 112 (0x70) gives "3-A" and "7,0", so the command is "!W/E:3-A@7,0\r". Offsets
            // below 256 always give two digits.
            string strValToWrite = _eeChanged[offset].ToString("X2").Insert(1, "-");
            string strEELocation = offset.ToString("X2").Insert(1, ",");

            // "Build" the write command
            string strCommand = string.Format("!W/E:{0}@{1}\r", strValToWrite, strEELocation);

            // tries-- > 0 runs the body three times with tries at 2, 1 and 0. A reply other than
            // "A,0" just loops on the first two passes and throws on the third.
            int tries = 3;
            // Timeouts use up a try silently; a timeout on the last try is rethrown.
            while (tries-- > 0)
            {
                try
                {
                    _comm.Write(strCommand);
                    // If response is A,0, then write accepted
                    if (_comm.Read().Trim() == "A,0")
                    {
                        return ;
                    }
                    else if (tries == 0)
                    {
                        throw new Exception("");
                    }
                }
                catch (System.TimeoutException)
                {
                    // timeouts are retried until no tries remain
                    if (tries == 0)
                    {
                        throw;
                    }
                }
                catch (System.Exception ex)
                {
                    throw ex;
                }
            }
        }

        #endregion
       
    }
}
