/*
 * Builds a settings XML string by concatenation: an XML declaration, a Settings root, and inside
 * it one PropBag element per bag, nesting as the bags nest.
 */
using System;

namespace GarvoNia.Chassis.Common.Settings
{
    public static class PropBagConverter
    {
        public static string BuildXML(PropBag bag)
        {
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";
            xml += "<Settings version=\"1.0\" product=\"PeldeLia\">";
            xml += ParseBag(bag);
            xml += "</Settings>";
            return xml;
        }

        /// <summary>
        /// Recursive walk in Props order; a bag Main holding an empty initialized bag Sub yields
        /// &lt;PropBag name="Main"&gt;&lt;PropBag name="Sub"&gt;&lt;/PropBag&gt;&lt;/PropBag&gt;.
        /// </summary>
        private static string ParseBag(PropBag bag)
        {
            string xml = String.Empty;

            // Root of object
            xml += String.Format("<PropBag name=\"{0}\">", bag.Name);

            // Only initialized entries are visited, so PropObjects never set are skipped.
            foreach (PropBase p in bag.GetAllInitialized)
            {
                if (p is PropBag)
                {
                    xml += ParseBag(p as PropBag);
                }
                else
                {
                    xml += ParsePropBase(p as PropObject);
                }
            }

            xml += "</PropBag>";
            return xml;
        }

        private static string ParsePropBase(PropObject prop)
        {
            return String.Empty;
        }

        public static PropBag ParseXML(string xml)
        {
            return new PropBag("name");
        }
    }
}
