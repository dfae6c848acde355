/*
 * Drives an HPC chassis in its SAMBA mode over a CommSerial link. Each Read and Write builds a new
 * chip helper on the shared link and runs the same three setup calls. It then carries out one
 * command: reading the unique ID or a summary, or programming flash, setting boot from flash, or
 * resetting. Id connects on demand before it reads.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GarvoNia.Common.Communication;

// ReSharper disable once CheckNamespace
namespace GarvoNia.Chassis
{
    public class HpcSambaChassis : IChassis, IDisposable
    {
        /// <summary>
        /// Passed by ref to each helper, so a reassignment inside the helper replaces the link used
        /// here.
        /// </summary>
        private CommBase _comm;
        private readonly string _modelType;

        public HpcSambaChassis(IConnection connection, string modelType)
		{
			_comm = new CommSerial(connection.Connection);
			_modelType = modelType;
		}

        public bool Connected { get; private set; }

        public Version FirmwareVersion => new Version(0, 0, 0);

        public string Id
        {
            get
            {
                if (!Connected)
                {
                    Connect();
                }
                return Read(new HpcSambaCommand { Command = HpcSambaCommandStructure.ReadId }).Response.ToString();
            }
        }

        public void Connect()
        {
			// Opens the link only if it is not already open; Connected is set true either way.
			if (_comm.IsOpen) return;

			_comm?.Open();
            Connected = true;
        }

        public void Disconnect()
        {
			if (!_comm.IsOpen) return;

			_comm?.Close();
            Connected = false;
        }

        public IChassisResponse Read(IChassisCommand command)
		{
			var readCommand = (HpcSambaCommandStructure)command.Command;
			// A new helper is built on every call, so no chip state carries over between Read
			// calls.
			var chassis = new ChassisAtmelSAM4S(ref _comm) { Model = _modelType };
			chassis.SAMBASetNormalMode();
			chassis.SAMBAIdentifyChip();
			chassis.SAMBALowLevelInit();

			switch (readCommand)
			{
				case HpcSambaCommandStructure.ReadId:
					var result = chassis.SAMBAReadUniqueId();
					return new HpcSambaResponse { Response = result.ToString() };
				case HpcSambaCommandStructure.Summarize:
					// The summary object is returned as is, without conversion.
					var checkValidResult = chassis.ReadSummary();
					return new HpcSambaResponse { Response = checkValidResult };
				default:
					break;
			}

			// Commands other than ReadId and Summarize yield null.
			return null;
		}

		public void Write(IChassisCommand command)
        {
            var writeCommand = (HpcSambaCommandStructure)command.Command;
            var chassis = new ChassisAtmelSAM4S(ref _comm) { Model = _modelType };
			chassis.SAMBASetNormalMode();
			chassis.SAMBAIdentifyChip();
			chassis.SAMBALowLevelInit();
			// Other command values get only the setup calls.
			switch (writeCommand)
            {
                case HpcSambaCommandStructure.UpdateFirmware:
					// Data must be a Stream or null; any other type throws InvalidCastException.
					chassis.FirmwareStream = (Stream) command.Data;
                    UpgradeFirmware(chassis);
                    break;
                case HpcSambaCommandStructure.SetBootFromFlash:
                    chassis.SAMBASetBootFromFlash();
                    break;
                case HpcSambaCommandStructure.ResetSambaChassis:
                    chassis.SAMBAResetDevice();
                    break;
            }
        }

        public void Dispose()
        {
			// Closes the link only if it is open.
			if (!_comm.IsOpen) return;

			_comm?.Close();
			Connected = false;
        }

        private void UpgradeFirmware(ChassisBase chassis)
        {
			// Write always passes the helper it built, so this cast yields that object.
			var aChassis = chassis as ChassisAtmelSAM4S;
            aChassis.SAMBAProgramFlash();
            aChassis.SAMBASetBootFromFlash();
            aChassis.SAMBAResetDevice();
        }

        /// <summary>
        /// Runs the same program, boot and reset sequence on a thread-pool task.
        /// </summary>
        private Task UpgradeFirmwareAsync(ChassisBase chassis)
        {
            return Task.Factory.StartNew(() =>
            {
                UpgradeFirmware(chassis);
            });
        }
    }
}
