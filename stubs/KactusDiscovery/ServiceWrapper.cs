// Replacement for the channel builder that KNmRpans.Set_Appserver uses: a real WCF channel over
// NetTcpBinding(SecurityMode.None) to net.tcp://{valueA}/{valueB} (valueA: host:port, valueB: service).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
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
            Channel = (T)new SessionChannel(factory).GetTransparentProxy();
        }

        public T Channel { get; private set; }

        /// <summary>
        /// Gives the real Mono channel the session channel behaviour of .NET that KNmRpans relies on.
        /// Mono's net.tcp channel connects as it is created; this one is created on the first call of
        /// the contract, so that an unreachable server fails that call with an EndpointNotFoundException,
        /// and until then stands in the Created state. Mono lets a broken connection's IOException
        /// through and never faults the channel; here a lost connection or a timeout is a
        /// CommunicationException or TimeoutException that leaves the channel Faulted: later calls
        /// and Close throw, and only Abort goes on.
        /// </summary>
        class SessionChannel : RealProxy, IRemotingTypeInfo
        {
            readonly ChannelFactory<T> factory;
            object channel;
            bool faulted;

            public SessionChannel(ChannelFactory<T> factory) : base(typeof(T)) { this.factory = factory; }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.IsAssignableFrom(typeof(T)) || fromType.IsAssignableFrom(typeof(IClientChannel));
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                var args = call.Args;
                if (faulted && method.Name == "get_State")
                    return new ReturnMessage(CommunicationState.Faulted, null, 0, call.LogicalCallContext, call);
                if (faulted && method.Name != "Abort")
                    return new ReturnMessage(new CommunicationObjectFaultedException("The channel is in the Faulted state."), call);
                try
                {
                    if (channel == null && method.DeclaringType == typeof(T))
                        channel = factory.CreateChannel();
                    object result = channel != null ? method.Invoke(channel, args)
                        : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
                    return new ReturnMessage(result, args, args.Length, call.LogicalCallContext, call);
                }
                catch (SocketException ex)
                {
                    faulted = true;
                    return new ReturnMessage(new EndpointNotFoundException(ex.Message, ex), call);
                }
                catch (TargetInvocationException ex)
                {
                    var error = ex.InnerException is IOException ? new CommunicationException(ex.InnerException.Message, ex.InnerException) : ex.InnerException;
                    faulted = !(error is FaultException) && (error is CommunicationException || error is TimeoutException);
                    return new ReturnMessage(error, call);
                }
            }
        }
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
