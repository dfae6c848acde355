using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using NLog;

namespace GarvoNia.Common.Util
{
    public class XMLHelpers
    {
        private static Logger s_Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Creates or overwrites the file. A failure is logged and thrown on to the caller; the
        /// file may then be left empty or cut short.
        /// </summary>
        public static void SerializeToXml<T>(T obj, string fileName)
        {
            try
            {
                using (
                    var fs = new FileStream(fileName, FileMode.Create)
                    )
                {
                    var ser = new XmlSerializer(typeof(T));
                    SetupEventHandlers(ser);
                    ser.Serialize(fs, obj);
                    RemoveEventHandlers(ser);
                }
            }
            catch (Exception ex)
            {
                s_Logger.ErrorException(ex.Message, ex);
                throw;
            }
        }


        /// <summary>
        /// xmlData is a file path when isFileName is true, otherwise the XML text itself. The error
        /// messages quote it either way.
        /// </summary>
        public static T DeserializeFromXml<T>(string xmlData, bool isFileName = true, XmlRootAttribute xmlRootAttribute = null)
        {
            T obj = default(T);
            try
            {
                XmlSerializer ser = (xmlRootAttribute == null) ? new XmlSerializer(typeof(T)) : new XmlSerializer(typeof(T), xmlRootAttribute);
                SetupEventHandlers(ser);
                if (isFileName)
                {
                    using (TextReader tr = new StreamReader(xmlData))
                    {
                        obj = (T)ser.Deserialize(tr);
                    }
                }
                else
                {
                    // Position must go back to 0 after writing, or the serializer starts at the
                    // end and finds no XML.
                    MemoryStream ms = new MemoryStream();
                    StreamWriter sw = new StreamWriter(ms);
                    sw.Write(xmlData);
                    sw.Flush();
                    ms.Position = 0;
                    obj = (T)ser.Deserialize(ms);
                }
                RemoveEventHandlers(ser);
            }
            catch (ArgumentException ae)
            {
                s_Logger.ErrorException(ae.Message, ae);
                throw new FileNotFoundException(string.Format("Error finding file {0}", xmlData));
            }
            catch (FileNotFoundException fnfe)
            {
                s_Logger.ErrorException(fnfe.Message, fnfe);
                throw new FileNotFoundException(string.Format("Error finding file {0}", xmlData));
            }
            catch (DirectoryNotFoundException dnfe)
            {
                s_Logger.ErrorException(dnfe.Message, dnfe);
                throw new FileNotFoundException(string.Format("Error finding file {0}", xmlData));
            }
            catch (IOException ioe)
            {
                s_Logger.ErrorException(ioe.Message, ioe);
                throw new FileNotFoundException(string.Format("Error finding file {0}", xmlData));
            }
            catch (InvalidOperationException ioe)
            {
                s_Logger.ErrorException(ioe.Message, ioe);
                throw new FileFormatException(string.Format("Error parsing file {0}", xmlData));
            }
            catch (Exception ex)
            {
                s_Logger.ErrorException(ex.Message, ex);
            }
            return obj;

        }



        /// <summary>
        /// Unknown attributes, elements and nodes are only logged. Deserialization continues
        /// without them.
        /// </summary>
        private static void SetupEventHandlers(XmlSerializer ser)
        {
            ser.UnknownAttribute += serializer_UnknownAttribute;
            ser.UnknownElement += serializer_UnknownElement;
            ser.UnknownNode += serializer_UnknownNode;
        }
        private static void RemoveEventHandlers(XmlSerializer ser)
        {
            ser.UnknownAttribute -= serializer_UnknownAttribute;
            ser.UnknownElement -= serializer_UnknownElement;
            ser.UnknownNode -= serializer_UnknownNode;
        }

        

        private static void serializer_UnknownElement(object sender, XmlElementEventArgs e)
        {
            s_Logger.Error(string.Format("Unknown element : {0} : {1}", e.Element.Name, e.Element.InnerText));

        }

        protected static void serializer_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            s_Logger.Error("Unknown Node:" + e.Name + "\t" + e.Text);
        }

        protected static void serializer_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            XmlAttribute attr = e.Attr;
            s_Logger.Error("Unknown attribute " + attr.Name + "='" + attr.Value + "'");
        }
    }
}
