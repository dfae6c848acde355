/*
 * Drives an instrument bus through a serial-style controller that takes text commands starting
 * with "++", all sent over the CommBase given to the constructor. IsDevicePresent and GoToAddress
 * run between BeginTransaction and EndTransaction, while ReadFromGpib, SetDefaults and
 * SetAutoReadback write and read directly. Settings are applied by writing a value, flushing,
 * querying it back and comparing the trimmed reply, with up to three tries each. The confirmed
 * address is held in a static field, so every instance reports the same Address.
 */
using System;
using System.Linq;
using GarvoNia.Common.Util;
using System.IO.Ports;

using NLog;

namespace GarvoNia.Common.Communication
{
    public class CommGPIB
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #region Member Variables

        /// <summary>
        /// Inclusive bounds checked by IsDevicePresent, GoToAddress and the Address setter; a value
        /// outside them throws ArgumentException before anything is sent.
        /// </summary>
        public const int MinAddress = 0;
        public const int MaxAddress = 30;

        //Address is a GLOBAL thing... While FirstEmptyAddress is CommGPIO spcecific
        private static int _currentAddress;
        /// <summary>
        /// When not -1, GoToAddress first selects this address and sends "++clr" there before
        /// switching; -1 skips that step.
        /// </summary>
        private int _firstEmptyAddress = -1;

        private CommBase _comm;

        #endregion

        public CommGPIB(CommBase comm)
        {
            Comm = comm;
        }

        public int FirstEmptyAddress
        {
            get { return _firstEmptyAddress; }
            set { _firstEmptyAddress = value; }
        }


        /// <summary>
        /// Checks to see if a device is present by sending a device dependent "++spoll" request
        /// </summary>
        /// <param name="address">Address to go check for a device at</param>
        /// <returns></returns>
        public bool IsDevicePresent(int address)
        {
            var result = false;
            if (address < MinAddress || address > MaxAddress)
            {
                throw new ArgumentException(string.Format("Address must be from {0}-{1}", MinAddress, MaxAddress));
            }

            // If the transaction cannot be started nothing is sent and false is returned. The read
            // timeout is lowered to 250 only for this poll and restored in finally, so it is put
            // back even if the write or read throws.
            if (_comm.BeginTransaction())
            {
                var oldTimeout = Comm.ReadTimeout;
                try
                {
                    Comm.ReadTimeout = 250;
                    Comm.WriteLine(string.Format("++spoll {0}", address));
                    var result1 = Comm.Read();
                    // Any non-empty reply counts as a device being present; its content is not
                    // checked.
                    if (result1.Length> 0)
                    {
                        result = true;
                    }
                }
                finally
                {
                    Comm.ReadTimeout = oldTimeout;
                    _comm.EndTransaction();
                }
            }
            return result;
        }


        /// <summary>
        /// Returns the last address confirmed by GoToAddress. Setting it runs GoToAddress, so a
        /// change that is not confirmed throws and leaves the reported value as it was.
        /// </summary>
        public int Address
        {
            get { return _currentAddress; }
            set
            {
                if (value > MaxAddress || value < MinAddress)
                {
                    throw new ArgumentException("Address must be the range from 0 to 30");
                }
                GoToAddress(value);
            }
        }

        public CommBase Comm
        {
            get { return _comm; }
            private set { _comm = value; }
        }

        /// <summary>
        /// Switches the controller to the address and queries it back until the reply matches. The
        /// method either returns true or throws, and never returns false.
        /// </summary>
        public bool GoToAddress(int address)
        {
            _logger.Trace(string.Format("Request to GoToAddress {0}", address));
            var result = false;
            if (address > MaxAddress || address < MinAddress)
            {
                throw new ArgumentException("Address must be the range from 0 to 30");
            }

                if (_comm.BeginTransaction())
                {
                    try
                    {
                        // The port is opened on demand inside the transaction, so callers need not
                        // open it first.
                        if (!_comm.IsOpen)
                        {
                            _comm.Open();
                        }
                        _logger.Trace(string.Format("Proccessing GoToAddress {0}",address));

                        if (FirstEmptyAddress != -1)
                        {
                            _logger.Trace("Going to first empty address for clearning purposes...");
                            _comm.WriteLine("++addr " + FirstEmptyAddress);
                            _comm.WriteLine("++clr");
                        }
                        int readBackAddress = -1;
                        _comm.Flush();
                        _comm.WriteLine(string.Format("++addr {0}", address));
                        _comm.WriteLine("++addr");

                        // Set up timeout of 30 seconds to change to address
                        Common.Util.LANMEREXStopwatch stopWatch = Common.Util.LANMEREXStopwatch.StartNew();

                        // Each pass reads one reply, and a non-numeric or wrong-address reply is
                        // logged before another read. For example, asking for 5 while the
                        // controller answers "4" keeps looping until it answers "5" or time runs
                        // out. The 30-second limit is checked after each read, so the loop can run
                        // past it by up to one read.
                        do
                        {
                            var reply = _comm.Read();
                            if (int.TryParse(reply, out readBackAddress))
                            {
                                if (readBackAddress == address)
                                {
                                    _logger.Trace(string.Format("Changed successfully to address{0}", address));
                                    // Only a confirmed readback updates the shared static address.
                                    _currentAddress = readBackAddress;
                                    result = true;
                                }
                                else
                                {
                                    _logger.Trace(string.Format("Wrong address We are at {0} and want to be at {1}", readBackAddress, address));
                                }
                            }
                            else
                            {
                                _logger.Trace("Unable to parse response");

                            }
                        }
                        while ((result == false) && (stopWatch.Elapsed < TimeSpan.FromSeconds(30)));
                        _logger.Trace(string.Format("ChangeToAddress: {0}, Reply: {1}", address, _currentAddress));
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // Runs after success, failure or an exception: two "++clr" commands are
                        // sent and the port flushed before the transaction is released.
                        _comm.WriteLine("++clr");
                        _comm.WriteLine("++clr");
                        _comm.Flush();
                        _comm.EndTransaction();
                    }
                }
                else
                {
                    // Without a transaction nothing is sent, result stays false and the exception
                    // below is thrown.
                    _logger.Error("GoToAddress BeginTransaction Failed to get a log");
                }
                
            // An exception caught above also leaves result false unless the address was already
            // confirmed, so it surfaces here as InvalidOperationException.
            if (!result)
            {
                throw new InvalidOperationException("Unable to change to address " + address);
            }
            return result;
        }

