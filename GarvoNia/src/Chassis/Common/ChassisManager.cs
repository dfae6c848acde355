using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using GarvoNia.Common.Util;
using GarvoNia.Common.Communication;
using NLog;

namespace GarvoNia.Chassis.Common
{
    /// <summary>
    /// The ChassisManager class is the only one that applications should use to find
    /// connected chassis.
    /// <code>
    ///     Usage:
    ///     ChassisManager cs = new ChassisManager();
    ///         
    ///     cs.Scan();
    /// </code>
    /// </summary>
    public class ChassisManager
    {
        /// <summary>
        /// ScanStatusEventArgs provides the event parameters that are published in the ScanEvent defined in the
        /// ChassisManager class
        /// </summary>
        public class ScanStatusEventArgs : EventArgs
        {
            /// <summary>
            /// scan status associated with the event
            /// </summary>
            public ScanStatus Status;
            /// <summary>
            /// Provide a text associated with the scan event that is consumable by the event consumer.
            /// </summary>
            public string Text;
            /// <summary>
            /// Create the scan status event args with the specified scan status and message
            /// </summary>
            /// <param name="status"> Scan status associated with the event</param>
            /// <param name="strMessage">Text message to be associated with the event</param>
            public ScanStatusEventArgs(ScanStatus status, string strMessage)
            {
                Status = status;
                Text = strMessage;
            }
        }
        /// <summary>
        /// ChassisEventArgs provides the event arguments that are published by the ChassisEvent defined
        /// in the ChassisManager class
        /// </summary>
        public class ChassisEventArgs : EventArgs
        {
            /// <summary>
            /// provides an enumeration for the chassis event types that are possible when a ChassisEvent event
            /// occurs
            /// </summary>
            public enum ChassisEvent
            {
                ChassisAdded,
                ChassisRemoved,
                ChassisChanged
            };

            /// <summary>
            /// Create a chassis event args for the specified chassis event and chassis
            /// </summary>
            /// <param name="chassisEvent">Chassis event type</param>
            /// <param name="chassis">chassis</param>
            public ChassisEventArgs(ChassisEvent chassisEvent, ChassisBase chassis)
            {
                Event = chassisEvent;
                Chassis = chassis;
            }
            /// <summary>
            /// Chassis associated with the chassis event
            /// </summary>
            public ChassisBase Chassis { get; private set; }
            /// <summary>
            /// Type of chassis event that occurred
            /// </summary>
            public ChassisEvent Event { get; private set; }
        }

        /// <summary>
        /// The scan status enumeration provides the possible status conditions under which the ScanEvent will
        /// be fired
        /// </summary>
        public enum ScanStatus
        {
            ScanStarted,
            ScanFinished,
            ScanPortStarted,
            ScanPortLocked,
            ScanPortFinished,
            ComPortAdded,
            ComPortRemoved
        };

        /// <summary>
        /// public delegate for the ScanEvent event.
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        public delegate void ScanStatusEventHandler(object sender, ScanStatusEventArgs e);

        /// <summary>
        /// public delgate for the ChassisEvent event.
        /// </summary>
        /// <param name="sender">sender of the event</param>
        /// <param name="e">event arguments</param>
        public delegate void ChassisEventHandler(object sender, ChassisEventArgs e);

        /// <summary>
        /// Event that is fired for events that occur during the background scan
        /// </summary>
        public event ChassisEventHandler ChassisEvent;
        /// <summary>
        /// The device change notify
        /// </summary>
        private readonly DeviceChangeNotify _deviceChangeNotify;

        /// <summary>
        /// Event that the ChassisManager fires during the scan process
        /// </summary>
        public event ScanStatusEventHandler ScanEvent;


