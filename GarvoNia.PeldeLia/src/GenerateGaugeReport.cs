/*
 * Builds an HTML report that sets each device setting's initial value beside its last written
 * value, for a chassis property bag and for each supported module bag inside it, and can then turn
 * that HTML into a PDF. GenerateTempReport copies an embedded logo image to a temp file, and
 * GenerateReport loads an embedded HTML template, detaches its identity and details div blocks,
 * fills the page title and logo, and appends one filled copy of those blocks for the chassis and
 * one for each supported module. FillIdentityTable, FillDetailsTableHeader and the two AddRow
 * overloads find template cells by their class attribute and append cells and rows to them.
 * As-left values that differ from the as-received ones are wrapped in bold. HtmlToPdf takes the
 * written HTML path and exports it through a DevExpress document server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Reflection;
using System.Xml.Linq;
using GarvoNia.Chassis;
using GarvoNia.Chassis.Common.Settings;
using GarvoNia.Common;
using GarvoNia.Chassis.Common.Settings.PropPrimatives;
using System.Security.Cryptography;
using System.Security;
using DevExpress.XtraRichEdit;
using DevExpress.XtraPrinting;
using Humanizer;
using Resources = GarvoNia.PeldeLia.Properties;

namespace GarvoNia.PeldeLia
{
    /// <summary>
    /// Holds no state of its own; every method works on a freshly loaded template or on deep copies
    /// of it, and shares only the name constants below.
    /// </summary>
    public static class GenerateGaugeReport
    {
        /// <summary>
        /// Class values that mark the two reusable blocks in the template; GenerateReport matches
        /// them exactly and detaches both so they can be copied once for each device.
        /// </summary>
        private const string DIV_IDENTITY = "div_identity";
        private const string DIV_DETAILS = "div_details";
        /// <summary>
        /// Table class values, searched for inside each copied div to find where rows are appended.
        /// </summary>
        private const string TABLE_IDENTITY = "tb_identity";
        private const string TABLE_DETAILS = "tb_details";
        /// <summary>
        /// Header cell class values that FillIdentityTable and FillDetailsTableHeader look up to
        /// insert header text.
        /// </summary>
        private const string COL_HEADER_DESCRIPTION = "header_description";
        private const string COL_HEADER_VALUE = "header_value";
        private const string COL_HEADER_AR = "header_ar";
        private const string COL_HEADER_AL = "header_al";
        private const string ROW_IDENTITY_HEADER = "identity_header";
        private const string ROW_DETAILS_HEADER = "details_header";
        /// <summary>
        /// Row class values; AddRow picks one from its isEvenRow flag so the template's styles can
        /// shade rows alternately.
        /// </summary>
        private const string ROW_EVEN = "row_even";
        private const string ROW_ODD = "row_odd";
        /// <summary>
        /// Ids that GenerateReport looks up: the img element whose src gets the logo path and the
        /// div that receives the title text.
        /// </summary>
        private const string ID_CRYSTAL_IMG = "crystal_image";
        private const string ID_TITLE = "title";
        private const string HTML_DIV = "div";
        private const string HTML_TABLE = "table";
        private const string HTML_CLASS = "class";
        private const string HTML_ID = "id";
        private const string HTML_ROW = "tr";
        private const string HTML_COL_HEADER = "th";
        private const string HTML_COL = "td";
        private const string HTML_TITLE = "title";
        private const string HTML_STYLE = "style";
        private const string HTML_IMG = "img";
        private const string HTML_SRC = "src";
        private const string HTML_BREAK = "br";
        private const string HTML_BOLD = "b";
        /// <summary>
        /// Parsed once and reused by GetModuleDiv to start each module section on a new printed
        /// page.
        /// </summary>
        private static readonly XElement HTML_PAGE_BREAK_ELEMENT = XElement.Parse("<p style=\"page-break-before: always\"/>");

        /// <summary>
        /// Generate as-recieved/as-left report. Output the report to a temporary file.
        /// </summary>
        /// <returns>Temp output file</returns>
        public static string GenerateTempReport(PropBag propBag)
        {
            // GetTempFileName makes a unique name; ChangeExtension only rewrites the path string,
            // giving a matching path ending in .html for the report.
            string outFilename = Path.GetTempFileName();
            outFilename = Path.ChangeExtension(outFilename, "html");

            // The logo gets its own temp path, and GenerateReport writes that path straight into
            // the img src, so the HTML points at a local file and does not embed the image.
            string crystalLogo = Path.GetTempFileName();
            crystalLogo = Path.ChangeExtension(crystalLogo, "gif");

            //Extract logo to file
            using (Stream stream = Assembly.GetExecutingAssembly().
                    GetManifestResourceStream("GarvoNia.PeldeLia.Templates.crystal_logo_arAlReport.gif"))
            using (Stream file = File.OpenWrite(crystalLogo))
                stream.CopyTo(file);


            // The using block closes the writer before the path is returned, so the file is
            // complete when a caller such as HtmlToPdf opens it.
            using (StreamWriter writer = new StreamWriter(outFilename))
            {
                // The whole report is built in memory as one string and written in one call.
                writer.Write(GenerateReport(propBag, crystalLogo));
            }

            return outFilename;
        }

        /// <summary>
        /// Genertes an as-recieved/as-left report based on the given propbag.
        /// </summary>
        private static string GenerateReport(PropBag propBag, string crystalLogoUri)
        {
            // XDocument.Load parses strictly, so the HTML template must be well-formed XML; an
            // unclosed tag such as a bare <br> makes it throw.
            XDocument xdoc;
            using (Stream stream = Assembly.GetExecutingAssembly().
                    GetManifestResourceStream("GarvoNia.PeldeLia.Templates.ar_alTemplate.html"))
            {
                xdoc = XDocument.Load(stream);
            }
            // Picks the first div whose class attribute is exactly div_identity; First throws
            // InvalidOperationException if the template has none.
            var identityTemplate = xdoc.Descendants(HTML_DIV).Select(x => new { x, attribute = x.Attribute(HTML_CLASS) })
                                                             .Where(a => a.attribute != null && a.attribute.Value == DIV_IDENTITY)
                                                             .Select(a => a.x).First();
            // Detaching keeps the blank template out of the output, while the detached element
            // stays usable as the source for deep copies in GetChassisDiv and GetModuleDiv.
            identityTemplate.Remove();

            var detailsTemplate = xdoc.Descendants(HTML_DIV).Select(x => new { x, attribute = x.Attribute(HTML_CLASS) })
                                                            .Where(a => a.attribute != null && a.attribute.Value == DIV_DETAILS)
                                                            .Select(a => a.x).First();
            detailsTemplate.Remove();

            // The title uses the chassis serial number, filled into the resource format string,
            // for example at its {0} slot.
            string sn = (string)propBag.GetCurrentValue("PROPKEY_SERIAL_NUMBER");
            string title = String.Format(Resources.ar_al_report.Title, sn);
            // The same title string goes into the page's title element and into the div with id
            // title.
            xdoc?.Descendants(HTML_TITLE)?.First()?.Add(title);
            xdoc?.Descendants(HTML_DIV)?.Select(x => new { x, xAttribute = x.Attribute(HTML_ID) })?.Where(a => a.xAttribute != null && a.xAttribute.Value == ID_TITLE)?.Select(a => a.x)?.First()?.Add(title);
            // The logo path is set as the src as given, a plain file system path.
            xdoc?.Descendants(HTML_IMG)?.Where(x => x.Attribute(HTML_ID).Value == ID_CRYSTAL_IMG)?.First()?.SetAttributeValue(HTML_SRC, crystalLogoUri);

            // The chassis section is appended first, so it always comes before the module
            // sections, which follow in the order of the bags in propBag.Props.
            xdoc.Root.Add(GetChassisDiv(identityTemplate, detailsTemplate, propBag));

            // Only entries of the bag's Props that are themselves PropBag instances become
            // candidate module sections.
            foreach (PropBase p in propBag.Props.Where(p => p is PropBag))
            {
                PropBag pb = (PropBag)p;
                // A child bag with no module type stays as Unknown. Unknown is not listed in the switch
                // below, so that bag adds no section.
                Modules.ModuleBase.ModuleTypes type = Modules.ModuleBase.ModuleTypes.Unknown;
                if (pb.Contains("PROPKEY_MODULETYPE"))
                {
                    type = (Modules.ModuleBase.ModuleTypes)pb.GetCurrentValue("PROPKEY_MODULETYPE");
                }
                // Only these three module types get a section; every other value, including
                // Unknown, adds nothing.
                switch (type)
                {
                    case Modules.ModuleBase.ModuleTypes.AnalogModule:
                    case Modules.ModuleBase.ModuleTypes.RTD100:
                    case Modules.ModuleBase.ModuleTypes.BARO:
                        xdoc.Root.Add(GetModuleDiv(identityTemplate, detailsTemplate, pb, type));
                        break;
                }
            }
            return xdoc.ToString();
        }

        /// <summary>
        /// Formats an identity and details table for the chassis props.
        /// </summary>
        private static XElement GetChassisDiv(XElement identityTemplate, XElement detailsTemplate, PropBag propBag)
        {
            // new XElement(template) makes a deep copy on each call, so the detached templates
            // stay unfilled for the next device; the two br elements space the tables apart.
            XElement div = new XElement(HTML_DIV, (new XElement(identityTemplate)), new XElement(HTML_BREAK), (new XElement(detailsTemplate)), new XElement(HTML_BREAK));
            // SelectMany pairs each table with its class attribute, so tables without one drop
            // out; First throws if the copied template holds no table of that class.
            XElement identityTable = div.Descendants(HTML_TABLE).SelectMany(x => x.Attributes(HTML_CLASS), (x, y) => new { x, y })
                                .Where(a => a.y.Value == TABLE_IDENTITY)
                                .Select(a => a.x).First();
            XElement detailsTable = div.Descendants(HTML_TABLE).SelectMany(x => x.Attributes(HTML_CLASS), (x, y) => new { x, y })
                                .Where(a => a.y.Value == TABLE_DETAILS)
                                .Select(a => a.x).First();

            // Identity values come from GetCurrentValue, while the details rows below use each
            // property's InitialValue and LastWrittenValue.
            string sn = (string)propBag.GetCurrentValue("PROPKEY_SERIAL_NUMBER");
            string model = (string)propBag.GetCurrentValue("PROPKEY_MODEL");
            string firmware = ((Firmware)propBag.GetCurrentValue("PROPKEY_FIRMWARE_VERSION")).FirmwareVersion;
            // false selects the chassis wording for the identity and details headers.
            FillIdentityTable(identityTable, false, sn, model, firmware);
            FillDetailsTableHeader(detailsTable, false);

            // The order of this list sets the order of the rows, and the index i also sets each
            // row's shading.
            List<string> chassisProps = new List<string>() { "PROPKEY_ADMIN_PASSWORD", "PROPKEY_SCREENLOCK_PASSWORD", "PROPKEY_MESSAGESTORE", "PROPKEY_SHOWCUSTOM_STARTUPSCREEN", "PROPKEY_SHOWSCREEN_NUMBER", "PROPKEY_RUNTAGS_ENABLED", "PROPKEY_AUTOSHUTOFF_TIMEOUT", "PROPKEY_BACKLIGHT", "PROPKEY_LOGGINGINTERVAL", "PROPKEY_SCREENS_ENABLED", "PROPKEY_RUNTAGS" };
            for (int i = 0; i < chassisProps.Count; i++)
            {
                // Keys missing from the bag are skipped but i still advances, so two rows in a row
                // can get the same shading.
                if (propBag.Contains(chassisProps[i]))
                {
                    PropObject p = (PropObject)propBag.GetProperty(chassisProps[i]);
                    string arValue = null;
                    string alValue = null;
                    string Description = null;
                    // null means the bold decision is made later by comparing the two display
                    // strings; the password case sets it directly because its as-received and
                    // as-left texts are different wordings and would never compare equal.
                    bool? retVal = null;
                    switch (p.Name)
                    {
                        // Sets the admin description and jumps to the screen lock case, whose null
                        // check keeps that description instead of overwriting it.
                        case "PROPKEY_ADMIN_PASSWORD":
                            if (Description is null) Description = Resources.ar_al_report.DescAdminPassword;
                            goto case "PROPKEY_SCREENLOCK_PASSWORD";
                        case "PROPKEY_SCREENLOCK_PASSWORD":
                            if (Description is null) Description = Resources.ar_al_report.DescScreenLockPassword;
                            // Only whether a password is set is shown; the stored number itself
                            // never appears in the report.
                            arValue = ((uint)p.InitialValue == 0u) ? Resources.ar_al_report.PasswordNotSet : Resources.ar_al_report.PasswordSet;
                            // Decided from the raw numbers, for example initial 1234 and last
                            // written 1234 gives false, so the as-left text is not bolded.
                            retVal = (uint)p.InitialValue != (uint)p.LastWrittenValue;
                            //If no pw set, at as-left screen
                            if ((uint)p.LastWrittenValue == 0)
                            {
                                // Last written zero gives Unset if a password existed before and
                                // RemainsUnset if both are zero.
                                alValue = ((uint)p.InitialValue != (uint)p.LastWrittenValue) ? Resources.ar_al_report.PasswordUnset
                                                                                             : Resources.ar_al_report.PasswordRemainsUnset;
                            }
                            //pw is/was set - still at as-left screen
                            else
                            {
                                // Last written nonzero gives Changed when it differs from the
                                // initial value and Unchanged when it is the same.
                                alValue = ((uint)p.InitialValue != (uint)p.LastWrittenValue) ? Resources.ar_al_report.PasswordChanged
                                                                                             : Resources.ar_al_report.PasswordUnchanged;
                            }
                            break;
                        case "PROPKEY_MESSAGESTORE":
                            Description = Resources.ar_al_report.DescMessageStore;
                            // Escaped because AddRow parses the value cells as XML, so a message
                            // holding < or & must reach it as an entity.
                            arValue = SecurityElement.Escape((string)p.InitialValue);
                            alValue = SecurityElement.Escape((string)p.LastWrittenValue);
                            break;
                        case "PROPKEY_SHOWCUSTOM_STARTUPSCREEN":
                            if (Description is null) Description = Resources.ar_al_report.DescMessageStoreStartup;
                            // Shared by three boolean keys through goto; the description is set
                            // beforehand by the case that jumped here.
                            arValue = (bool)p.InitialValue ? Resources.ar_al_report.Enabled : Resources.ar_al_report.Disabled;
                            alValue = (bool)p.LastWrittenValue ? Resources.ar_al_report.Enabled : Resources.ar_al_report.Disabled;
                            break;
                        case "PROPKEY_SHOWSCREEN_NUMBER":
                            // The description is set before the jump, and the target case's null
                            // check keeps it.
                            Description = Resources.ar_al_report.DescShowScreenNumber;
                            goto case "PROPKEY_SHOWCUSTOM_STARTUPSCREEN";
                        case "PROPKEY_RUNTAGS_ENABLED":
                            Description = Resources.ar_al_report.DescEnableRunTags;
                            goto case "PROPKEY_SHOWCUSTOM_STARTUPSCREEN";
                        case "PROPKEY_AUTOSHUTOFF_TIMEOUT":
                            if (Description is null) Description = Resources.ar_al_report.DescAutomaticShutoff;
                            // Humanize(1) keeps only the largest unit, for example 90 minutes
                            // prints as 1 hour, so changes below that unit leave both strings
                            // equal and the row unbolded.
                            arValue = ((TimeSpan)p.InitialValue).Humanize(1);
                            alValue = ((TimeSpan)p.LastWrittenValue).Humanize(1);
                            break;
                        case "PROPKEY_BACKLIGHT":
                            Description = Resources.ar_al_report.DescBacklightShutoff;
                            // Backlight values are TimeSpans too and reuse the humanized timeout
                            // formatting.
                            goto case "PROPKEY_AUTOSHUTOFF_TIMEOUT";
                        case "PROPKEY_LOGGINGINTERVAL":
                            Description = Resources.ar_al_report.DescLoggingInterval;
                            // Both sides use the same short-string helper, so the bold test
                            // compares its two outputs.
                            arValue = ChassisnVision.GetLoggingIntervalShortString((TimeSpan)p.InitialValue);
                            alValue = ChassisnVision.GetLoggingIntervalShortString((TimeSpan)p.LastWrittenValue);
                            break;
                        case "PROPKEY_SCREENS_ENABLED":
                            Description = Resources.ar_al_report.DescEnabledScreens;
                            List<ChassisnVision.ScreenID> arValueList = (List<ChassisnVision.ScreenID>)p.InitialValue;
                            List<ChassisnVision.ScreenID> alValueList = (List<ChassisnVision.ScreenID>)p.LastWrittenValue;
                            // The loop runs to the longer list; the shorter side stops early, for
                            // example three initial screens and five last written give three and
                            // five numbered lines.
                            int numScreenLines = Math.Max(arValueList.Count, alValueList.Count);
                            arValue = alValue = string.Empty;
                            for (int j = 0; j < numScreenLines; j++)
                            {
                                if (j < arValueList.Count)
                                    arValue += $"{j + 1:D2}. {ChassisnVision.GetScreenName(arValueList[j])}<{HTML_BREAK}/>";
                                if (j < alValueList.Count)
                                    alValue += $"{j + 1:D2}. {ChassisnVision.GetScreenName(alValueList[j])}<{HTML_BREAK}/>";
                            }
                            break;
                        case "PROPKEY_RUNTAGS":
                            Description = Resources.ar_al_report.DescPredefinedRunTags;
                            string[] arValueArray = (string[])p.InitialValue;
                            string[] alValueArray = (string[])p.LastWrittenValue;
                            int numRunTagLines = Math.Max(arValueArray.Length, alValueArray.Length);
                            arValue = alValue = string.Empty;
                            // Run tags are numbered without padding, and each tag text is escaped
                            // before it is placed into markup.
                            for (int j = 0; j < numRunTagLines; j++)
                            {
                                if (j < arValueArray.Length)
                                    arValue += $"{j + 1}. {SecurityElement.Escape(arValueArray[j])}<{HTML_BREAK}/>";
                                if (j < alValueArray.Length)
                                    alValue += $"{j + 1}. {SecurityElement.Escape(alValueArray[j])}<{HTML_BREAK}/>";
                            }
                            break;
                        default:
                            // continue moves the for loop to the next key without adding a row.
                            continue;
                    }
                    // Plain string comparison; for list settings the whole joined text is
                    // compared, so the same items in a different order count as a change.
                    if (retVal is null) retVal = (arValue != alValue);
                    // The bold tags are markup text and only become elements when AddRow parses
                    // the cell.
                    alValue = (retVal == true) ? String.Format("<{0}>{1}</{0}>", HTML_BOLD, alValue) : alValue;
                    // Even list positions get the even row class, so shading follows i, not the
                    // number of rows written.
                    AddRow(detailsTable, Description, arValue, alValue, ((i % 2) == 0));
                }
            }
            return div;
        }

        /// <summary>
        /// Formats an identity and details table for a module.
        /// </summary>
        private static XElement GetModuleDiv(XElement identityTemplate, XElement detailsTemplate, PropBag propBag, Modules.ModuleBase.ModuleTypes type)
        {
            // Starts with the page break so each module begins on a new printed page; the element
            // already has a parent after the first module, and LINQ to XML then adds a copy of it.
            XElement div = new XElement(HTML_DIV, HTML_PAGE_BREAK_ELEMENT, (new XElement(identityTemplate)), (new XElement(HTML_BREAK)), (new XElement(detailsTemplate)));
            XElement identityTable = div.Descendants(HTML_TABLE).SelectMany(x => x.Attributes(HTML_CLASS), (x, y) => new { x, y })
                                        .Where(a => a.y.Value == TABLE_IDENTITY)
                                        .Select(a => a.x).First();
            XElement detailsTable = div.Descendants(HTML_TABLE).SelectMany(x => x.Attributes(HTML_CLASS), (x, y) => new { x, y })
                                        .Where(a => a.y.Value == TABLE_DETAILS)
                                        .Select(a => a.x).First();

            // The identity values come from the module's own bag, not from the chassis.
            string sn = (string)propBag.GetCurrentValue("PROPKEY_SERIAL_NUMBER");
            string model = (string)propBag.GetCurrentValue("PROPKEY_MODEL");
            string firmware = ((Firmware)propBag.GetCurrentValue("PROPKEY_FIRMWARE_VERSION")).FirmwareVersion;
            // true selects the module wording for the identity and details headers.
            FillIdentityTable(identityTable, true, sn, model, firmware);
            FillDetailsTableHeader(detailsTable, true);

            // List order sets the row order; keys a module's bag lacks are skipped.
            List<string> moduleProps = new List<string>() { "PROPKEY_CALDATE", "PROPKEY_CALDUEDATE", "PROPKEY_MESSAGESTORE", "PROPKEY_USERSPAN", "PROPKEY_ZEROLIMIT", "PROPKEY_ENABLEDUNITS", "PROPKEY_USER_UNIT", "PROPKEY_MA_USERSPAN", "PROPKEY_MA_OFFSET", "PROPKEY_VDCU_USERSPAN", "PROPKEY_VDC_OFFSET", "PROPKEY_MODULE_ENABLED", "PROPKEY_USEROFFSET", "PROPKEY_RTDCOEFF_A", "PROPKEY_RTDICEPOINT", "PROPKEY_RTDLEADTYPE" };
            for (int i = 0; i < moduleProps.Count; i++)
            {
                if (propBag.Contains(moduleProps[i]))
                {
                    PropObject p = (PropObject)propBag.GetProperty(moduleProps[i]);
                    string arValue = null;
                    string alValue = null;
                    string Description = null;
                    bool? retVal = null;
                    switch (p.Name)
                    {
                        case "PROPKEY_CALDATE":
                            if (Description is null) Description = Resources.ar_al_report.DescCalibratedOnDate;
                            // ToShortDateString uses the current culture, so the date format in
                            // the report depends on the machine that builds it.
                            arValue = (((DateTime)p.InitialValue).ToShortDateString());
                            alValue = (((DateTime)p.LastWrittenValue).ToShortDateString());
                            break;
                        case "PROPKEY_CALDUEDATE":
                            Description = Resources.ar_al_report.DescCalibrationDueDate;
                            // Sets the due date description and reuses the date formatting through
                            // goto; the null check in that case keeps this description.
                            goto case "PROPKEY_CALDATE";
                        case "PROPKEY_MESSAGESTORE":
                            Description = Resources.ar_al_report.DescMessageStore;
                            arValue = SecurityElement.Escape((string)p.InitialValue);
                            alValue = SecurityElement.Escape((string)p.LastWrittenValue);
                            break;
                        case "PROPKEY_USERSPAN":
                            Description = Resources.ar_al_report.DescUserspan;
                            // The bold test compares the rounded text, so values equal to five
                            // decimals, such as 1.000001 and 1.000002, both print as 1.00000 and
                            // are not bolded.
                            arValue = ((float)p.InitialValue).ToString("0.00000");
                            alValue = ((float)p.LastWrittenValue).ToString("0.00000");
                            break;
                        case "PROPKEY_ENABLEDUNITS":
                            Description = Resources.ar_al_report.DescEnabledUnits;
                            arValue = alValue = string.Empty;
                            // One unit per line; the user unit shows the resource label instead of
                            // its long name, which is escaped because the cell is parsed as XML.
                            foreach (Unit unit in (List<Unit>)p.InitialValue)
                            {
                                arValue += $"{((unit.Value == Unit.Units.UserUnit) ? Resources.ar_al_report.UserUnit : SecurityElement.Escape(unit.LongName))}<{HTML_BREAK}/>";
                            }
                            foreach (Unit unit in (List<Unit>)p.LastWrittenValue)
                            {
                                alValue += $"{((unit.Value == Unit.Units.UserUnit) ? Resources.ar_al_report.UserUnit : SecurityElement.Escape(unit.LongName))}<{HTML_BREAK}/>";
                            }
                            break;
                        case "PROPKEY_USER_UNIT":
                            Description = Resources.ar_al_report.DescUserUnit;
                            UserUnit arUserUnit = (UserUnit)p.InitialValue;
                            // The resolution is shown as its step size: a resolution of 2 gives 10
                            // to the power -2, printed with two decimals as 0.01; the format
                            // receives name, slope, offset, step and the absolute or gauge label
                            // in that order.
                            arValue = String.Format(Resources.ar_al_report.UserUnitFormat, SecurityElement.Escape(arUserUnit.Name), arUserUnit.Slope, arUserUnit.Offset, Math.Pow(10, arUserUnit.Resolution * -1).ToString(string.Format("F{0}", arUserUnit.Resolution)), arUserUnit.Absolute ? Resources.ar_al_report.Absolute : Resources.ar_al_report.Gauge);
                            UserUnit alUserUnit = (UserUnit)p.LastWrittenValue;
                            alValue = String.Format(Resources.ar_al_report.UserUnitFormat, SecurityElement.Escape(alUserUnit.Name), alUserUnit.Slope, alUserUnit.Offset, Math.Pow(10, alUserUnit.Resolution * -1).ToString(string.Format("F{0}", alUserUnit.Resolution)), alUserUnit.Absolute ? Resources.ar_al_report.Absolute : Resources.ar_al_report.Gauge);
                            break;
                        case "PROPKEY_ZEROLIMIT":
                            Description = Resources.ar_al_report.DescZeroLimit;
                            arValue = ((float)p.InitialValue).ToString("F5");
                            alValue = ((float)p.LastWrittenValue).ToString("F5");
                            break;
                        case "PROPKEY_MA_USERSPAN":
                            // Shared by the mA and VDC span keys; the VDC case sets its
                            // description before jumping here.
                            if (Description is null) Description = Resources.ar_al_report.DescMaUserspan;
                            arValue = ((float)p.InitialValue).ToString("0.00000");
                            alValue = ((float)p.LastWrittenValue).ToString("0.00000");
                            break;
                        case "PROPKEY_VDCU_USERSPAN":
                            Description = Resources.ar_al_report.DescVdcUserspan;
                            goto case "PROPKEY_MA_USERSPAN";
                        case "PROPKEY_MA_OFFSET":
                            // Shared by the mA and VDC offset keys, shown to three decimals.
                            if (Description is null) Description = Resources.ar_al_report.DescMaOffset;
                            arValue = ((float)p.InitialValue).ToString("0.000");
                            alValue = ((float)p.LastWrittenValue).ToString("0.000");
                            break;
                        case "PROPKEY_VDC_OFFSET":
                            Description = Resources.ar_al_report.DescVdcOffset;
                            goto case "PROPKEY_MA_OFFSET";
                        case "PROPKEY_USEROFFSET":
                            if (Description is null) Description = Resources.ar_al_report.DescOffset;
                            // Three decimals, so changes smaller than 0.0005 leave the as-left
                            // text unbolded.
                            arValue = ((float)p.InitialValue).ToString("0.000");
                            alValue = ((float)p.LastWrittenValue).ToString("0.000");
                            break;
                        case "PROPKEY_MODULE_ENABLED":
                            // This setting is reported only for BARO modules; any other module
                            // type writes no row for it.
                            if (type != Modules.ModuleBase.ModuleTypes.BARO) continue;
                            Description = Resources.ar_al_report.DescAbsoluteModeEnabled;
                            arValue = ((bool)p.InitialValue) ? Resources.ar_al_report.Enabled : Resources.ar_al_report.Disabled;
                            alValue = ((bool)p.LastWrittenValue) ? Resources.ar_al_report.Enabled : Resources.ar_al_report.Disabled;
                            break;
                        case "PROPKEY_RTDCOEFF_A":
                            if (Description is null) Description = Resources.ar_al_report.DescRtdCoeff;
                            // The E format prints six decimals in scientific form, for example
                            // 0.00385 gives 3.850000E-003.
                            arValue = ((float)p.InitialValue).ToString("E");
                            alValue = ((float)p.LastWrittenValue).ToString("E");
                            break;
                        case "PROPKEY_RTDICEPOINT":
                            Description = Resources.ar_al_report.RtdBaseResistanceUnit;
                            // Printed to three decimals with the unit text appended, for example
                            // 100 gives 100.000 followed by that text.
                            arValue = ((float)p.InitialValue).ToString("0.000") + Resources.ar_al_report.RtdBaseResistanceUnit;
                            alValue = ((float)p.LastWrittenValue).ToString("0.000") + Resources.ar_al_report.RtdBaseResistanceUnit;
                            break;
                        case "PROPKEY_RTDLEADTYPE":
                            Description = Resources.ar_al_report.DescLeadType;
                            // Uses the stored value's own ToString for both sides.
                            arValue = p.InitialValue.ToString();
                            alValue = p.LastWrittenValue.ToString();
                            break;
                        default:
                            continue;
                    }
                    // Same string comparison as the chassis rows; formatted values that round to
                    // the same text are not bolded.
                    if (retVal is null) retVal = (arValue != alValue);
                    alValue = (retVal == true) ? String.Format("<{0}>{1}</{0}>", HTML_BOLD, alValue) : alValue;
                    // Shading follows the position in moduleProps, so skipped keys such as
                    // PROPKEY_MODULE_ENABLED on a non-BARO module break the alternation.
                    AddRow(detailsTable, Description, arValue, alValue, ((i % 2) == 0));
                }
            }
            return div;
        }

        /// <summary>
        /// Fills the given identity table with the chassis/module specs.
        /// </summary>
        private static void FillIdentityTable(XElement identityTable, bool isModule, string sn, string model, string firmware)
        {
            // Add appends text to the description header cell found by class; the format gets
            // either the module or the chassis label.
            identityTable.Descendants(HTML_COL_HEADER).SelectMany(x => x.Attributes(HTML_CLASS), (x, y) => new { x, y })
                             .Where(a => a.y.Value == COL_HEADER_DESCRIPTION)
                             .Select(a => a.x).First().Add(String.Format(Resources.ar_al_report.SpecificationFormat, isModule ? Resources.ar_al_report.Module : Resources.ar_al_report.Chassis));
            // The value header text is the same for chassis and module tables.
            identityTable.Descendants(HTML_COL_HEADER).SelectMany(x => x.Attributes(HTML_CLASS), (x, y) => new { x, y })
                             .Where(a => a.y.Value == COL_HEADER_VALUE)
                             .Select(a => a.x).First().Add(Resources.ar_al_report.IdentityValue);
            // Three identity rows with fixed shading flags: even, odd, even.
            AddRow(identityTable, Resources.ar_al_report.DescSerialNumber, sn, true);
            AddRow(identityTable, Resources.ar_al_report.DescModel, model, false);
            AddRow(identityTable, Resources.ar_al_report.DescFirmwareVersion, firmware, true);
        }

        /// <summary>
        /// Fills the given details table header with the chassis/module conditions.
        /// </summary>
        private static void FillDetailsTableHeader(XElement detailsTable, bool isModule)
        {
            // All three header cells must exist in the template, since each lookup ends in First
            // and throws if its class is missing.
            detailsTable.Descendants(HTML_COL_HEADER).SelectMany(x => x.Attributes(HTML_CLASS), (x, y) => new { x, y })
                            .Where(a => a.y.Value == COL_HEADER_DESCRIPTION)
                            .Select(a => a.x).First().Add(String.Format(Resources.ar_al_report.ConditionFormat, isModule ? Resources.ar_al_report.Module : Resources.ar_al_report.Chassis));
            detailsTable.Descendants(HTML_COL_HEADER).SelectMany(x => x.Attributes(HTML_CLASS), (x, y) => new { x, y })
                            .Where(a => a.y.Value == COL_HEADER_AR)
                            .Select(a => a.x).First().Add(String.Format(Resources.ar_al_report.ConditionFormat, Resources.ar_al_report.AsReceivedHeader));
            detailsTable.Descendants(HTML_COL_HEADER).SelectMany(x => x.Attributes(HTML_CLASS), (x, y) => new { x, y })
                            .Where(a => a.y.Value == COL_HEADER_AL)
                            .Select(a => a.x).First().Add(String.Format(Resources.ar_al_report.ConditionFormat, Resources.ar_al_report.AsLeftHeader));

        }

        /// <summary>
        /// Add a row to the given xml document.
        /// </summary>
        private static void AddRow(XElement xdoc, string description, string value, bool isEvenRow)
        {
            // Both cells are added as text nodes, so LINQ to XML escapes any markup characters in
            // them on output.
            xdoc.Add(new XElement(HTML_ROW, new XAttribute(HTML_CLASS, ((isEvenRow) ? ROW_EVEN : ROW_ODD)),
                                            new XElement(HTML_COL, description),
                                            new XElement(HTML_COL, value)));
        }

        /// <summary>
        /// Add an AR/AL row to the given xml document.
        /// </summary>
        private static void AddRow(XElement xdoc, string description, string arValue, string alValue, bool isEvenRow)
        {
            // Both value cells are parsed as XML so that the embedded <br/> fragments from the
            // list settings become real line breaks, so user text in a value must come escaped.
            // The description cell is added as plain text and is escaped instead.
            xdoc.Add(new XElement(HTML_ROW, new XAttribute(HTML_CLASS, ((isEvenRow) ? ROW_EVEN : ROW_ODD)),
                                            new XElement(HTML_COL, description),
                                            XElement.Parse(String.Format("<{0}>{1}</{0}>", HTML_COL, arValue)),
                                            XElement.Parse(String.Format("<{0}>{1}</{0}>", HTML_COL, alValue))));
        }

        /// <summary>
        /// Converts the html file at the given uri to a PDF file, outputting to a temporary file.
        /// The ouput uri is returned.
        /// </summary>
        public static string HtmlToPdf(string reportUri)
        {
            // The PDF gets its own temp path, separate from the HTML file passed in.
            string outFilename = Path.GetTempFileName();
            outFilename = Path.ChangeExtension(outFilename, "PDF");

            // The document server loads the HTML file from the given path and exports it with
            // default PDF options.
            RichEditDocumentServer richEditDocumentServer = new RichEditDocumentServer();
            richEditDocumentServer.LoadDocument(@"" + reportUri);
            richEditDocumentServer.ExportToPdf(outFilename, new PdfExportOptions());
            richEditDocumentServer.Dispose();

            // Both temp files stay on disk; the caller receives the PDF path.
            return outFilename;
        }
    }
}
