/*
 * These carry one routed broker message to event handlers: either raw bytes with a device id, or
 * UTF-8 text tagged with a type.
 */
using System;

namespace MQTT.Model
{
    public class MQTTMessageModel
    {
        public string Imei { get; set; }
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
    }

    public class MQTTApiModel
    {
        public string Type { get; set; }
        public string Topic { get; set; }
        public string Content { get; set; }
    }
}