        /// <summary>
        /// The background scan
        /// </summary>
        private Thread _backgroundScan;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChassisManager" /> class.
        /// </summary>
        /// <param name="bNotifyDeviceChanged">if set to <c>true</c> [b notify device changed].</param>
        public ChassisManager(bool bNotifyDeviceChanged = true)
        {
            IsFirmwareUpdateState = false;
            ScanTCP = false;
            if (bNotifyDeviceChanged)
            {
                // Without the notifier, hot-plugged ports and removable drives are only found by
                // an explicit scan.
                _deviceChangeNotify = new DeviceChangeNotify();
                _deviceChangeNotify.DeviceChanged += _deviceChangeNotify_DeviceChanged;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is firmware update state.
        /// </summary>
        /// <value><c>true</c> if this instance is firmware update state; otherwise, <c>false</c>.</value>
        public bool IsFirmwareUpdateState { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is scanning.
        /// </summary>
        /// <value><c>true</c> if this instance is scanning; otherwise, <c>false</c>.</value>
        public bool IsScanning
        {
            get
            {
                // Counts identifier threads still inside ScanSerialPort. It is raised and lowered
                // with Interlocked there, so a value above zero means at least one port is still
                // being probed.
                return _numScans != 0;
            }
        }


        /// <summary>
        /// The logger
        /// </summary>
        private readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Chassis list
        /// </summary>
        private readonly List<ChassisBase> _chassisList = new List<ChassisBase>();
        /// <summary>
        /// HPC chassis list
        /// </summary>
        private readonly List<ChassisHPC> _chassisHpcList = new List<ChassisHPC>();
        /// <summary>
        /// The exit thread event
        /// </summary>
        private readonly EventWaitHandle _exitThreadEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// The number scans
        /// </summary>
        private int _numScans;
        /// <summary>
        /// The port identifier threads
        /// </summary>
        private List<Thread> _portIdentifierThreads = new List<Thread>();
        /// <summary>
        /// chassis filter
        /// </summary>
        private readonly List<Type> _scanFilter = new List<Type>();
        /// <summary>
        /// Gets the scan filter.
        /// </summary>
        /// <value>The scan filter.</value>
        public List<Type> ScanFilter
        {
            get { return _scanFilter; }
        }
        /// <summary>
        /// serial ports to scan
        /// </summary>
        private List<string> _serialPorts = new List<string>();

        /// <summary>
        /// Gets or sets a value indicating whether [scan TCP].
        /// </summary>
        /// <value><c>true</c> if [scan TCP]; otherwise, <c>false</c>.</value>
        public bool ScanTCP { get; set; }
        /// <summary>
        /// Clears the cache.
        /// </summary>
        public void ClearCache()
        {
            // Emptying the list removes the duplicate-port record, so the next scan probes every
            // port again.
            _chassisList.Clear();
        }

        /// <summary>
        /// Scan the various serial ports attempting to find connected chassis.
        /// This scan will be synchronous, waiting to return until all ports have been exercised with scanning processes.
        /// </summary>
        public void Scan()
        {
            // This runs on the caller's thread and is skipped while a background scan is active.
            // It uses the port list last gathered by a background scan or a device change.
            if (_backgroundScan == null)
            {
                FireScanEvent(ScanStatus.ScanStarted);
                ScanForSerialPortChassis();
            }
        }
        /// <summary>
        /// Starts a background scan for attached chassis.
        /// This scan is a non-blocking scan that will asynchronously determine attached chassis.
        /// The ScanEvent event will fire during the scanning process to capture the current state of the scan.
        /// </summary>
        /// <returns><c>false</c> if starting the scan failed; otherwise, <c>true</c>.</returns>
        public bool StartBackgroundScan()
        {
            try
            {
                if (_backgroundScan == null)
                {
                    _log.Debug(string.Format("Starting background scan for connected chassis."));
                    FireScanEvent(ScanStatus.ScanStarted);

                    // The chassis lists start empty for a new background scan. The duplicate-port
                    // check in ScanForSerialPortChassis reads _chassisList, so stale entries would
                    // cause ports to be skipped.
                    lock (_chassisList)
                        _chassisList.Clear();

                    lock (_chassisHpcList)
                        _chassisHpcList.Clear();

                    // Reset the exit event so a previous StopBackgroundScan does not make the new
                    // scan stop at once.
                    _exitThreadEvent.Reset();
                    //create the serial port list
                    lock (_serialPorts)
                    {
                        _serialPorts = new List<string>(SerialPort.GetPortNames());
                        _log.Debug(string.Format("Found {0} possible chassis on serial ports {1}", _serialPorts.Count, string.Join(", ", _serialPorts)));
                        foreach (string serialPort in _serialPorts)
                        {
                            _log.Debug(string.Format("Firing ComPortAdded event for {0}", serialPort));
                            FireScanEvent(ScanStatus.ComPortAdded, serialPort);
                        }
                    }

                    // A background thread does not keep the process alive, and below-normal
                    // priority keeps probing from competing with the UI.
                    _backgroundScan = new Thread(BackgroundScan)
                    {
                        Name = "Background Portscan",
                        IsBackground = true,
                        Priority = ThreadPriority.BelowNormal
                    };

                    _log.Debug(string.Format("Starting background scan thread with {0} serial ports", _serialPorts.Count));
                    _backgroundScan.Start();
                }
            }
            catch (Exception)
            {
                // Any failure while starting is reported only through the false return value.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops the background scan.
        /// </summary>
        public void StopBackgroundScan()
        {
            _log.Debug(string.Format("Stopping ChassisManager background scan"));
            if (_backgroundScan != null && _backgroundScan.IsAlive)
            {
                _log.Debug(string.Format("Main background scan thread is alive...aborting"));
                // Set the exit event before aborting, so identifier threads that poll it at their
                // checkpoints stop at the next one.
                _exitThreadEvent.Set();
                _backgroundScan.Abort();
                // Join waits for the abort to complete, so no scan thread is still running once
                // this method returns.
                _backgroundScan.Join();
                // Clearing the field lets Scan and StartBackgroundScan start again.
                _backgroundScan = null;
            }
            lock (_portIdentifierThreads)
            {
                _log.Debug(string.Format("There are {0} port identification threads running...aborting", _portIdentifierThreads.Count));
                foreach (Thread thread in _portIdentifierThreads)
                {

                    if (thread.IsAlive)
                    {
                        thread.Abort();
                        thread.Join();
                    }
                }
            }
            // All scan threads have ended, so the exit event is cleared for later scans.
            _exitThreadEvent.Reset();
        }


        // Trigger when a device change occurs, cause a serial port scan
        /// <summary>
        /// Handles the DeviceChanged event of the _deviceChangeNotify control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs" /> instance containing the event data.</param>
        private void _deviceChangeNotify_DeviceChanged(object sender, EventArgs e)
        {
            // Device changes are ignored during a firmware update, so ports an update is using are
            // not probed.
            if (!IsFirmwareUpdateState)
            {
                //Scan for HPC40's and HPC50's
                if ((_scanFilter.Contains(typeof(ChassisHPC40))) || (_scanFilter.Contains(typeof(ChassisHPC50))))
                {
                    var s = new HpcRemovableDriveScanner();
                    var connections = s.Scan();

                    //chassis to send ChassisEvent to
                    var addedChassis = new List<ChassisHPC>();
                    //Determine if there is an HPC and fire appropriate events
                    foreach (var connection in connections)
                    {
                        var chassisHpc = ChassisHPC.GetBaseChassis(connection);
                        {
                            chassisHpc.Connect();

                            if (chassisHpc.Connected)
                            {
                                chassisHpc.Read();
                                addedChassis.Add(chassisHpc);
                            }
                            else
                                chassisHpc.Dispose();
                        }
                    }

                    //Fire the chassis event
                    lock (_chassisHpcList)
                    {
                        //need in the list currently, but not in the connections
                        var removedChassis = new List<ChassisHPC>();
                        // Chassis seen before but not found in this pass are reported as removed.
                        // They are collected first, because the list cannot change while Except is
                        // enumerating it.
                        foreach (var chassis in _chassisHpcList.Except(addedChassis))
                        {
                            removedChassis.Add(chassis);
                            FireChassisEvent(ChassisEventArgs.ChassisEvent.ChassisRemoved, chassis);
                        }

                        foreach (var chassis in removedChassis)
                        {
                            _chassisHpcList.Remove(chassis);
                        }

                        //need in the connections, not in the list currently
                        foreach (var chassis in addedChassis.Except(_chassisHpcList))
                        {
                            _chassisHpcList.Add(chassis);
                            FireChassisEvent(ChassisEventArgs.ChassisEvent.ChassisAdded, chassis);
                        }
                    }
                }

                // This holds every port seen in the added-ports loop. One identifier thread is
                // started for each of them.
                var commAdds = new List<CommBase>();
                //Scan serial ports
                lock (_serialPorts)
                {
                    //store the current serial ports
                    var currentSerialPorts = new List<string>(_serialPorts);
                    //get the new serial ports
                    _serialPorts = new List<string>(SerialPort.GetPortNames());

                    //Find removed ports
                    foreach (var port in currentSerialPorts.Except(_serialPorts))
                    {
                        FireScanEvent(ScanStatus.ComPortRemoved, port);

                        //remove associated chassis
                        lock (_chassisList)
                        {
                            //stored port
                            string removedPort = port;
                            //find the ports to remove
                            var chassisToRemove = new List<ChassisBase>();
                            // Matches are gathered into a separate list because removing from
                            // _chassisList while Where enumerates it would throw
                            // InvalidOperationException.
                            foreach (var oldChassis in _chassisList.Where(c => c.PortName.Equals (removedPort)))
                            {
                                chassisToRemove.Add(oldChassis);
                                FireChassisEvent(ChassisEventArgs.ChassisEvent.ChassisRemoved, oldChassis);
                            }
                            foreach (var removedChassis in chassisToRemove)
                            {
                                _chassisList.Remove(removedChassis);
                            }
                        }
                    }

                    //Find added ports
                    foreach (var port in _serialPorts.Except(currentSerialPorts))
                    {
                        FireScanEvent(ScanStatus.ComPortAdded, port);
                        commAdds.Add(new CommSerial(port));
                    }
                }
                foreach (var commAdd in commAdds)
                {
                    var portIdentifierThread = new Thread(ScanSerialPort)
                    {
                        IsBackground = true,
                        Priority = ThreadPriority.BelowNormal,
                        Name = "ScanSerialPort " + commAdd.PortName
                    };
                    portIdentifierThread.Start(commAdd);
                    lock (_portIdentifierThreads)
                    {
                        _portIdentifierThreads.Add(portIdentifierThread);
                    }
                }
            }
        }


        /// <summary>
        /// Backgrounds the scan.
        /// </summary>
        /// <param name="obj">The object.</param>
        private void BackgroundScan(object obj)
        {
            //Scan for HPC40's and HPC50's
            if ((_scanFilter.Contains(typeof(ChassisHPC40))) || (_scanFilter.Contains(typeof(ChassisHPC50))))
            {
                _log.Debug("Scanning for connected HPC40's and HPC50's.");
                var s = new HpcRemovableDriveScanner();
                var connections = s.Scan();
                foreach (var connection in connections)
                {
                    var chassisHpc = ChassisHPC.GetBaseChassis(connection);
                    {
                        chassisHpc.Connect();

                        if (chassisHpc.Connected)
                        {
                            chassisHpc.Read();

                            lock (_chassisHpcList)
                            {
                                _log.Debug("Found a " + chassisHpc.HpcModel() + " at " + chassisHpc.PortName);
                                _chassisHpcList.Add(chassisHpc);
                            }

                            _log.Debug("Firing ChassisAdded event for " + chassisHpc.HpcModel() + " at " + chassisHpc.PortName);
                            FireChassisEvent(ChassisEventArgs.ChassisEvent.ChassisAdded, chassisHpc);
                        }
                        else
                            chassisHpc.Dispose();
                    }
                }
            }
            //Scan for serial port chassis
            ScanForSerialPortChassis();

            // Clearing the field marks the background scan as finished, so a new scan may start.
            _backgroundScan = null;
        }
        /// <summary>
        /// Fires the chassis event.
        /// </summary>
        /// <param name="chassisEvent">The chassis event.</param>
        /// <param name="chassis">The chassis.</param>
        private void FireChassisEvent(ChassisEventArgs.ChassisEvent chassisEvent, ChassisBase chassis)
        {
            try
            {
                // A subscriber that throws is only logged, so the failure does not end the scan
                // thread raising the event. Events are raised on scan threads, not on the caller's
                // thread.
                if (ChassisEvent != null)
                    ChassisEvent(this, new ChassisEventArgs(chassisEvent, chassis));
            }
            catch (Exception ex)
            {
                _log.Debug(string.Format("EXCEPTION: ChassisEvent failed to fire. Message: {0} ", ex.Message));
            }
        }
        /// <summary>
        /// Fires the scan event.
        /// </summary>
        /// <param name="scanStatus">The scan status.</param>
        private void FireScanEvent(ScanStatus scanStatus)
        {
            FireScanEvent(scanStatus, string.Empty);
        }
        /// <summary>
        /// Fires the scan event.
        /// </summary>
        /// <param name="scanStatus">The scan status.</param>
        /// <param name="message">The message.</param>
        private void FireScanEvent(ScanStatus scanStatus, string message)
        {
            try
            {
                // A handler exception is logged and swallowed for the same reason as in
                // FireChassisEvent.
                if (ScanEvent != null)
                    ScanEvent(this, new ScanStatusEventArgs(scanStatus, message));
            }
            catch (Exception ex)
            {
               _log.Debug(string.Format("EXCEPTION: ScanEvent failed to fire. Message: {0} ", ex.Message));
            }
        }

        /// <summary>
        /// Scans for serial port chassis.
        /// </summary>
        private void ScanForSerialPortChassis()
        {
            // The exit event is read once into a local copy and then polled during the loop.
            EventWaitHandle exitThreadEvent = _exitThreadEvent;
            bool bDuplicate = false;
            //List of threads that are created to identify the chassis
            _portIdentifierThreads = new List<Thread>();

            var commBaseToScanPorts = new List<CommBase>();
            if (ScanTCP)
            {
                _log.Debug(string.Format("Using TCP to communicate with chassis"));
                // With TCP enabled, only this single TCP link on port 3210 is probed, and serial
                // ports are skipped.
                commBaseToScanPorts.Add(new CommTCP(3210));
            }
            else
            {
                lock (_serialPorts)
                    commBaseToScanPorts.AddRange(_serialPorts.Select(serialPort => new CommSerial(serialPort)));
            }

            foreach (var comm in commBaseToScanPorts)
            {
                bDuplicate = false;
                //check to be sure we are not scanning the same port twice
                lock (_chassisList)
                {
                    // A port is skipped if a known chassis on it still answers. A chassis that no
                    // longer answers lets the port be probed again.
                    if (_chassisList.Any(chassis => comm.PortName == chassis.PortName && chassis.StillConnected()))
                    {
                        _log.Debug(string.Format("The port at {0} has already been scanned skipping", comm.PortName));
                        bDuplicate = true;
                    }
                }
                if (bDuplicate)
                    continue;
                //abort if back ground scan was aborted
                if (exitThreadEvent.WaitOne(0, false))
                    break;
                //spawn another thread to identify the chassis (if there is one). Use a different thread for each port
                // so we can identify the chassis in parallel.
                var portIdentifierThread = new Thread(ScanSerialPort)
                {
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal,
                    Name = "ScanSerialPort " + comm.PortName
                };

                _log.Debug(string.Format("Starting thread to identify chassis on port {0}", comm.PortName));
                portIdentifierThread.Start(comm);
                lock (_portIdentifierThreads)
                {
                    _portIdentifierThreads.Add(portIdentifierThread);
                }
            }
            _log.Debug(string.Format("There are {0} threads running to identify the chassis", _portIdentifierThreads.Count));
            _log.Debug(string.Format("Waiting for all of the identifier threads to finish"));
            bool allIdentifierThreadsFinished = false;
            while (!allIdentifierThreadsFinished)
            {
                // Each thread is joined while the list is locked. Threads started by a device
                // change wait here until the join completes, and the ScanFinished event fires only
                // after every identifier thread has ended.
                lock (_portIdentifierThreads)
                {
                    _portIdentifierThreads.ForEach(delegate(Thread t)
                    {
                        var joinThread = t;
                        _log.Debug("Joining thread");
                        joinThread.Join();
                        _log.Debug("Thread exit");
                    });
                    int numdead = _portIdentifierThreads.Count(portIdentifier => !portIdentifier.IsAlive);
                    _log.Trace(string.Format("There are {0} of {1} identifier threads finished.", numdead, _portIdentifierThreads.Count));
                    if (numdead.Equals(_portIdentifierThreads.Count))
                    {
                        allIdentifierThreadsFinished = true;
                        // The list is cleared so StopBackgroundScan does not wait on threads that
                        // have already ended.
                        _portIdentifierThreads.Clear();
                        _log.Debug(string.Format("All identifier threads are finished. Firing ScanFinished events."));
                        FireScanEvent(ScanStatus.ScanFinished);
                    }
                }
            }
        }
        /// <summary>
        /// Scans the serial port.
        /// </summary>
        /// <param name="commObject">The comm object.</param>
        private void ScanSerialPort(object commObject)
        {
            // Increment first and decrement in the finally block, so the count stays balanced even
            // when a probe throws or the thread is asked to exit.
            Interlocked.Increment(ref _numScans);
            ChassisBase.ChassisState state;
            var comm = (CommBase)commObject;
            EventWaitHandle exitThreadEvent = _exitThreadEvent;
            try
            {
                _log.Debug(string.Format("Starting identifying scan of port {0}. Firing ScanPortStarted event.", comm.PortName));
                FireScanEvent(ScanStatus.ScanPortStarted, comm.PortName);

                ChassisBase chassisBase = null;
                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                //Scan for nVision
                if (chassisBase == null)
                {
                    // An empty scan filter means every model is probed. A non-empty filter
                    // restricts probing to the listed types.
                    if ((_scanFilter.Count == 0) || (_scanFilter.Contains(typeof(ChassisnVision))))
                    {
                        // A TCP link is always probed. A serial port is probed only if it is still
                        // in the current port list, so a port removed since the scan began is
                        // skipped.
                        if ((comm is CommTCP) || (_serialPorts.Contains(comm.PortName)))
                        {
                            try
                            {
                                // Each model uses its own line terminator, so NewLine must be set
                                // before every Open and Identify pair.
                                comm.NewLine = ChassisnVision.NewLine;
                                if (comm.Open())
                                {
                                    //try to bring nvision out of a weird state, like it's in a loop where the leds are flashing.
                                    comm.DTR = false;
                                    comm.RTS = false;
                                    // Identify takes the link by ref, so comm may be a different
                                    // object afterwards. Every later step uses whatever comm now
                                    // holds.
                                    if (ChassisnVision.Identify(ref comm, out state))
                                    {
                                        _log.Debug(string.Format("nVision Chassis found on port {0}", comm.PortName));
                                        _log.Debug(string.Format("The nVision chassis on {0} has initial state of {1}", comm.PortName, state));
                                        chassisBase = new ChassisnVision(ref comm, state);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                _log.Debug(string.Format("EXCEPTION: Attempting to scan for nVision on port {0} caused exception {1} with message {2}", comm.PortName, ex.GetType(), ex.Message));
                            }
                        }
                    }
                }

                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                //Scan for CFV2
                if (chassisBase == null)
                {
                    // Probes run in a fixed order and the first model that identifies wins. Every
                    // later stage is skipped once chassisBase is set, so reordering the stages
                    // changes which model claims an ambiguous port.
                    if ((_scanFilter.Count == 0) || (_scanFilter.Contains(typeof(ChassisCalFixtureV2))))
                    {
                        comm.NewLine = ChassisCalFixtureV2.NewLine;
                        if (comm.Open())
                        {
                            if (ChassisCalFixtureV2.Identify(ref comm, out state))
                                chassisBase = new ChassisCalFixtureV2(ref comm, state);
                        }
                    }
                }

                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                //Scan for Cal Fixture
                if (chassisBase == null)
                {
                    if ((_scanFilter.Count == 0) || (_scanFilter.Contains(typeof(ChassisCalFixture))))
                    {
                        comm.NewLine = ChassisCalFixture.NewLine;
                        if (comm.Open())
                        {
                            if (ChassisCalFixture.Identify(ref comm, out state))
                                chassisBase = new ChassisCalFixture(ref comm, state);
                        }
                    }
                }

                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                //Scan for APM Fixture
                if (chassisBase == null)
                {
                    if ((_scanFilter.Count == 0) || (_scanFilter.Contains(typeof(ChassisAPMFixture))))
                    {
                        comm.NewLine = ChassisAPMFixture.NewLine;
                        if (comm.Open())
                        {
                            if (ChassisAPMFixture.Identify(ref comm, out state))
                            {
                                if (state == ChassisBase.ChassisState.Operational)
                                    chassisBase = new ChassisAPMFixture(ref comm, state);
                                else
                                    chassisBase = new ChassisAPMFixture(ref comm, state);
                            }
                        }
                    }
                }

                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                //Scan for APM Zalmerio
                if (chassisBase == null)
                {
                    if ((_scanFilter.Count == 0) || (_scanFilter.Contains(typeof(ChassisAPMZalmerio))))
                    {
                        comm.NewLine = ChassisAPMFixture.NewLine;
                        if (comm.Open())
                        {
                            if (ChassisAPMZalmerio.Identify(ref comm, out state))
                            {
                                chassisBase = new ChassisAPMZalmerio(ref comm, state);
                            }
                        }
                    }
                }


                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                //Scan for XP2iDL
                if (chassisBase == null)
                {
                    if ((_scanFilter.Count == 0) || (_scanFilter.Contains(typeof(ChassisXP2iDL))))
                    {
                        if (comm.Open())
                        {
                            try
                            {
                                // The XP2iDL instance is not assigned to chassisBase. The link is
                                // always closed in the finally block, and probing continues with
                                // the next model.
                                if (ChassisXP2iDL.Identify(ref comm))
                                {
                                    //just instantiate the chassis after it's been identified, so it gets in the chassis list
                                    new ChassisXP2iDL(ref comm);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                comm.Close();
                            }
                        }
                    }
                }

                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                //Scan for XP2i
                if (chassisBase == null)
                {
                    if ((_scanFilter.Count == 0) || (_scanFilter.Contains(typeof(ChassisXP2i))))
                    {
                        if (comm.Open())
                        {
                            try
                            {
                                if (ChassisXP2i.Identify(ref comm))
                                {
                                    chassisBase = new ChassisXP2i(ref comm);
                                }
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            finally
                            {
                                comm.Close();
                            }
                        }
                    }
                }

                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                //Scan for XP2iDD
                if (chassisBase == null)
                {
                    if ((_scanFilter.Count == 0) || (_scanFilter.Contains(typeof(ChassisXP2iDD))))
                    {
                        // No Open is called before this Identify, unlike the earlier stages.
                        if (ChassisXP2iDD.Identify(ref comm))
                        {
                            chassisBase = new ChassisXP2iDD(ref comm);
                        }
                    }
                }

                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                //Scan for ASC400
                if (chassisBase == null)
                {
                    if ((_scanFilter.Count == 0) || (_scanFilter.Contains(typeof(ChassisASC400))))
                    {
                        if (ChassisASC400.Identify(ref comm, out state))
                        {
                            chassisBase = new ChassisASC400(ref comm, state);
                        }
                    }
                }


                //check for exit request
                if (Thread.CurrentThread.IsBackground)
                    if (!Thread.CurrentThread.IsThreadPoolThread)
                        if (exitThreadEvent.WaitOne(0, false))
                            throw new ThreadStateException();

                // ReadSummary runs before the chassis enters the list and before ChassisAdded
                // fires, so subscribers see summary data already read.
                if (chassisBase != null)
                {
                    lock (_chassisList)
                    {
                        chassisBase.ReadSummary();
                        _chassisList.Add(chassisBase);
                        _log.Debug(string.Format("Chassis found! Firing ChassisAdded event for {0} at {1}", chassisBase.GetType(), chassisBase.PortName));
                        //fire the event
                        FireChassisEvent(ChassisEventArgs.ChassisEvent.ChassisAdded, chassisBase);
                    }
                    _log.Debug(string.Format("Chassis State: {0}; Chassis Connected: {1}", chassisBase.State, chassisBase.Connected));
                }
                else
                {
                    _log.Debug(string.Format("No chassis found on {0}", comm.PortName));
                }
                _log.Debug(string.Format("Closing communication on port {0}", comm.PortName));
                comm.Close();
            }
            catch(UnauthorizedAccessException ex)
            {
                _log.Debug(string.Format("EXCEPTION: Identifying scan of port {0} threw an UnauthorizedAccessException with message {1}.", comm.PortName, ex.Message));
                FireScanEvent(ScanStatus.ScanPortLocked, comm.PortName);
            }
            catch (IOException ex)
            {
                _log.Debug(string.Format("EXCEPTION: Identifying scan of port {0} threw an IOException with message {1}.", comm.PortName, ex.Message));
                FireScanEvent(ScanStatus.ScanPortLocked, comm.PortName);
            }
            catch (Exception ex)
            {
                _log.Debug(string.Format("EXCEPTION: Identifying scan of port {0} threw exception {1} with message {2}.", comm.PortName, ex.GetType(), ex.Message));
            }
            finally
            {
                Interlocked.Decrement(ref _numScans);
                _log.Debug(string.Format("Finished identifying scan of port {0}. Firing ScanPortFinished event.", comm.PortName));
                FireScanEvent(ScanStatus.ScanPortFinished, comm.PortName);
                //the communication link was not handed off to a chassis object.
                if (comm.IsOpen)
                    comm.Close();
            }
        }
    }
}
