using System;
using System.Drawing;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common;
using GarvoNia.Chassis.Common.Properties;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using GarvoNia.Common;

namespace GarvoNia.Modules
{
	/// <summary>
	/// Pressure module for the ChassisAPMZalmerio; most members throw NotImplementedException, so
	/// only Identify, the constructor and ProductID can be called.
	/// </summary>
	public class ModuleAPMZalmerio : ModuleBase
	{
		/// <summary>
		/// Any ChassisAPMZalmerio is reported as holding a pressure module; the slot number is not
		/// checked.
		/// </summary>
		public static bool Identify(byte slotNumber, IChassisModular chassis)
		{
			var result = false;
			var t = ModuleTypes.Empty;
			if (chassis.GetType() == typeof(ChassisAPMZalmerio))
			{
				t = ModuleTypes.Pressure;
			}

			if (ModuleTypes.Pressure == t)
			{
				result = true;
			}

			return result;
		}

		public ModuleAPMZalmerio(ModuleTypes type) : base(type) 
		{
			// Default display unit is PSI.
			_defaultUnit = new Unit(Unit.Units.PSI, 1u);
		}

		public override string GetPropBagKey { get { throw new NotImplementedException(); }}
		public override ProductIDs ProductID { get { return ProductIDs.APMZalmerioModule; } }

		protected override byte MaxSerialNumber{get { throw new NotImplementedException(); }}
		protected override byte MaxModel{get { throw new NotImplementedException(); }}

		public override bool WriteChanges()
		{
			throw new NotImplementedException();
		}
		public override bool ReadDetails()
		{
			throw new NotImplementedException();
		}
		public override bool ReadSummary()
		{
			throw new NotImplementedException();
		}
		public override Image Image
		{
			get { throw new NotImplementedException(); }
		}
	}
}
