// Replacement for the channel builder that KNmRpans.Set_Appserver uses: a real WCF channel over
// NetTcpBinding(SecurityMode.None) to net.tcp://{valueA}/{valueB} (valueA: host:port, valueB: service).
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace KactusDiscovery
{
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string valueA, string valueB)
        {
            var factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), "net.tcp://" + valueA + "/" + valueB);
            KnownTypes.Apply(factory.Endpoint);
            Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }

    /// <summary>
    /// Mono never reads [ServiceKnownType] and drops OperationDescription.KnownTypes for synchronous
    /// operations, so an object[] in an object slot fails. This copies each operation's known types
    /// into op.KnownTypes and hands them to the serializer. Used on the client and the server.
    /// </summary>
    public static class KnownTypes
    {
        public static void Apply(ServiceEndpoint endpoint)
        {
            foreach (OperationDescription op in endpoint.Contract.Operations)
            {
                foreach (ServiceKnownTypeAttribute a in op.SyncMethod.GetCustomAttributes(typeof(ServiceKnownTypeAttribute), false))
                    op.KnownTypes.Add(a.Type);
                op.Behaviors.Remove<DataContractSerializerOperationBehavior>();
                op.Behaviors.Add(new Behavior(op));
            }
        }

        class Behavior : DataContractSerializerOperationBehavior
        {
            readonly OperationDescription op;

            public Behavior(OperationDescription op) : base(op) { this.op = op; }

            public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
            {
                return base.CreateSerializer(type, name, ns, op.KnownTypes);
            }
        }
    }
}