        public string ReadFromGpib()
        {
            // Sends "++read eoi" and returns the next reply with surrounding whitespace removed.
            // This runs outside any transaction.
            _comm.WriteLine(string.Format("++read eoi"));
            return _comm.Read().Trim();
        }

        /// <summary>
        /// Sets the GPIB to the software defaults. This is done in the
        /// gpib controller so that the Comm does not need to have handshaking built into it. Just tested to make sure
        /// a valid gpib controller is being used
        /// </summary>
        public bool SetDefaults(bool autoReadOn)
        {
            bool result = false;
            // The stages run in order: "++ifc", eoi on, auto as requested, mode 1, then a read
            // timeout of 100. Each stage runs only if the one before it was confirmed and resets
            // result to false first, so true means every stage read back its value. For example,
            // if "++eoi" never answers "1" in three tries, false is returned and auto, mode and
            // timeout are left untouched.
            Comm.WriteLine("++ifc");
            for (int i = 0; i < 3; i++)
            {
                Comm.WriteLine("++eoi 1");
                Comm.Flush();
                Comm.WriteLine("++eoi");
                // Each try writes the value, flushes, queries it and compares the trimmed reply;
                // three mismatches end the stage with result false.
                if (Comm.Read().Trim() == "1")
                {
                    result = true;
                    break;
                }
            }
            if (result)
            {
                result = false;

                if (autoReadOn)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        Comm.WriteLine("++auto 1");
                        Comm.Flush();
                        Comm.WriteLine("++auto");
                        if (Comm.Read().Trim() == "1")
                        {
                            result = true;
                            break;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < 3; i++)
                    {
                        Comm.WriteLine("++auto 0");
                        Comm.Flush();
                        Comm.WriteLine("++auto");
                        if (Comm.Read().Trim() == "0")
                        {
                            result = true;
                            break;
                        }
                    }

                }
            }

            if (result)
            {
                result = false;

                for (int i = 0; i < 3; i++)
                {
                    Comm.WriteLine("++mode 1");
                    Comm.Flush();
                    Comm.WriteLine("++mode");
                    if (Comm.Read().Trim() == "1")
                    {
                        result = true;
                        break;
                    }
                }
            }

            if (result)
            {
                result = false;
                for (int i = 0; i < 3; i++)
                {
                    Comm.WriteLine("++read_tmo_ms 100");
                    Comm.Flush();
                    Comm.WriteLine("++read_tmo_ms");
                    // The reply must be exactly "100" after trimming, so "100 " passes but "0100"
                    // does not.
                    if (Comm.Read().Trim() == "100")
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Uses the same write, flush, query and compare cycle as the auto stage of SetDefaults, up
        /// to three tries, and returns false if the expected "1" or "0" never comes back.
        /// </summary>
        public bool SetAutoReadback(bool autoReadback)
        {
            bool result = false;
            if (autoReadback)
            {
                for (int i = 0; i < 3; i++)
                {
                    Comm.WriteLine("++auto 1");
                    Comm.Flush();
                    Comm.WriteLine("++auto");
                    if (Comm.Read().Trim() == "1")
                    {
                        result = true;
                        break;
                    }
                }
            }
            else
            {
                for (int i = 0; i < 3; i++)
                {
                    Comm.WriteLine("++auto 0");
                    Comm.Flush();
                    Comm.WriteLine("++auto");
                    if (Comm.Read().Trim() == "0")
                    {
                        result = true;
                        break;
                    }
                }

            }
            return result;
        }
    }
}
