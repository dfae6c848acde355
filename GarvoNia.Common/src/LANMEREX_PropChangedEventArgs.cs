/*
 * Event data for a property change: the raising object, which Prop changed, and a value held as
 * object, so handlers cast it according to Property.
 */
using System;

namespace GarvoNia.Common
{
    public class LANMEREX_PropChangedEventArgs : EventArgs
    {
        private object _sender;
        private Prop _prop;
        private object _value;

        public object Sender { get { return _sender; } }
        public Prop Property { get { return _prop; } }
        public object Value { get { return _value; } }

        public LANMEREX_PropChangedEventArgs(object sender, Prop prop, object value)
        {
            _sender = sender;
            _prop = prop;
            _value = value;
        }
    }
}
