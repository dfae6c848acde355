using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;

[Serializable]
[GeneratedCode("xsd", "4.0.30319.33440")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
[XmlRoot(Namespace = "", IsNullable = false)]
public class Device
{
	private string gUIDField;
	private string modelField;
	private string partNumberField;
	private string serialNumberField;
	private string firmwareVersionField;
	private string settingsFileField;
	private DeviceModule[] moduleField;

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string GUID
	{
		get { return gUIDField; }
		set { gUIDField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string Model
	{
		get { return modelField; }
		set { modelField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string PartNumber
	{
		get { return partNumberField; }
		set { partNumberField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string SerialNumber
	{
		get { return serialNumberField; }
		set { serialNumberField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string FirmwareVersion
	{
		get { return firmwareVersionField; }
		set { firmwareVersionField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string SettingsFile
	{
		get { return settingsFileField; }
		set { settingsFileField = value; }
	}

	[XmlElement("Module", Form = XmlSchemaForm.Unqualified)]
	public DeviceModule[] Module
	{
		get { return moduleField; }
		set { moduleField = value; }
	}
}

[Serializable]
[GeneratedCode("xsd", "4.0.30319.33440")]
[DebuggerStepThrough]
[DesignerCategory("code")]
[XmlType(AnonymousType = true)]
public class DeviceModule
{
	private string serialNumberField;
	private string partNumberField;
	private string baseUnitField;
	private int baseUnitPrecisionField;
	private string typeField;
	private int overpressureCountField;

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string SerialNumber
	{
		get { return serialNumberField; }
		set { serialNumberField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string PartNumber
	{
		get { return partNumberField; }
		set { partNumberField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string Type
	{
		get { return typeField; }
		set { typeField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public string BaseUnit
	{
		get { return baseUnitField; }
		set { baseUnitField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public int BaseUnitPrecision
	{
		get { return baseUnitPrecisionField; }
		set { baseUnitPrecisionField = value; }
	}

	[XmlElement(Form = XmlSchemaForm.Unqualified)]
	public int OverpressureCount
	{
		get { return overpressureCountField; }
		set { overpressureCountField = value; }
	}
}
