/*
 * Gives a service class a lazily created server connection that carries its registration,
 * unregistration, closing-event subscription and status callbacks. InitializeConnection picks gRPC
 * when the configuration asks for it and a subclass supplies a connection, otherwise WCF.
 * RegisterService creates the connection, so it must run before UnRegisterService or the
 * closing-event methods, which use the connection directly.
 */
using System.Collections.Generic;
using System.ServiceModel;
using NationalInstruments.VeriStand.ClientAPI;
using NationalInstruments.VeriStand.Contracts;

namespace NationalInstruments.VeriStand.ServerAPI
{
   /// <summary>
   /// One service object handles every call, and calls are not marshalled onto a synchronization
   /// context.
   /// </summary>
   [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false)]
    internal class ServiceServer<T> : IServiceStatusSubscription
      {
         public NationalInstruments.VeriStand.Contracts.ServiceConfiguration ServiceConfiguration { get; set; } = NationalInstruments.VeriStand.Contracts.ServiceConfiguration.Singleton;
         private IServiceServerConnection _connection;

         protected ServiceServer()
         { }

         protected internal void InitializeConnection()
         {
            // Repeat calls keep the first connection, so registering twice does not replace it.
            if (_connection != null)
               return;

            if (ServiceConfiguration.UseGrpc)
            {
               _connection = CreateGrpcConnection();
            }

            // Also covers gRPC being requested when CreateGrpcConnection returns null, as the base
            // version does, so WCF is the fallback.
            if (_connection == null)
            {
               _connection = new WCFServer<T>(this) { ServiceConfiguration = ServiceConfiguration };
            }
         }

         /// <summary>
         /// Subclasses override this to supply a gRPC connection; returning null selects WCF.
         /// </summary>
         protected virtual IServiceServerConnection CreateGrpcConnection()
         {
            return null;
         }

         /// <summary>
         /// Gets the service server connection.
         /// </summary>
         protected internal IServiceServerConnection Connection { get { return _connection; } }

         protected internal Error RegisterService(string serviceName, ServerServiceLocation location)
         {
            return RegisterService(serviceName, string.Empty, location);
         }

         protected Error RegisterService(string serviceName, string uriPostfix, ServerServiceLocation location)
         {
            InitializeConnection();

            return _connection.RegisterService(serviceName, uriPostfix, location);
         }

         /// <summary>
         /// Gets the registered status callbacks.
         /// </summary>
         protected IReadOnlyDictionary<string, IServiceStatusCallback> Callbacks => _connection?.Callbacks ?? new Dictionary<string, IServiceStatusCallback>();

         protected Error UnRegisterService()
         {
            // Requires a prior RegisterService, because _connection stays null until then.
            return _connection.UnregisterService();
         }

         /// <summary>
         /// Subscribes to the service closing event.
         /// </summary>
         public void SubscribeServiceClosingEvt()
         {
            _connection.SubscribeServiceClosingEvt();
         }

         /// <summary>
         /// Unsubscribes from the service closing event.
         /// </summary>
         public void UnsubscribeServiceClosingEvt()
         {
            _connection.UnsubscribeServiceClosingEvt();
         }
      }
}
