/*
 * Represents a module that is recognised and read only through a ChassisCalFixtureV2 chassis. The
 * static Identify check asks that chassis for its module-type string and accepts the slot when the
 * reply is exactly "MSA"; a ModuleMSA is then built over the same chassis. ReadSummary is the only
 * method here that talks to the module. It loads an XMLMSA record over the chassis communication
 * link and copies its identity fields onto the inherited properties. It refreshes at most once
 * every 30 seconds, using the inherited _dtSummaryRead timestamp. ReadDetails only checks the
 * chassis type.
 */
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Common;
using System;
using System.Diagnostics;

namespace GarvoNia.Modules
{
    public class ModuleMSA : ModuleAssembly
    {
        /// <summary>
        /// The string comparison is exact and case-sensitive, with no trimming. Any chassis type
        /// other than ChassisCalFixtureV2 leaves the type at Empty, so the result is false.
        /// </summary>
        public static bool Identify(byte slotNumber, IChassisModular chassis)
        {
            bool bIdentify = false;
            ModuleBase.ModuleTypes moduleTypeActual = ModuleBase.ModuleTypes.Empty;
            if (chassis.GetType() == typeof(ChassisCalFixtureV2))
            {
                string moduleTypeBuffer = (((ChassisCalFixtureV2)chassis).ReadModuleType());
                if (moduleTypeBuffer == "MSA")
                {
                    moduleTypeActual = ModuleTypes.MSA;
                }
            }

            if (ModuleTypes.MSA == moduleTypeActual)
            {
                bIdentify = true;
            }
            return bIdentify;
        }
        /// <summary>
        /// Set once by the constructor. ReadDetails and ReadSummary compare its exact runtime type,
        /// so a subclass of ChassisCalFixtureV2 does not match.
        /// </summary>
        protected ChassisBase _chassis = null;
        private float _maxRange = float.MinValue;
        private float _minRange = float.MinValue;

        /// <summary>
        /// Holds the last full record from ReadSummary. It stays null until a read returns a
        /// non-null ModuleInfo, and a later read that returns null leaves it unchanged.
        /// </summary>
        public GarvoNia.Common.XMODEMComm.XMLDefs.MSAModuleInfo ModuleInfo = null;

        public ModuleMSA(byte slotNumber, ChassisBase chassis)
            : base(slotNumber, ModuleTypes.MSA, chassis)
        {
            _chassis = chassis;
        }


        public static new string AsString()
        {
            return "MSA";
        }

        /// <summary>
        /// Does no I/O: success means only that the chassis is exactly a ChassisCalFixtureV2.
        /// </summary>
        public override bool ReadDetails()
        {
            var rc = false;

            try
            {
                if (_chassis.GetType() == typeof(ChassisCalFixtureV2))
                {
                    rc = true;
                }

            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
                rc = false;
            }

            return rc;
        }



        public override bool ReadSummary()
        {
            var rc = true;
            // If the last successful read was 30 seconds ago or less, this returns true at once
            // without contacting the module. A call 20 seconds after the last read does nothing,
            // while a call at 31 seconds reads again.
            if ((DateTime.Now - _dtSummaryRead).TotalSeconds > 30)
            {
                rc = false;
                try
                {
                    if (_chassis.GetType() == typeof(ChassisCalFixtureV2))
                    {
                        var XMLModuleInfo = new GarvoNia.Common.XMODEMComm.XMLDefs.XMLMSA(_chassis.Comm, true);
                        if (XMLModuleInfo.ModuleInfo != null)
                        {
                            SerialNumber = XMLModuleInfo.ModuleInfo.SerialNumber;
                            LotNumber = XMLModuleInfo.ModuleInfo.Lot;
                            MfgPartNumber = XMLModuleInfo.ModuleInfo.MfgPartNumber;
                            MfgSerialNumber = XMLModuleInfo.ModuleInfo.MfgSerialNumber;
                            ModuleInfo = XMLModuleInfo.ModuleInfo;
                            rc = true;

                        }
                        // Success depends only on reaching this point without an exception, so a
                        // record with no ModuleInfo still counts as read and restarts the
                        // 30-second window.
                        rc = true;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError(ex.Message);
                }

                // Only a successful pass moves the timestamp, so after an exception or on another
                // chassis type the next call tries again instead of waiting 30 seconds.
                if (rc == true)
                {
                    _dtSummaryRead = DateTime.Now;
                }

            }
            return rc;
        }

        protected override bool WriteChangesCalFixtureV2()
        {
            bool rc = false;

            return rc;
        }


        public float MaxRange
        {
            get { return _maxRange; }
            private set { _maxRange = value; }
        }
        public float MinRange
        {
            get { return _minRange; }
            private set { _minRange = value; }
        }
        protected override byte MaxModel
        {
            get { throw new NotImplementedException(); }
        }
        public override ProductIDs ProductID
        {
            get { return ProductIDs.HPC40Series; }
        }
        protected override byte MaxSerialNumber
        {
            get { return 7; }
        }
        public override System.Drawing.Image Image
        {
            get
            {
                return GarvoNia.Chassis.Common.Properties.Resources.UnknownModule_48;
            }
        }
        public override bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {
                throw new NotSupportedException("ModulePressure does not support disabling a module");
            }
        }

        public override double GetZeroOffsetTolerance()
        {
            throw new NotImplementedException();
        }

        public override int GetPrecision(Unit.Units unit)
        {
            throw new NotImplementedException();
        }

    }
}
