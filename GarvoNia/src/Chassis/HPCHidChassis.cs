/*
 * Talks to an HPC chassis through a HID device path, using Win32 file and HID calls. The
 * constructor opens the device at once and caches its report lengths, which Write and Read use to
 * size every buffer. Read first writes the command. It then reads input reports on a background
 * task until one echoes the same command code, and gives up with a false response on timeout. Each
 * report is split into command, success, error and payload fields; a GetDeviceId payload is parsed
 * into a Guid.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static GarvoNia.Common.Win32;
using Microsoft.Win32.SafeHandles;

namespace GarvoNia.Chassis
{
    public class HpcHidChassis : IChassis
    {
        private readonly IConnection _connection;
        /// <summary>
        /// Until Connect succeeds this is a default struct with zero report lengths. Only
        /// InputReportByteLength and OutputReportByteLength are read from it.
        /// </summary>
        private HID_CAPS _capabilities;
        private bool _disposed;
        private SafeFileHandle _hidHandle;

        public HpcHidChassis(IConnection connection)
        {
            _connection = connection;
			_capabilities = new HID_CAPS();
            Connect();
		}

        public bool Connected { get; private set; }

        public Version FirmwareVersion
        {
            get { return new Version(0, 0, 0); }
            private set { }
        }

        /// <summary>
        /// The response is a Guid, or false on timeout, so Id is either the Guid text or "False".
        /// </summary>
        public string Id => Convert.ToString(Read(new HpcChassisCommand {Command = HpcHidCommandStructure.GetDeviceId})
            .Response);

        public void Connect()
		{
            _hidHandle = Kernel32.CreateFile(_connection.Connection,
			    EFileAccess.GenericRead | EFileAccess.GenericWrite,
			    EFileShare.ReadWrite,
			    IntPtr.Zero,
			    ECreationDisposition.OpenExisting,
				EFileAttributes.Normal,
			    IntPtr.Zero);

			// An invalid or closed handle returns here, leaving Connected false and the report
			// lengths at zero.
			if (_hidHandle.IsInvalid || _hidHandle.IsClosed) return;
            var attributes = new HIDD_ATTRIBUTES
			{
				Size = Marshal.SizeOf(new HIDD_ATTRIBUTES())
			};
			HID.HidD_GetAttributes(_hidHandle, ref attributes);
			IntPtr ptrToPreparsedData = IntPtr.Zero;
			HID.HidD_GetPreparsedData(_hidHandle, ref ptrToPreparsedData);
            var capabilities = new HID_CAPS();
			HID.HidP_GetCaps(ptrToPreparsedData, ref capabilities);

			_capabilities = capabilities;

            Connected = true;
		}

        public void Disconnect()
		{
			if (!_hidHandle.IsClosed)
			{
				_hidHandle.Close();
			}

	        Connected = false;
		}

        public IChassisResponse Read(IChassisCommand command)
		{
			// Uses a 2000 ms timeout for each report read.
			return Read(command, 2000);
		}

        public IChassisResponse Read(IChassisCommand command, int readTimeoutMillis)
        {
            // The command goes out before any read, so its reply is looked for in the reports that
            // follow.
            Write(command);

            // One unmanaged buffer is reused by every read in the loop. It is freed after the
            // loop, or on timeout once the pending read task ends.
            var unManagedBuffer = Marshal.AllocHGlobal(_capabilities.InputReportByteLength);
            IChassisResponse result = null;
            var tokenSource = new CancellationTokenSource();

            HpcHidResponse response;
            do
			{
                // ReadFile blocks, so it runs on a task that Wait can time out.
                var task = Task.Factory.StartNew(() =>
			    {
					var managedBuffer = new byte[_capabilities.InputReportByteLength];
			        int bytesRead = 0;
			        HID.ReadFile(_hidHandle,
			            unManagedBuffer,
			            _capabilities.InputReportByteLength,
			            ref bytesRead,
			            IntPtr.Zero);
			        Marshal.Copy(unManagedBuffer, managedBuffer, 0, managedBuffer.Length);
			        return managedBuffer;
				}, tokenSource.Token, TaskCreationOptions.None, TaskScheduler.Default);

			    // The timeout applies to each report separately. Each unmatched report that
			    // arrives in time starts a new wait.
			    task.Wait(TimeSpan.FromMilliseconds(readTimeoutMillis));

			    if (!task.IsCompleted)
			    {
			        // Cancelling does not stop a ReadFile that is already running. That is why the
			        // buffer is freed only in a continuation, after the task ends, since ReadFile
			        // may still write into it.
			        tokenSource.Cancel();
                    result = new HpcChassisResponse {Response = false};
                    task.ContinueWith(t => Marshal.FreeHGlobal(unManagedBuffer));
			        return result;
			    }

			    // A report whose command field differs from the one sent is dropped, and the loop
			    // reads again.
			    response = ParseResponse(task.Result);
                
			} while (!response.Command.Equals(command.Command));
            Marshal.FreeHGlobal(unManagedBuffer);

            var hpcResult = HandleDataResponse(command, response);
			hpcResult.ErrorCode = response.Error;
			result = hpcResult;
            
			return result;
		}

		public void Write(IChassisCommand command)
		{
			// Byte 0 is the report ID (0). Bytes 1 to 4 hold the command as an int in machine byte
			// order, and ASCII data starts at byte 5. For example, with a 65-byte report at most
			// 60 data bytes fit; more throws IndexOutOfRangeException.
			var data = new byte[_capabilities.OutputReportByteLength];
			data[0] = 0;

			//Set command
			var commandBytes = BitConverter.GetBytes((int)command.Command);
			for (int i = 0; i < 4; i++)
			{
				data[i + 1] = commandBytes[i];
			}

            if (command.Data != null)
            {
                byte[] dataBytes = Encoding.ASCII.GetBytes(command.Data.ToString());
                for (int i = 0; i < dataBytes.Length; i++)
                {
                    data[5 + i] = dataBytes[i];
                }
            }

			int response = 0;
			HID.WriteFile(_hidHandle, data, data.Length, ref response, IntPtr.Zero);
            if (command.Command.Equals(HpcHidCommandStructure.SetSambaMode))
            {
                Thread.Sleep(2000);
            }
        }

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
        {
			// Repeat calls do nothing.
			if (_disposed) return;

			if (disposing)
			{
				if (_hidHandle != null)
				{
					_hidHandle.Dispose();
				}
			}

			_hidHandle = null;

			_disposed = true;
        }

        /// <summary>
        /// Only GetDeviceId has its payload decoded; every other command returns the report's
        /// success flag.
        /// </summary>
        protected HpcChassisResponse HandleDataResponse(IChassisCommand command, HpcHidResponse response)
		{
            var commandStructure = (HpcHidCommandStructure)command.Command;
			switch (commandStructure)
			{
				case HpcHidCommandStructure.GetDeviceId:
                    {
                        // Trailing NUL padding is trimmed first. If parsing fails, hStr is left as
                        // Guid.Empty.
                        var gStr = Encoding.ASCII.GetString(response.Data.ToArray()).TrimEnd('\0');
                        Guid hStr;
                        Guid.TryParse(gStr, out hStr);
                        return new HpcChassisResponse { Response = hStr };
                    }
			}
            return new HpcChassisResponse { Response = response.Success };
		}

		/// <summary>
		/// Report layout: byte 0 is the report ID and is skipped. Bytes 1 to 4 are the command,
		/// byte 5 is success (nonzero means true), bytes 9 to 12 are the error code, and byte 13
		/// onward is the payload. Data stays a lazy view over inbuf.
		/// </summary>
		protected HpcHidResponse ParseResponse(byte[] inbuf)
		{
			return new HpcHidResponse
			{
				Command = (HpcHidCommandStructure)BitConverter.ToInt32(inbuf.Skip(1).Take(4).ToArray(), 0),
				Data = inbuf.Skip(13),
				Error = BitConverter.ToInt32(inbuf.Skip(9).Take(4).ToArray(), 0),
				Success = BitConverter.ToBoolean(inbuf.Skip(5).Take(4).ToArray(), 0),
			};
		}

		protected class HpcHidResponse
		{
			public HpcHidCommandStructure Command { get; set; }
			public System.Collections.Generic.IEnumerable<byte> Data { get; set; }
			public int Error { get; set; }
			public bool Success { get; set; }
		}
	}
}
