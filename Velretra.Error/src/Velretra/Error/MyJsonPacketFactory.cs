/*
 * Decorates another Sentry JSON packet factory. Each Create overload passes its arguments
 * unchanged to the wrapped factory, then blanks the ServerName of the packet it built before
 * returning it. SentryErrorCollectService hands this wrapper to its client, so every packet that
 * client builds carries an empty server name.
 */
using System;
using System.Collections.Generic;
using SharpRaven.Data;

namespace Velretra.Error
{
    internal class MyJsonPacketFactory: IJsonPacketFactory
    {
        private readonly IJsonPacketFactory _jsonPacketFactory;

        public MyJsonPacketFactory(IJsonPacketFactory jsonPacketFactory)
        {
            _jsonPacketFactory = jsonPacketFactory;
        }

        public JsonPacket Create(string project, SentryEvent @event)
        {
            return RemoveUnnecessaryFields(_jsonPacketFactory.Create(project, @event));
        }

        public JsonPacket Create(string project, SentryMessage message, ErrorLevel level = ErrorLevel.Info, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null)
        {
            return RemoveUnnecessaryFields(_jsonPacketFactory.Create(project, message, level, tags, fingerprint, extra));
        }

        public JsonPacket Create(string project, Exception exception, SentryMessage message = null, ErrorLevel level = ErrorLevel.Error, IDictionary<string, string> tags = null, string[] fingerprint = null, object extra = null)
        {
            return RemoveUnnecessaryFields(_jsonPacketFactory.Create(project, exception, message, level, tags, fingerprint, extra));
        }

        private JsonPacket RemoveUnnecessaryFields(JsonPacket packet)
        {
            // Mutates the packet in place and returns the same instance; every field other than
            // ServerName stays as the inner factory set it.
            packet.ServerName = "";
            return packet;
        }
    }
}
