/*
 * Collects the metadata of one logged run from a ChassisnVision object into a dictionary of tag
 * values keyed by bracketed names such as "[RunTag]". It also builds a list of RunModuleInfo
 * entries describing what each checked graph axis exports. The constructor captures the run
 * number, the left, right and BARO graph modules with their target units and checkbox states, and
 * the date format. BuildTags, reached through Export, turns that state into _moduleInfoList and
 * _dictTags. Entries marked exportData carry a copy of the run's samples, while companion entries
 * without samples describe the lower, upper or BARO module behind them. GetImage renders the
 * assigned ZedGraphControl to an image of a requested size.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using GarvoNia.Chassis;
using GarvoNia.Common;
using GarvoNia.Common.Util;
using GarvoNia.PeldeLia.nVisionDataViewer.Properties;

using ZedGraph;

namespace GarvoNia.PeldeLia.nVisionDataViewer.Export
{
	/// <summary>
	/// Base for run exporters. Callers read DictTags and ModuleInfoList after BuildTags has run.
	/// Both collections are cleared and refilled in place on every call, so a reference taken
	/// earlier sees the new contents rather than a snapshot.
	/// </summary>
	public class ExportBase
	{
		//data file parameters
		protected int _runNumber;
		/// <summary>
		/// Both paths start empty and are only stored and returned here through their properties;
		/// nothing in this class reads them.
		/// </summary>
		protected string _templateFullPath = string.Empty;
		protected string _destinationFullPath = string.Empty;
		/// <summary>
		/// Keys are bracketed tag names. The value is a TagData that is either filled or empty
		/// (parameterless constructor). BuildTags also locks on this instance.
		/// </summary>
		protected Dictionary<string, TagData> _dictTags = new Dictionary<string, TagData>();
		protected ZedGraphControl _zedGraph;
		/// <summary>
		/// Rebuilt by BuildTags: export entries for the checked axes, then companion entries,
		/// reordered so raw entries that share a position with an average follow it.
		/// </summary>
		protected List<RunModuleInfo> _moduleInfoList = new List<RunModuleInfo>();
		/// <summary>
		/// Replaced by the constructor's startgraph argument, so the initializer only matters if a
		/// derived class bypasses that assignment.
		/// </summary>
		protected DateTime _dtStartGraph = new DateTime(2009, 01, 09);
		/// <summary>
		/// Only stored here, through the constructor or the ParentSize setter.
		/// </summary>
		protected Rectangle? _parentSize = null;
		/// <summary>
		/// The constructor overwrites this default with its dataTimeFormat argument.
		/// </summary>
		protected DataTimeFormat _dataTimeFormat = new DataTimeFormat(DataTimeFormat.DataFormat.DDMMYYhhmmss);

		/// <summary>
		/// Target units for the left and right axis export entries. Sample values and tare or
		/// average figures are converted from the module's base unit into these.
		/// </summary>
		protected Unit _leftUnit;
		protected Unit _rightUnit;
		/// <summary>
		/// Receives the constructor's baroUnit argument and becomes the target unit of the
		/// "BAROExport" entry.
		/// </summary>
		protected Unit _baroExportUnit;
		/// <summary>
		/// Each flag gates whether BuildTags creates entries for that axis, and later whether the
		/// first pass fills that axis's tags or leaves them empty.
		/// </summary>
		protected bool _leftChecked;
		protected bool _rightChecked;
		protected bool _baroChecked;
		/// <summary>
		/// Source of every chassis, run and module value read by BuildTags. It is dereferenced for
		/// the first chassis tags before any try block, so it must be set before BuildTags runs.
		/// </summary>
		protected ChassisnVision _chassis;

		//properties
		public int RunNumber
		{
			get { return _runNumber; }
			set { _runNumber = value; }
		}
		public string TemplateFullPath
		{
			get { return _templateFullPath; }
			set { _templateFullPath = value; }
		}
		public string DestinationFullPath
		{
			get { return _destinationFullPath; }
			set { _destinationFullPath = value; }
		}
		/// <summary>
		/// The setter replaces the dictionary instance. BuildTags then clears, fills and locks
		/// whichever instance is current when it starts.
		/// </summary>
		public Dictionary<string, TagData> DictTags
		{
			get { return _dictTags; }
			set { _dictTags = value; }
		}
		/// <summary>
		/// The setter replaces the list instance; BuildTags clears and refills whichever list is
		/// current.
		/// </summary>
		public List<RunModuleInfo> ModuleInfoList
		{
			get { return _moduleInfoList; }
			set { _moduleInfoList = value; }
		}
		public DateTime StartGraph
		{
			get { return _dtStartGraph; }
			set { _dtStartGraph = value; }
		}
		public DataTimeFormat DateFormat
		{
			get { return _dataTimeFormat; }
			set { _dataTimeFormat = value; }
		}
		/// <summary>
		/// Write-only. Until it is set, GetImage returns null.
		/// </summary>
		public ZedGraphControl Graph
		{
			set { _zedGraph = value; }
		}
		/// <summary>
		/// Write-only counterpart of the constructor's parentSize argument.
		/// </summary>
		public Rectangle? ParentSize
		{
			set { _parentSize = value; }
		}


		/// <summary>
		/// BuildTags reads Type, ModuleNumber and, for averages, Position from these. A null module
		/// skips its axis even when the axis is checked.
		/// </summary>
		protected DownloadChassisRunsForm.GraphModule _leftModule, _rightModule, _baroModule;
		/// <summary>
		/// Only stored by the constructor.
		/// </summary>
		protected DownloadChassisRunsForm _parentform;
		/// <summary>
		/// Only copies its arguments into fields. It does not query the chassis or build tags, and
		/// it leaves _zedGraph unset, so Graph must be assigned before GetImage can produce an
		/// image.
		/// </summary>
		public ExportBase(int runNumber, ChassisnVision chassis, 
            DownloadChassisRunsForm.GraphModule leftModule, DownloadChassisRunsForm.GraphModule rightModule, DownloadChassisRunsForm.GraphModule baroModule, 
            Unit leftUnit, Unit rightUnit, Unit baroUnit, 
            bool leftChecked, bool rightChecked, bool baroChecked, 
            DataTimeFormat dataTimeFormat, DateTime startgraph, DownloadChassisRunsForm parentform, Rectangle? parentSize)
		{
			_runNumber = runNumber;
			_chassis = chassis;
			_leftModule = leftModule;
			_rightModule = rightModule;
			_baroModule = baroModule;
			_leftChecked = leftChecked;
			_rightChecked = rightChecked;
			_baroChecked = baroChecked;
			_leftUnit = leftUnit;
			_baroExportUnit = baroUnit;
			_rightUnit = rightUnit;
			_dataTimeFormat = dataTimeFormat;
			_dtStartGraph = startgraph;
			_parentform = parentform;
			_parentSize = parentSize;
		}

		/// <summary>
		/// Resizes the graph control, renders it and restores the original size. A call therefore
		/// needs the control to be assignable and is done synchronously on the caller's thread.
		/// </summary>
		protected Image GetImage(double width, double height)
		{
			Image img = null;
			if (_zedGraph != null)
			{
				// The current size is kept so the control can be returned to it after rendering at
				// the export size.
				System.Drawing.Size originalSize = new System.Drawing.Size();
				originalSize = _zedGraph.Size;
				_zedGraph.SuspendLayout();
				// Popping every zoom state resets the pane to its unzoomed scale, so the image
				// shows the full extent rather than whatever the user zoomed into.
				_zedGraph.GraphPane.ZoomStack.PopAll(_zedGraph.GraphPane);

				// Fallback dimensions, used when conversion of the requested size fails.
				int imageWidth = 640;
				int imageHeight = 480;
				try
				{
					// Convert.ToInt32 rounds half to even, so 800.5 becomes 800 and 801.5 becomes
					// 802. A value out of Int32 range or NaN throws and is swallowed below. If
					// only the height fails, the width keeps its converted value and the height
					// stays at 480.
					imageWidth = Convert.ToInt32(width);
					imageHeight = Convert.ToInt32(height);
				}
				catch
				{
				}

				// The order matters: resize, then capture, then restore. Capturing before the
				// resize would render at the on-screen size.
				_zedGraph.Size = new Size(imageWidth, imageHeight);
				img = _zedGraph.GetImage();
				_zedGraph.Size = originalSize;
				// Pairs with the SuspendLayout above, so layout resumes once the original size is
				// back.
				_zedGraph.ResumeLayout();
			}
			return img;
		}
		/// <summary>
		/// The base export only rebuilds the tag dictionary and module list; overrides can call it
		/// first and then use the filled collections.
		/// </summary>
		public virtual void Export()
		{
			BuildTags();
		}
		/// <summary>
		/// Runs in a fixed order: chassis-level tags, then module entries per checked axis, then
		/// reordering of raw entries, then per-position tags for export entries, and finally tags
		/// for companion entries. Later passes depend on the list built by the earlier ones.
		/// </summary>
		public virtual void BuildTags()
		{
			// Serializes concurrent BuildTags calls that share the same dictionary instance. The
			// list is cleared and filled inside the same lock.
			lock (_dictTags)
			{
				// Clearing first means the chassis-level Add calls below cannot meet an existing
				// key. Later per-position Adds can still collide with each other.
				_moduleInfoList.Clear();
				_dictTags.Clear();
				_dictTags.Add("[ChassisSerialNumber]", new TagData(_chassis.SerialNumber));
				_dictTags.Add("[ChassisModel]", new TagData(_chassis.Model));
				_dictTags.Add("[ChassisVersion]", new TagData(_chassis.FirmwareVersion));
				_dictTags.Add("[ChassisMessageStore]", new TagData(_chassis.MessageStore));
				_dictTags.Add("[ChassisFirmwareVersion]", new TagData(_chassis.FirmwareVersion));
				// The stored run number is zero-based and the tag is one-based: run 0 is written
				// as "1".
				_dictTags.Add("[Run]", new TagData((_runNumber + 1).ToString()));
				// The start time is passed together with two date patterns for TagData to use.
				_dictTags.Add("[RunStartTime]", new TagData(_chassis.RunStartTime(_runNumber), "d-mmm-yy/hh:mm:ss", "dd-MMM-yy HH:mm:ss"));
				// The sample frequency is divided by 1000 and formatted with one decimal in the
				// current culture. For example, 2500 gives "2.5", or "2,5" under a culture with a
				// comma decimal separator.
				_dictTags.Add("[LoggingInterval]", new TagData((_chassis.RunSampleFrequency(_runNumber) / 1000f).ToString("f1", System.Globalization.CultureInfo.CurrentCulture)));
				_dictTags.Add("[RunDuration]", new TagData(_chassis.RunDuration(_runNumber)));
				_dictTags.Add("[RunTag]", new TagData(_chassis.RunTag(_runNumber)));
				// Exactly one of the type branches below can match. A module type not covered here
				// adds no entries for the left axis.
				if (_leftChecked && (_leftModule != null))
				{
					// A differential export adds the measurement entry plus two companions that
					// are always modules 0 and 1. iPosition stays 0 on the export entry, so the
					// reorder loop never pairs it with an average.
					if (_leftModule.Type == DownloadChassisRunsForm.GraphModule.Module.Differential)
					{
                        // Entries start from default(RunModuleInfo) and are assigned field by
                        // field, so RunModuleInfo is a value type. Unassigned fields stay false, 0
                        // or null.
                        RunModuleInfo moduleInfoLeft = default(RunModuleInfo);
						moduleInfoLeft.strModulePosition = "LeftScale";
						moduleInfoLeft.strDataType = Resources.Differential;
						moduleInfoLeft.exportData = true;
						moduleInfoLeft.iModuleNumber = _leftModule.ModuleNumber;
						// The precision is turned into a fixed-point format string; precision 3
						// gives "f3", which prints 12.34567 as "12.346".
						moduleInfoLeft.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLeft.iModuleNumber, _leftUnit);
						// new List<float>(...) copies the samples, so the entry owns its own list.
						moduleInfoLeft.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoLeft.iModuleNumber));
						moduleInfoLeft.toUnit = _leftUnit;
						// fromUnit is the unit the chassis stored, and toUnit is the axis unit.
						// The tag passes convert between them.
						moduleInfoLeft.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLeft.iModuleNumber);
						moduleInfoLeft.bMeasurement = true;
						moduleInfoLeft.bDiff = true;
						moduleInfoLeft.scale = DownloadChassisRunsForm.ExportScale.Left;
						_moduleInfoList.Add(moduleInfoLeft);

                        // Companions have exportData false and no samples. They use the module's
                        // default unit and are turned into tags only by the second pass.
                        RunModuleInfo moduleInfoLower = default(RunModuleInfo);
						moduleInfoLower.strModulePosition = "LowerModule";
						moduleInfoLower.strDataType = Resources.Lower;
						moduleInfoLower.iPosition = 1;
						moduleInfoLower.iModuleNumber = 0;
						moduleInfoLower.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLower.iModuleNumber);
						moduleInfoLower.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoLower.iModuleNumber);
						moduleInfoLower.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLower.iModuleNumber, moduleInfoLower.toUnit).ToString();
						moduleInfoLower.exportData = false;
						_moduleInfoList.Add(moduleInfoLower);
                        RunModuleInfo moduleInfoUpper = default(RunModuleInfo);
						moduleInfoUpper.strModulePosition = "UpperModule";
						moduleInfoUpper.strDataType = Resources.Upper;
						moduleInfoUpper.iPosition = 2;
						moduleInfoUpper.iModuleNumber = 1;
						moduleInfoUpper.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoUpper.iModuleNumber);
						moduleInfoUpper.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoUpper.iModuleNumber);
						moduleInfoUpper.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoUpper.iModuleNumber, moduleInfoUpper.toUnit);
						moduleInfoUpper.exportData = false;
						_moduleInfoList.Add(moduleInfoUpper);
					}
					else if (_leftModule.Type == DownloadChassisRunsForm.GraphModule.Module.Average)
					{
						// The average entry's iPosition and data type depend on the module's
						// Position. With a Position other than 1 or 2, iPosition stays 0,
						// strDataType stays null, and no companion is added.
						RunModuleInfo moduleInfoLeftAverage = default(RunModuleInfo);
						moduleInfoLeftAverage.strModulePosition = "LeftScale";
						moduleInfoLeftAverage.exportData = true;
						moduleInfoLeftAverage.iModuleNumber = _leftModule.ModuleNumber;
						moduleInfoLeftAverage.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLeftAverage.iModuleNumber, _leftUnit);
						moduleInfoLeftAverage.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLeftAverage.iModuleNumber);
						moduleInfoLeftAverage.toUnit = _leftUnit;
						moduleInfoLeftAverage.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoLeftAverage.iModuleNumber));
						moduleInfoLeftAverage.bMeasurement = true;
						moduleInfoLeftAverage.bAvg = true;
						moduleInfoLeftAverage.scale = DownloadChassisRunsForm.ExportScale.Left;
						// Position 1 pairs the average with the lower module (module 0), and
						// Position 2 pairs it with the upper module (module 1).
						if (_leftModule.Position == 1)
						{
							moduleInfoLeftAverage.iPosition = 1;
							moduleInfoLeftAverage.strDataType = Resources.Lower + " " + Resources.Average;
							RunModuleInfo moduleInfoLower = default(RunModuleInfo);
							moduleInfoLower.strModulePosition = "LowerModule";
							moduleInfoLower.strDataType = Resources.Lower;
							moduleInfoLower.iPosition = 1;
							moduleInfoLower.iModuleNumber = 0;
							moduleInfoLower.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLower.iModuleNumber);
							moduleInfoLower.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoLower.iModuleNumber);
							moduleInfoLower.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLower.iModuleNumber, moduleInfoLower.toUnit).ToString();
							moduleInfoLower.exportData = false;
							_moduleInfoList.Add(moduleInfoLower);
						}
						else if (_leftModule.Position == 2)
						{
							moduleInfoLeftAverage.iPosition = 2;
							moduleInfoLeftAverage.strDataType = Resources.Upper + " " + Resources.Average;
							RunModuleInfo moduleInfoUpper = default(RunModuleInfo);
							moduleInfoUpper.strModulePosition = "UpperModule";
							moduleInfoUpper.strDataType = Resources.Upper;
							moduleInfoUpper.iPosition = 2;
							moduleInfoUpper.iModuleNumber = 1;
							moduleInfoUpper.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoUpper.iModuleNumber);
							moduleInfoUpper.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoUpper.iModuleNumber);
							moduleInfoUpper.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoUpper.iModuleNumber, moduleInfoUpper.toUnit);
							moduleInfoUpper.exportData = false;
							_moduleInfoList.Add(moduleInfoUpper);
						}
						// The average entry is appended after its companion, so for averages the
						// companion precedes the export entry in the list.
						_moduleInfoList.Add(moduleInfoLeftAverage);
					}
					else if (_leftModule.Type == DownloadChassisRunsForm.GraphModule.Module.Lower)
					{
						// Unlike the differential case, the lower companion here uses the selected
						// module's own number rather than a fixed module 0.
						RunModuleInfo moduleInfoLeft = default(RunModuleInfo);
						moduleInfoLeft.strModulePosition = "LeftScale";
						moduleInfoLeft.strDataType = Resources.Lower;
						moduleInfoLeft.iPosition = 1;
						moduleInfoLeft.exportData = true;
						moduleInfoLeft.iModuleNumber = _leftModule.ModuleNumber;
						moduleInfoLeft.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLeft.iModuleNumber);
						moduleInfoLeft.toUnit = _leftUnit;
						moduleInfoLeft.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLeft.iModuleNumber, moduleInfoLeft.toUnit);
						moduleInfoLeft.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoLeft.iModuleNumber));
						moduleInfoLeft.scale = DownloadChassisRunsForm.ExportScale.Left;
						_moduleInfoList.Add(moduleInfoLeft);
						RunModuleInfo moduleInfoLower = default(RunModuleInfo);
						moduleInfoLower.strModulePosition = "LowerModule";
						moduleInfoLower.strDataType = Resources.Lower;
						moduleInfoLower.iPosition = 1;
						moduleInfoLower.iModuleNumber = _leftModule.ModuleNumber;
						moduleInfoLower.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLower.iModuleNumber);
						moduleInfoLower.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoLower.iModuleNumber);
						moduleInfoLower.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLower.iModuleNumber, moduleInfoLower.toUnit).ToString();
						moduleInfoLower.exportData = false;
						_moduleInfoList.Add(moduleInfoLower);
					}
					else if (_leftModule.Type == DownloadChassisRunsForm.GraphModule.Module.Upper)
					{
						// The same pattern as the lower case, with iPosition 2 and an
						// "UpperModule" companion on the selected module.
						RunModuleInfo moduleInfoLeft = default(RunModuleInfo);
						moduleInfoLeft.strModulePosition = "LeftScale";
						moduleInfoLeft.strDataType = Resources.Upper;
						moduleInfoLeft.iPosition = 2;
						moduleInfoLeft.exportData = true;
						moduleInfoLeft.iModuleNumber = _leftModule.ModuleNumber;
						moduleInfoLeft.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLeft.iModuleNumber);
						moduleInfoLeft.toUnit = _leftUnit;
						moduleInfoLeft.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLeft.iModuleNumber, moduleInfoLeft.toUnit);
						moduleInfoLeft.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoLeft.iModuleNumber));
						moduleInfoLeft.scale = DownloadChassisRunsForm.ExportScale.Left;
						_moduleInfoList.Add(moduleInfoLeft);
						RunModuleInfo moduleInfoUpper = default(RunModuleInfo);
						moduleInfoUpper.strModulePosition = "UpperModule";
						moduleInfoUpper.strDataType = Resources.Upper;
						moduleInfoUpper.iPosition = 2;
						moduleInfoUpper.iModuleNumber = _leftModule.ModuleNumber;
						moduleInfoUpper.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoUpper.iModuleNumber);
						moduleInfoUpper.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoUpper.iModuleNumber);
						moduleInfoUpper.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoUpper.iModuleNumber, moduleInfoUpper.toUnit);
						moduleInfoUpper.exportData = false;
						_moduleInfoList.Add(moduleInfoUpper);
					}
					else if (_leftModule.Type == DownloadChassisRunsForm.GraphModule.Module.BARO)
					{
						// BARO entries use iPosition 3 and a companion prefixed "BAROModule".
						RunModuleInfo moduleInfoLeft = default(RunModuleInfo);
						moduleInfoLeft.strModulePosition = "LeftScale";
						moduleInfoLeft.strDataType = Resources.BARO;
						moduleInfoLeft.iPosition = 3;
						moduleInfoLeft.exportData = true;
						moduleInfoLeft.iModuleNumber = _leftModule.ModuleNumber;
						moduleInfoLeft.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLeft.iModuleNumber);
						moduleInfoLeft.toUnit = _leftUnit;
						moduleInfoLeft.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLeft.iModuleNumber, moduleInfoLeft.toUnit);
						moduleInfoLeft.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoLeft.iModuleNumber));
						moduleInfoLeft.scale = DownloadChassisRunsForm.ExportScale.Left;
						_moduleInfoList.Add(moduleInfoLeft);
						RunModuleInfo moduleInfoBARO = default(RunModuleInfo);
						moduleInfoBARO.strModulePosition = "BAROModule";
						moduleInfoBARO.strDataType = Resources.BARO;
						moduleInfoBARO.iPosition = 3;
						moduleInfoBARO.iModuleNumber = _leftModule.ModuleNumber;
						moduleInfoBARO.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoBARO.iModuleNumber);
						moduleInfoBARO.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoBARO.iModuleNumber);
						moduleInfoBARO.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoBARO.iModuleNumber, moduleInfoBARO.toUnit);
						moduleInfoBARO.exportData = false;
						_moduleInfoList.Add(moduleInfoBARO);
					}
				}
				// Mirrors the left branch with "RightScale", _rightUnit and the Right scale.
				// Companions reuse the prefixes LowerModule, UpperModule and BAROModule. When both
				// axes add one, two entries share a prefix; the later Add of the same key throws,
				// is caught, and the first entry's value stays.
				if (_rightChecked && (_rightModule != null))
				{
					if (_rightModule.Type == DownloadChassisRunsForm.GraphModule.Module.Differential)
					{
						RunModuleInfo moduleInfoRight = default(RunModuleInfo);
						moduleInfoRight.strModulePosition = "RightScale";
						moduleInfoRight.strDataType = Resources.Differential;
						moduleInfoRight.exportData = true;
						moduleInfoRight.iModuleNumber = _rightModule.ModuleNumber;
						moduleInfoRight.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoRight.iModuleNumber);
						moduleInfoRight.toUnit = _rightUnit;
						moduleInfoRight.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoRight.iModuleNumber, moduleInfoRight.toUnit);
						moduleInfoRight.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoRight.iModuleNumber));
						moduleInfoRight.bMeasurement = true;
						moduleInfoRight.bDiff = true;
						moduleInfoRight.scale = DownloadChassisRunsForm.ExportScale.Right;
						_moduleInfoList.Add(moduleInfoRight);
						RunModuleInfo moduleInfoLower = default(RunModuleInfo);
						moduleInfoLower.strModulePosition = "LowerModule";
						moduleInfoLower.strDataType = Resources.Lower;
						moduleInfoLower.iPosition = 1;
						moduleInfoLower.iModuleNumber = 0;
						moduleInfoLower.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLower.iModuleNumber);
						moduleInfoLower.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoLower.iModuleNumber);
						moduleInfoLower.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLower.iModuleNumber, moduleInfoLower.toUnit);
						moduleInfoLower.exportData = false;
						_moduleInfoList.Add(moduleInfoLower);
						RunModuleInfo moduleInfoUpper = default(RunModuleInfo);
						moduleInfoUpper.strModulePosition = "UpperModule";
						moduleInfoUpper.strDataType = Resources.Upper;
						moduleInfoUpper.iPosition = 2;
						moduleInfoUpper.iModuleNumber = 1;
						moduleInfoUpper.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoUpper.iModuleNumber);
						moduleInfoUpper.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoUpper.iModuleNumber);
						moduleInfoUpper.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoUpper.iModuleNumber, moduleInfoUpper.toUnit);
						moduleInfoUpper.exportData = false;
						_moduleInfoList.Add(moduleInfoUpper);
					}
					else if (_rightModule.Type == DownloadChassisRunsForm.GraphModule.Module.Average)
					{
						RunModuleInfo moduleInfoRightAverage = default(RunModuleInfo);
						moduleInfoRightAverage.strModulePosition = "RightScale";
						moduleInfoRightAverage.exportData = true;
						moduleInfoRightAverage.iModuleNumber = _rightModule.ModuleNumber;
						moduleInfoRightAverage.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoRightAverage.iModuleNumber);
						moduleInfoRightAverage.toUnit = _rightUnit;
						moduleInfoRightAverage.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoRightAverage.iModuleNumber, moduleInfoRightAverage.toUnit);
						moduleInfoRightAverage.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoRightAverage.iModuleNumber));
						moduleInfoRightAverage.bMeasurement = true;
						moduleInfoRightAverage.bAvg = true;
						moduleInfoRightAverage.scale = DownloadChassisRunsForm.ExportScale.Right;
						if (_rightModule.Position == 1)
						{
							moduleInfoRightAverage.iPosition = 1;
							moduleInfoRightAverage.strDataType = Resources.Lower + " " + Resources.Average;
							RunModuleInfo moduleInfoLower = default(RunModuleInfo);
							moduleInfoLower.strModulePosition = "LowerModule";
							moduleInfoLower.strDataType = Resources.Lower;
							moduleInfoLower.iPosition = 1;
							moduleInfoLower.iModuleNumber = 0;
							moduleInfoLower.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLower.iModuleNumber);
							moduleInfoLower.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoLower.iModuleNumber);
							moduleInfoLower.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLower.iModuleNumber, moduleInfoLower.toUnit);
							moduleInfoLower.exportData = false;
							_moduleInfoList.Add(moduleInfoLower);
						}
						else if (_rightModule.Position == 2)
						{
							moduleInfoRightAverage.iPosition = 2;
							moduleInfoRightAverage.strDataType = Resources.Upper + " " + Resources.Average;
							RunModuleInfo moduleInfoUpper = default(RunModuleInfo);
							moduleInfoUpper.strModulePosition = "UpperModule";
							moduleInfoUpper.strDataType = Resources.Upper;
							moduleInfoUpper.iPosition = 2;
							moduleInfoUpper.iModuleNumber = 1;
							moduleInfoUpper.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoUpper.iModuleNumber);
							moduleInfoUpper.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoUpper.iModuleNumber);
							moduleInfoUpper.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoUpper.iModuleNumber, moduleInfoUpper.toUnit);
							moduleInfoUpper.exportData = false;
							_moduleInfoList.Add(moduleInfoUpper);
						}
						_moduleInfoList.Add(moduleInfoRightAverage);
					}
					else if (_rightModule.Type == DownloadChassisRunsForm.GraphModule.Module.Lower)
					{
						RunModuleInfo moduleInfoRight = default(RunModuleInfo);
						moduleInfoRight.strModulePosition = "RightScale";
						moduleInfoRight.strDataType = Resources.Lower;
						moduleInfoRight.iPosition = 1;
						moduleInfoRight.exportData = true;
						moduleInfoRight.iModuleNumber = _rightModule.ModuleNumber;
						moduleInfoRight.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoRight.iModuleNumber);
						moduleInfoRight.toUnit = _rightUnit;
						moduleInfoRight.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoRight.iModuleNumber, moduleInfoRight.toUnit);
						moduleInfoRight.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoRight.iModuleNumber));
						moduleInfoRight.scale = DownloadChassisRunsForm.ExportScale.Right;
						_moduleInfoList.Add(moduleInfoRight);
						RunModuleInfo moduleInfoLower = default(RunModuleInfo);
						moduleInfoLower.strModulePosition = "LowerModule";
						moduleInfoLower.strDataType = Resources.Lower;
						moduleInfoLower.iPosition = 1;
						moduleInfoLower.iModuleNumber = _rightModule.ModuleNumber;
						moduleInfoLower.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoLower.iModuleNumber);
						moduleInfoLower.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoLower.iModuleNumber);
						moduleInfoLower.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoLower.iModuleNumber, moduleInfoLower.toUnit);
						moduleInfoLower.exportData = false;
						_moduleInfoList.Add(moduleInfoLower);
					}
					else if (_rightModule.Type == DownloadChassisRunsForm.GraphModule.Module.Upper)
					{
						RunModuleInfo moduleInfoRight = default(RunModuleInfo);
						moduleInfoRight.strModulePosition = "RightScale";
						moduleInfoRight.strDataType = Resources.Upper;
						moduleInfoRight.iPosition = 2;
						moduleInfoRight.exportData = true;
						moduleInfoRight.iModuleNumber = _rightModule.ModuleNumber;
						moduleInfoRight.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoRight.iModuleNumber);
						moduleInfoRight.toUnit = _rightUnit;
						moduleInfoRight.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoRight.iModuleNumber, moduleInfoRight.toUnit);
						moduleInfoRight.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoRight.iModuleNumber));
						moduleInfoRight.scale = DownloadChassisRunsForm.ExportScale.Right;
						_moduleInfoList.Add(moduleInfoRight);
						RunModuleInfo moduleInfoUpper = default(RunModuleInfo);
						moduleInfoUpper.strModulePosition = "UpperModule";
						moduleInfoUpper.strDataType = Resources.Upper;
						moduleInfoUpper.iPosition = 2;
						moduleInfoUpper.iModuleNumber = _rightModule.ModuleNumber;
						moduleInfoUpper.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoUpper.iModuleNumber);
						moduleInfoUpper.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoUpper.iModuleNumber);
						moduleInfoUpper.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoUpper.iModuleNumber, moduleInfoUpper.toUnit);
						moduleInfoUpper.exportData = false;
						_moduleInfoList.Add(moduleInfoUpper);
					}
					else if (_rightModule.Type == DownloadChassisRunsForm.GraphModule.Module.BARO)
					{
						RunModuleInfo moduleInfoRight = default(RunModuleInfo);
						moduleInfoRight.strModulePosition = "RightScale";
						moduleInfoRight.strDataType = Resources.BARO;
						moduleInfoRight.iPosition = 3;
						moduleInfoRight.exportData = true;
						moduleInfoRight.iModuleNumber = _rightModule.ModuleNumber;
						moduleInfoRight.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoRight.iModuleNumber);
						moduleInfoRight.toUnit = _rightUnit;
						moduleInfoRight.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoRight.iModuleNumber, moduleInfoRight.toUnit);
						moduleInfoRight.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoRight.iModuleNumber));
						moduleInfoRight.scale = DownloadChassisRunsForm.ExportScale.Right;
						_moduleInfoList.Add(moduleInfoRight);
						// The variable is reset for the companion. The entry appended just above
						// is a copy held by the list, so resetting the variable leaves it
						// unchanged.
						moduleInfoRight = default(RunModuleInfo);
						moduleInfoRight.strModulePosition = "BAROModule";
						moduleInfoRight.strDataType = Resources.BARO;
						moduleInfoRight.iPosition = 3;
						moduleInfoRight.iModuleNumber = _rightModule.ModuleNumber;
						moduleInfoRight.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoRight.iModuleNumber);
						moduleInfoRight.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoRight.iModuleNumber);
						moduleInfoRight.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoRight.iModuleNumber, moduleInfoRight.toUnit);
						moduleInfoRight.exportData = false;
						_moduleInfoList.Add(moduleInfoRight);
					}
				}
				// The BARO checkbox adds an export entry on its own BARO scale with
				// _baroExportUnit. Its "BAROModule" companion can share its prefix with one added
				// by a BARO left or right axis.
				if (_baroChecked && (_baroModule != null))
				{
					RunModuleInfo moduleInfoBAROExport = default(RunModuleInfo);
					moduleInfoBAROExport.strModulePosition = "BAROExport";
					moduleInfoBAROExport.strDataType = Resources.BARO;
					moduleInfoBAROExport.iPosition = 3;
					moduleInfoBAROExport.exportData = true;
					moduleInfoBAROExport.iModuleNumber = _baroModule.ModuleNumber;
					moduleInfoBAROExport.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoBAROExport.iModuleNumber);
					moduleInfoBAROExport.toUnit = _baroExportUnit;
					moduleInfoBAROExport.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoBAROExport.iModuleNumber, moduleInfoBAROExport.toUnit);
					moduleInfoBAROExport.samples = new List<float>(_chassis.RunSamples(_runNumber, moduleInfoBAROExport.iModuleNumber));
					moduleInfoBAROExport.scale = DownloadChassisRunsForm.ExportScale.BARO;
					_moduleInfoList.Add(moduleInfoBAROExport);
					RunModuleInfo moduleInfoBARO = default(RunModuleInfo);
					moduleInfoBARO.strModulePosition = "BAROModule";
					moduleInfoBARO.strDataType = Resources.BARO;
					moduleInfoBARO.iPosition = 3;
					moduleInfoBARO.iModuleNumber = _baroModule.ModuleNumber;
					moduleInfoBARO.fromUnit = _chassis.RunBaseUnit(_runNumber, moduleInfoBARO.iModuleNumber);
					moduleInfoBARO.toUnit = _chassis.RunDefaultUnit(_runNumber, moduleInfoBARO.iModuleNumber);
					moduleInfoBARO.strPrecision = "f" + _chassis.RunModulePrecision(_runNumber, moduleInfoBARO.iModuleNumber, moduleInfoBARO.toUnit);
					moduleInfoBARO.exportData = false;
					_moduleInfoList.Add(moduleInfoBARO);
				}
				// For each exported average, any exported plain entry (neither average nor
				// measurement) at the same iPosition is marked bRaw and moved to the end. Example:
				// left Average at Position 1 with right Lower gives [LowerModule, LeftScale avg,
				// RightScale, LowerModule]. RightScale matches at j=2 and moves to index 3, is
				// revisited at j=3 and moved again to the same end slot.
				for (int i = 0; i < _moduleInfoList.Count; i++)
				{
					// mInfo receives a copy of the list element, so setting bRaw on it only takes
					// effect once the copy is added back.
					RunModuleInfo mInfo;
					if (_moduleInfoList[i].bAvg && _moduleInfoList[i].exportData)
					{
						for (int j = 0; j < _moduleInfoList.Count; j++)
						{
							if (_moduleInfoList[i].iPosition == _moduleInfoList[j].iPosition && !_moduleInfoList[j].bAvg && !_moduleInfoList[j].bMeasurement && _moduleInfoList[j].exportData)
							{
								mInfo = _moduleInfoList[j];
								mInfo.bRaw = true;
								// Removing and re-adding is how the modified copy replaces the
								// original; assigning the field through the indexer's returned
								// copy would not change the stored element.
								_moduleInfoList.RemoveAt(j);
								_moduleInfoList.Add(mInfo);
							}
						}
					}
				}
				// First pass: only export entries produce per-position tags here, keyed by
				// strModulePosition, such as "[LeftScaleUnits]".
				foreach (RunModuleInfo rmi in _moduleInfoList)
				{
					if (rmi.exportData)
					{
						// bday is true when the entry's scale matches a checked axis. When it is
						// false, each tag of this entry is added with an empty TagData instead of
						// a value.
						bool bday = false;

                        if ((rmi.scale == DownloadChassisRunsForm.ExportScale.Left) && _leftChecked)
						{
							bday = true;
						}
                        else if ((rmi.scale == DownloadChassisRunsForm.ExportScale.Right) && _rightChecked)
						{
							bday = true;
						}
						else if ((rmi.scale == DownloadChassisRunsForm.ExportScale.BARO) && _baroChecked)
						{
							bday = true;
						}

                        // The chassis's sensor type for this module, not the graph module type,
                        // decides whether a tare or an average tag is produced.
                        ChassisnVision.SensorType type = _chassis.RunModuleType(_runNumber, rmi.iModuleNumber);
                        if (type == ChassisnVision.SensorType.DifferentialMeasurment)
						{
							try
							{
								// The tare is converted to the entry's target unit, rounded to the
								// module's precision for that unit, then formatted. With precision
								// 2, a converted 1.23456 becomes "1.23".
								float tare = _chassis.RunTare(_runNumber, rmi.iModuleNumber);
								int precision = _chassis.RunModulePrecision(_runNumber, rmi.iModuleNumber, rmi.toUnit);
								double dTare = Unit.Convert(tare, rmi.fromUnit, rmi.toUnit);
								dTare = Math.Round(dTare, precision);

                                // Dictionary.Add throws on a duplicate key. Each tag sits in its
                                // own try block, so a duplicate or a failing chassis lookup drops
                                // only that one tag and the rest are still added.
                                _dictTags.Add(string.Format("[{0}Tare]", rmi.strModulePosition), (bday ? new TagData(dTare.ToString(rmi.strPrecision)) : new TagData()));
							}
							catch
							{
							}
						}
						else if (type == ChassisnVision.SensorType.AverageMeasurement)
						{
							try
							{
								float fAverage = _chassis.RunAverage(_runNumber, rmi.iModuleNumber);
								int precision = _chassis.RunModulePrecision(_runNumber, rmi.iModuleNumber, rmi.toUnit);
								double dAverage = Unit.Convert(fAverage, rmi.fromUnit, rmi.toUnit);
								dAverage = Math.Round(dAverage, precision);
								_dictTags.Add(string.Format("[{0}Average]", rmi.strModulePosition), (bday ? new TagData(dAverage.ToString(rmi.strPrecision)) : new TagData()));
							}
							catch
							{

							}
						}
						try
						{
							// The data type text comes from the resource string chosen when the
							// entry was built, and is null for an average whose Position was
							// neither 1 nor 2.
							_dictTags.Add(string.Format("[{0}Datatype]", rmi.strModulePosition), bday ? new TagData(rmi.strDataType) : new TagData());
						}
						catch { }
						try
						{
							_dictTags.Add(string.Format("[{0}Model]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleModel(_runNumber, rmi.iModuleNumber)) : new TagData());
						}
						catch { }
						try
						{
							_dictTags.Add(string.Format("[{0}MessageStore]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleMessageStore(_runNumber, rmi.iModuleNumber)) : new TagData());
						}
						catch { }
						try
						{
							// A differential entry reports both physical modules: the serial of
							// module 0, then " / ", then the serial of module 1.
							if (rmi.bDiff)
							{
								string serialModule = string.Empty;
								serialModule = _chassis.RunModuleSerialNumber(_runNumber, 0) + " / " + _chassis.RunModuleSerialNumber(_runNumber, 1);
								_dictTags.Add(string.Format("[{0}SerialNumber]", rmi.strModulePosition), bday ? new TagData(serialModule) : new TagData());
							}
							else
							{
								_dictTags.Add(string.Format("[{0}SerialNumber]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleSerialNumber(_runNumber, rmi.iModuleNumber)) : new TagData());
							}
						}
						catch { }
						try
						{
							_dictTags.Add(string.Format("[{0}FirmwareVersion]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleFirmwareVersion(_runNumber, rmi.iModuleNumber)) : new TagData());
						}
						catch { }
						try
						{
							// An entry without a target unit gets an empty string rather than an
							// exception from ToString.
							_dictTags.Add(string.Format("[{0}Units]", rmi.strModulePosition), bday ? new TagData(rmi.toUnit != null ? rmi.toUnit.ToString() : string.Empty) : new TagData());
						}
						catch { }
						try
						{
							// The user span is formatted with five decimals (1.5 becomes
							// "1.50000") and is skipped entirely for UserAnalog sensors.
							if (type != ChassisnVision.SensorType.UserAnalog)
							{
								_dictTags.Add(string.Format("[{0}Userspan]", rmi.strModulePosition), bday ? new TagData((_chassis.RunModuleUserspan(_runNumber, rmi.iModuleNumber)).ToString("f5")) : new TagData());
							}
						}
						catch { }
						try
						{
							// Only these three sensor types get an offset tag.
							if ((type == ChassisnVision.SensorType.Cci) ||
								(type == ChassisnVision.SensorType.Honeywell) ||
								(type == ChassisnVision.SensorType.UserSerial))
							{
								// Firmware 12.9 or later qualifies: 12.9 and 13.0 pass, while 12.8
								// takes the else branch.
								if ((_chassis.FirmwareVersionMajor > 12) || ((_chassis.FirmwareVersionMajor == 12) && (_chassis.FirmwareVersionMinor >= 9)))
								{
									Unit baseunit = _chassis.RunBaseUnit(_runNumber, rmi.iModuleNumber);
									// The offset uses the module's export unit from the chassis,
									// not the entry's toUnit, and its precision is taken for that
									// export unit.
									Unit exportUnits = _chassis.RunExportUnit(_runNumber, rmi.iModuleNumber);
									int prec = _chassis.RunModulePrecision(_runNumber, rmi.iModuleNumber, exportUnits);
									double offset = Unit.Convert(_chassis.RunModuleUseroffset(_runNumber, rmi.iModuleNumber), baseunit, exportUnits);
									// The value and the unit's short name are joined by a space;
									// an offset of 0.5 with precision 2 prints "0.50" followed by
									// a space and the short name.
									_dictTags.Add(string.Format("[{0}Offset]", rmi.strModulePosition), bday ? new TagData(string.Format("{0} {1}", offset.ToString("f" + prec.ToString()), exportUnits.ShortName)) : new TagData());
								}
								else
								{
									// Older firmware gets an empty offset tag, whether or not bday
									// is set.
									_dictTags.Add(string.Format("[{0}Offset]", rmi.strModulePosition), new TagData());
								}
							}
						}
						catch { }
						// These three tags exist only when the target unit is a UserUnit. The
						// inner "is UserUnit" checks are therefore always true at this point.
						if (rmi.toUnit is UserUnit)
						{
							try
							{
								_dictTags.Add(string.Format("[{0}UserFactor]", rmi.strModulePosition), bday ? new TagData((rmi.toUnit is UserUnit ? ((UserUnit)rmi.toUnit).Slope.ToString("f5") : string.Empty)) : new TagData());
							}
							catch { }
							try
							{
								_dictTags.Add(string.Format("[{0}UserOffset]", rmi.strModulePosition), bday ? new TagData((rmi.toUnit is UserUnit ? ((UserUnit)rmi.toUnit).Offset.ToString("f5") : string.Empty)) : new TagData());
							}
							catch { }
							// The resolution is a digit count. For a count of 3 the format is "f3"
							// and the value 1/10^3, so the tag reads "0.001".
							string str = string.Format("f{0}", ((UserUnit)rmi.toUnit).Resolution);
							double res = 1 / Math.Pow(10, ((UserUnit)rmi.toUnit).Resolution);
							try
							{
								// Unlike the neighbouring tags, the resolution is added with its
								// value even when bday is false.
								_dictTags.Add(string.Format("[{0}UserResolution]", rmi.strModulePosition), new TagData(res.ToString(str)));
							}
							catch { }
						}
						try
						{
							// The calibration due date is passed with two date patterns, like the
							// run start time.
							_dictTags.Add(string.Format("[{0}CalDue]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleCalDue(_runNumber, rmi.iModuleNumber), "d-mmm-yy", "dd-MMM-yy") : new TagData());
						}
						catch { }
					}
				}
				// Second pass: companion entries (exportData false) get the same kinds of tags
				// under their own prefixes. This fills tags such as "[LowerModuleSerialNumber]"
				// after the export entries have claimed their keys.
				foreach (RunModuleInfo rmi in _moduleInfoList)
				{
					if (!rmi.exportData)
					{
						// Companions are always filled; there is no checkbox test here.
						bool bday = true;
						ChassisnVision.SensorType type = _chassis.RunModuleType(_runNumber, rmi.iModuleNumber);
						if (type == ChassisnVision.SensorType.DifferentialMeasurment)
						{
							try
							{
								float tare = _chassis.RunTare(_runNumber, rmi.iModuleNumber);
								int precision = _chassis.RunModulePrecision(_runNumber, rmi.iModuleNumber, rmi.toUnit);
								// As in the first pass, the tare is converted to the companion's
								// default unit and rounded to its precision for that unit.
								double dTare = Unit.Convert(tare, rmi.fromUnit, rmi.toUnit);
								dTare = Math.Round(dTare, precision);
								_dictTags.Add(string.Format("[{0}Tare]", rmi.strModulePosition), (bday ? new TagData(dTare.ToString(rmi.strPrecision)) : new TagData()));
							}
							catch
							{
							}
						}
						else if (type == ChassisnVision.SensorType.AverageMeasurement)
						{
							try
							{
								float fAverage = _chassis.RunAverage(_runNumber, rmi.iModuleNumber);
								int precision = _chassis.RunModulePrecision(_runNumber, rmi.iModuleNumber, rmi.toUnit);
								double dAverage = Unit.Convert(fAverage, rmi.fromUnit, rmi.toUnit);
								dAverage = Math.Round(dAverage, precision);
								_dictTags.Add(string.Format("[{0}Average]", rmi.strModulePosition), (bday ? new TagData(dAverage.ToString(rmi.strPrecision)) : new TagData()));
							}
							catch
							{

							}
						}
						try
						{
							// The data type key here is spelled "DataType", while the first pass
							// uses "Datatype". Companion prefixes never match export prefixes, so
							// the two spellings produce separate keys.
							_dictTags.Add(string.Format("[{0}DataType]", rmi.strModulePosition), bday ? new TagData(rmi.strDataType) : new TagData());
						}
						catch { }
						int precis = _chassis.RunModulePrecision(_runNumber, rmi.iModuleNumber, rmi.toUnit);
						try
						{
							_dictTags.Add(string.Format("[{0}Model]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleModel(_runNumber, rmi.iModuleNumber)) : new TagData());
						}
						catch { }
						try
						{
							_dictTags.Add(string.Format("[{0}MessageStore]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleMessageStore(_runNumber, rmi.iModuleNumber)) : new TagData());
						}
						catch { }
						try
						{
							// Companions never have bDiff set, so the serial is always that of the
							// companion's own module number.
							_dictTags.Add(string.Format("[{0}SerialNumber]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleSerialNumber(_runNumber, rmi.iModuleNumber)) : new TagData());
						}
						catch { }
						try
						{
							if (type != ChassisnVision.SensorType.UserAnalog)
							{
								_dictTags.Add(string.Format("[{0}Userspan]", rmi.strModulePosition), bday ? new TagData((_chassis.RunModuleUserspan(_runNumber, rmi.iModuleNumber)).ToString("f5")) : new TagData());
							}
						}
						catch { }
						try
						{
							if ((type == ChassisnVision.SensorType.Cci) ||
								(type == ChassisnVision.SensorType.Honeywell) ||
								(type == ChassisnVision.SensorType.UserSerial))
							{
								// The same firmware rule as the first pass: 12.9 and later get a
								// converted offset with its unit's short name.
								if ((_chassis.FirmwareVersionMajor > 12) || ((_chassis.FirmwareVersionMajor == 12) && (_chassis.FirmwareVersionMinor >= 9)))
								{
									Unit baseunit = _chassis.RunBaseUnit(_runNumber, rmi.iModuleNumber);
									Unit exportUnits = _chassis.RunExportUnit(_runNumber, rmi.iModuleNumber);
									int prec = _chassis.RunModulePrecision(_runNumber, rmi.iModuleNumber, exportUnits);
									double offset = Unit.Convert(_chassis.RunModuleUseroffset(_runNumber, rmi.iModuleNumber), baseunit, exportUnits);
									_dictTags.Add(string.Format("[{0}Offset]", rmi.strModulePosition), bday ? new TagData(string.Format("{0} {1}", offset.ToString("f" + prec.ToString()), exportUnits.ShortName)) : new TagData());
								}
								else
								{
									_dictTags.Add(string.Format("[{0}Offset]", rmi.strModulePosition), new TagData());
								}
							}
						}
						catch { }
						try
						{
							_dictTags.Add(string.Format("[{0}FirmwareVersion]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleFirmwareVersion(_runNumber, rmi.iModuleNumber)) : new TagData());
						}
						catch { }
						try
						{
							_dictTags.Add(string.Format("[{0}Units]", rmi.strModulePosition), bday ? new TagData(rmi.toUnit != null ? rmi.toUnit.ToString() : string.Empty) : new TagData());
						}
						catch { }
                        // As in the first pass, the user factor, offset and resolution tags are
                        // added only when the companion's default unit is a UserUnit.
                        if (rmi.toUnit is UserUnit)
						{
							try
							{
								_dictTags.Add(string.Format("[{0}UserFactor]", rmi.strModulePosition), bday ? new TagData((rmi.toUnit is UserUnit ? ((UserUnit)rmi.toUnit).Slope.ToString("f5") : string.Empty)) : new TagData());
							}
							catch
							{
							}
							try
							{
								_dictTags.Add(string.Format("[{0}UserOffset]", rmi.strModulePosition), bday ? new TagData((rmi.toUnit is UserUnit ? ((UserUnit)rmi.toUnit).Offset.ToString("f5") : string.Empty)) : new TagData());
							}
							catch
							{
							}
							string str = string.Format("f{0}", ((UserUnit)rmi.toUnit).Resolution);
							double res = 1 / Math.Pow(10, ((UserUnit)rmi.toUnit).Resolution);
							try
							{
								_dictTags.Add(string.Format("[{0}UserResolution]", rmi.strModulePosition), new TagData(res.ToString(str)));
							}
							catch
							{
							}
						}
						try
						{
							// The last tag for each companion. A duplicate prefix makes this Add
							// throw like the others, and it is swallowed the same way.
							_dictTags.Add(string.Format("[{0}CalDue]", rmi.strModulePosition), bday ? new TagData(_chassis.RunModuleCalDue(_runNumber, rmi.iModuleNumber), "d-mmm-yy", "dd-MMM-yy") : new TagData());
						}
						catch { }
					}
				}
			}
		}
	}
}
