// Replacement for FTDI's FTD2XX_NET.FTDI (the D2XX driver wrapper), with only the members GarvoNia calls:
// it lists FTDI USB serial adapters from /dev/serial/by-id (Linux), gives each one's port name (its
// by-id path, which opens as a serial port) and USB serial number. Without D2XX there is no device handle; opening an index just selects it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        }

        // by-id names look like usb-FTDI_<product>_<serial>-if00-port0
        private static readonly Regex s_byId = new Regex(@"^usb-FTDI_.*_([^_]+)-if\d+-port\d+$");
        private const string kById = "/dev/serial/by-id";

        private int _index = -1;

        private static List<KeyValuePair<string, string>> Devices()
        {
            List<KeyValuePair<string, string>> devices = new List<KeyValuePair<string, string>>();
            try
            {
                if (Directory.Exists(kById))
                {
                    foreach (string link in Directory.GetFiles(kById))
                    {
                        Match match = s_byId.Match(Path.GetFileName(link));
                        if (match.Success)
                        {
                            devices.Add(new KeyValuePair<string, string>(match.Groups[1].Value, link));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return devices;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)Devices().Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            if (index >= Devices().Count)
            {
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
            _index = (int)index;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// Gives the /dev/serial/by-id path here, where FTDI's driver gives a Windows COM port name
        /// such as COM3.
        /// </summary>
        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = string.Empty;
            List<KeyValuePair<string, string>> devices = Devices();
            if (_index < 0 || _index >= devices.Count)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            ComPortName = devices[_index].Value;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetSerialNumber(out string SerialNumber)
        {
            SerialNumber = string.Empty;
            List<KeyValuePair<string, string>> devices = Devices();
            if (_index < 0 || _index >= devices.Count)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            SerialNumber = devices[_index].Key;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            _index = -1;
            return FT_STATUS.FT_OK;
        }
    }
}
