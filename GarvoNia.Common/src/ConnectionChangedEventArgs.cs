/*
 * Event data holding the object that raised a connection change, the ConnectionState (exposed as
 * Property) and an accompanying value, all fixed at construction.
 */
using System;

namespace GarvoNia.Common
{
    public class ConnectionChangedEventArgs: EventArgs
    {
        private object _sender;
        private ConnectionState _state;
        private object _value;

        public object Sender { get { return _sender; } }
        public ConnectionState Property { get { return _state; } }
        public object Value { get { return _value; } }

        public ConnectionChangedEventArgs(object sender, ConnectionState state, object value)
        {
            _sender = sender;
            _state = state;
            _value = value;
        }
    }
}
