/*
 * Enumerates the HID device interfaces present on the system through SetupAPI and reads each
 * interface's device path. Paths matching a fixed vendor and product pattern are kept as HidDevice
 * connections. The loop ends at the first index where enumeration fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static GarvoNia.Common.Win32;

namespace GarvoNia.Chassis
{
    public class HidDeviceScanner : IConnectionScanner
    {
        public IEnumerable<IConnection> Scan()
        {
            var devices = new List<IConnection>();
            Guid guid;
            // Gets the HID interface class GUID used to filter the device set.
            HID.HidD_GetHidGuid(out guid);
            var deviceInfoSet = SetupApi.SetupDiGetClassDevs(ref guid, IntPtr.Zero, IntPtr.Zero, DiGetClassFlags.DigcfDeviceinterface | DiGetClassFlags.DigcfPresent);
            if (SetupApi.INVALID_HANDLE_VALUE != deviceInfoSet)
			{
				var devicesFound = true;
                var memberIndex = 0;
                while (devicesFound)
                {
                    var deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
					deviceInterfaceData.cbSize = (uint)Marshal.SizeOf(deviceInterfaceData);
					// Return true on success
                    devicesFound = SetupApi.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref guid, memberIndex, ref deviceInterfaceData);

                    if (devicesFound)
                    {
                        var bufferSize = 0;

                        // Get Buffer size
                        devicesFound = SetupApi.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterfaceData, IntPtr.Zero, 0, ref bufferSize, IntPtr.Zero);

                        var detailDataBuffer = Marshal.AllocHGlobal(bufferSize);
                        // Sets the detail structure's cbSize field: 4 plus the char size on 32-bit
                        // (6 for 2-byte chars), and 8 on 64-bit.
                        Marshal.WriteInt32(detailDataBuffer,(IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8);

                        // Populate structure and get deviceId associated with interface
                        devicesFound = SetupApi.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref deviceInterfaceData, detailDataBuffer, bufferSize, ref bufferSize, IntPtr.Zero);
                        // The path text starts right after the 4-byte cbSize field.
                        var pDevicePathName = new IntPtr(detailDataBuffer.ToInt64() + 4);
                        var deviceId = Marshal.PtrToStringAuto(pDevicePathName);
                        Marshal.FreeHGlobal(detailDataBuffer);
                        
                        // The match is case-sensitive against lowercase text; a null path is
                        // treated as empty.
                        if (Regex.Match(deviceId ?? "", "vid.?1fa2.?pid.?(3000|3002)").Success)
                        {
							devices.Add(new HidDevice {Connection = deviceId});
						}
                    }

                    memberIndex++;
                }
                // Releases the device information set once enumeration ends.
                SetupApi.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
            return devices;
        }

        public Task<IEnumerable<IConnection>> ScanAsync()
        {
            return Task.Factory.StartNew(Scan);
        }
    }
}
