using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class RemoteModule
{
	private string baseUnit;
	private string baseUnitPrecision;
	private DateTime calibrationDateField;
	private bool calibrationDateFieldSpecified;
	private DateTime calibrationDueField;
	private bool calibrationDueFieldSpecified;
	private string calibrationWarningDaysField;
	private string firmwareVersionField;
	private string modelField;
	private decimal offsetField;
	private bool offsetFieldSpecified;
	private string overpressureCount;
	private string serialNumberField;
	private decimal spanField;
	private bool spanFieldSpecified;
	private string availableUnitsField;
	private RemoteModuleUserDefinedUnit userDefinedUnitField;

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string BaseUnit
	{
		get { return baseUnit; }
		set { baseUnit = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified, DataType = "integer")]
	public string BaseUnitPrecision
	{
		get { return baseUnitPrecision; }
		set { baseUnitPrecision = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public DateTime CalibrationDate
	{
		get { return calibrationDateField; }
		set { calibrationDateField = value; }
	}

	[XmlIgnore]
	public bool CalibrationDateSpecified
	{
		get { return calibrationDateFieldSpecified; }
		set { calibrationDateFieldSpecified = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public DateTime CalibrationDue
	{
		get { return calibrationDueField; }
		set { calibrationDueField = value; }
	}

	[XmlIgnore]
	public bool CalibrationDueSpecified
	{
		get { return calibrationDueFieldSpecified; }
		set { calibrationDueFieldSpecified = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified, DataType = "integer")]
	public string CalibrationWarningDays
	{
		get { return calibrationWarningDaysField; }
		set { calibrationWarningDaysField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string FirmwareVersion
	{
		get { return firmwareVersionField; }
		set { firmwareVersionField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string Model
	{
		get { return modelField; }
		set { modelField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public decimal Offset
	{
		get { return offsetField; }
		set { offsetField = value; }
	}

	[XmlIgnore]
	public bool OffsetSpecified
	{
		get { return offsetFieldSpecified; }
		set { offsetFieldSpecified = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified, DataType = "integer")]
	public string OverpressureCount
	{
		get { return overpressureCount; }
		set { overpressureCount = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified, DataType = "integer")]
	public string SerialNumber
	{
		get { return serialNumberField; }
		set { serialNumberField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public decimal Span
	{
		get { return spanField; }
		set { spanField = value; }
	}

	[XmlIgnore]
	public bool SpanSpecified
	{
		get { return spanFieldSpecified; }
		set { spanFieldSpecified = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string AvailableUnits
	{
		get { return availableUnitsField; }
		set { availableUnitsField = value; }
	}

	[XmlElement("UserDefinedUnit", Form = XmlSchemaForm.Unqualified)]
	public RemoteModuleUserDefinedUnit UserDefinedUnit
	{
		get { return userDefinedUnitField; }
		set { userDefinedUnitField = value; }
	}
}

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class RemoteModuleUserDefinedUnit
{
	private decimal slopeField;
	private decimal offsetField;
	private string resolutionField;

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public decimal Slope
	{
		get { return slopeField; }
		set { slopeField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public decimal Offset
	{
		get { return offsetField; }
		set { offsetField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified, DataType = "integer")]
	public string Resolution
	{
		get { return resolutionField; }
		set { resolutionField = value; }
	}
}

[Serializable]
[GeneratedCode("xsd", "4.6.1055.0")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class NewDataSet
{
	private RemoteModule[] itemsField;

	[XmlElement("RemoteModule")]
	public RemoteModule[] Items
	{
		get { return itemsField; }
		set { itemsField = value; }
	}
}
