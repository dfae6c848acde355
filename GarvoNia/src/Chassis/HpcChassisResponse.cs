/*
 * Plain holder for a chassis reply: an object Response and ErrorCode.
 */
using System;

namespace GarvoNia.Chassis
{
    public class HpcChassisResponse : IChassisResponse
    {
        public Object Response { get; set; }
        public Int32 ErrorCode { get; set; }
    }
}
