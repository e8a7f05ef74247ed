/*
 * Stand-in of Azure Service Bus written for this repo; it is not the real service. A small AMQP 1.0
 * broker on 127.0.0.1 (built on AMQPNetLite) doing only what the real Azure.Messaging.ServiceBus
 * client asks of it: SASL MSSBCBS/ANONYMOUS, $cbs put-token, "<entity>/$management" renew-lock and
 * update-disposition, sending to queues and topics, and peek-lock receiving (lock token as delivery
 * tag, credit and drain) from queues, subscriptions ("topic/Subscriptions/name") and dead-letter
 * sub-queues ("<entity>/$deadletterqueue"). A subscription exists once a receiver attached to it;
 * a message sent to an address with subscriptions goes to each of them, otherwise it waits there
 * as on a queue. Settlement: accepted removes, modified (abandon) makes the message available
 * again (dead-lettered at 10 deliveries), rejected dead-letters; a closed link's locks are released.
 * Locks do not expire by time. Nothing is persisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Amqp;
using Amqp.Framing;
using Amqp.Handler;
using Amqp.Listener;
using Amqp.Sasl;
using Amqp.Types;

namespace Jalnotec.Stubs.ServiceBus
{
    /// <summary>
    /// In-process stand-in of a Service Bus namespace listening on 127.0.0.1.
    /// </summary>
    public sealed class ServiceBusReplacement : IAsyncDisposable, ILinkProcessor, IRequestProcessor, IHandler
    {
        private const string DeadLetterSuffix = "/$deadletterqueue";
        private static readonly Symbol LockTokenKey = "x-opt-lock-token";
        private readonly object gate = new object();
        private readonly Dictionary<string, Entity> entities = new Dictionary<string, Entity>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, Stored> locks = new Dictionary<Guid, Stored>();
        private readonly ContainerHost host;
        private long sequence;

        private ServiceBusReplacement(int port)
        {
            this.Port = port;
            this.host = new ContainerHost(new Address($"amqp://127.0.0.1:{port}"));
            foreach (var listener in this.host.Listeners)
            {
                listener.SASL.EnableAnonymousMechanism = true;
                listener.SASL.EnableMechanism("MSSBCBS", SaslProfile.Anonymous);
                listener.HandlerFactory = _ => this;
            }

            // Each entity has its own "<entity>/$management" node; one request processor serves all.
            this.host.AddressResolver = (_, attach) =>
                (attach.Role ? (attach.Source as Source)?.Address : (attach.Target as Target)?.Address)?
                    .EndsWith("/$management", StringComparison.OrdinalIgnoreCase) == true ? "$management" : null;
            this.host.RegisterRequestProcessor("$cbs", this);
            this.host.RegisterRequestProcessor("$management", this);
            this.host.RegisterLinkProcessor(this);
            this.host.Open();
        }

        /// <summary>Gets the TCP port the replacement listens on.</summary>
        public int Port { get; }

        /// <summary>Gets or sets the lock duration given to (and renewed for) each delivered message; 60 s by default.</summary>
        public TimeSpan LockDuration { get; set; } = TimeSpan.FromSeconds(60);

        /// <inheritdoc/>
        int IRequestProcessor.Credit => 100;

        /// <summary>Starts listening on 127.0.0.1 at <paramref name="port"/>; 0 picks a free port (see <see cref="Port"/>).</summary>
        public static ServiceBusReplacement Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            return new ServiceBusReplacement(port);
        }

        /// <summary>Returns a connection string for this replacement with the given EntityPath.</summary>
        public string ConnectionString(string entityPath) =>
            $"Endpoint=sb://localhost:{this.Port};SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=SAS_KEY_VALUE;EntityPath={entityPath};UseDevelopmentEmulator=true";

        /// <summary>Counts the messages not yet completed (waiting or locked) on a queue or "topic/Subscriptions/name".</summary>
        public int ActiveCount(string entityPath)
        {
            lock (this.gate)
            {
                return this.entities.TryGetValue(entityPath, out var entity) ? entity.Ready.Count + this.locks.Values.Count(m => m.Entity == entity) : 0;
            }
        }

        /// <summary>Counts the messages in the dead-letter sub-queue of a queue or subscription.</summary>
        public int DeadLetterCount(string entityPath) => this.ActiveCount(entityPath + DeadLetterSuffix);

        /// <summary>Waits until a receiver is attached to the entity (e.g. "topic/Subscriptions/name"), so the subscription exists.</summary>
        public async Task WaitForReceiverAsync(string entityPath, TimeSpan timeout)
        {
            for (var deadline = DateTime.UtcNow + timeout; ; await Task.Delay(20))
            {
                lock (this.gate)
                {
                    if (this.entities.TryGetValue(entityPath, out var entity) && entity.Sinks.Count > 0)
                    {
                        return;
                    }
                }

                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException($"No receiver attached to '{entityPath}'.");
                }
            }
        }

        /// <summary>Stops listening and closes every connection.</summary>
        public ValueTask DisposeAsync()
        {
            this.host.Close();
            return default;
        }

        /// <inheritdoc/>
        void ILinkProcessor.Process(AttachContext context)
        {
            // The client writes receiver sources with a leading '/': "/topic/Subscriptions/name".
            if (context.Attach.Role)
            {
                context.Complete(new Sink(this, context.Link, ((Source)context.Attach.Source).Address.Trim('/')), 0);
            }
            else
            {
                context.Attach.MaxMessageSize = 262144;
                context.Complete(new Inbox(this, ((Target)context.Attach.Target).Address.Trim('/')), 100);
            }
        }

        /// <inheritdoc/>
        void IRequestProcessor.Process(RequestContext context)
        {
            var request = context.Message;
            var response = new Message(new Map()) { ApplicationProperties = new ApplicationProperties() };
            var operation = request.ApplicationProperties?["operation"] as string;
            if (operation == "put-token")
            {
                response.ApplicationProperties["status-code"] = 202;
                response.ApplicationProperties["status-description"] = "Accepted";
                context.Complete(response);
                return;
            }

            var map = request.Body as Map ?? new Map();
            var tokens = map["lock-tokens"] as Guid[] ?? Array.Empty<Guid>();
            var status = 200;
            lock (this.gate)
            {
                if (operation == "com.microsoft:renew-lock")
                {
                    var until = DateTime.UtcNow + this.LockDuration;
                    ((Map)response.Body)["expirations"] = tokens.Select(t => this.locks.TryGetValue(t, out var m) ? m.LockedUntil = until : DateTime.MinValue).ToArray();
                    status = tokens.All(this.locks.ContainsKey) ? 200 : 410;
                }
                else if (operation == "com.microsoft:update-disposition")
                {
                    status = tokens.Count(t => this.Settle(t, map["disposition-status"] as string, map["deadletter-reason"] as string, map["deadletter-description"] as string)) == tokens.Length ? 200 : 410;
                }
                else
                {
                    status = 501;
                }
            }

            response.ApplicationProperties["statusCode"] = status;
            if (status == 410)
            {
                response.ApplicationProperties["errorCondition"] = new Symbol("com.microsoft:message-lock-lost");
            }

            context.Complete(response);
        }

        /// <inheritdoc/>
        bool IHandler.CanHandle(EventId id) => id == EventId.SendDelivery;

        /// <inheritdoc/>
        void IHandler.Handle(Event protocolEvent)
        {
            // The client takes the lock token from the delivery tag, so the tag must be its 16 bytes.
            if (protocolEvent.Context is IDelivery delivery && delivery.Message?.MessageAnnotations?[LockTokenKey] is Guid token)
            {
                delivery.Tag = token.ToByteArray();
            }
        }

        private static byte[] Encode(Message message)
        {
            var buffer = message.Encode();
            return buffer.Buffer.AsSpan(buffer.Offset, buffer.Length).ToArray();
        }

        private static Message Decode(byte[] bytes) => Message.Decode(new ByteBuffer(bytes, 0, bytes.Length, bytes.Length));

        private Entity GetEntity(string name)
        {
            if (!this.entities.TryGetValue(name, out var entity))
            {
                this.entities[name] = entity = new Entity(name);
            }

            return entity;
        }

        private void Enqueue(string address, Message message)
        {
            // A batch (SendMessagesAsync) carries each encoded message in its own data section.
            var bodies = message.Format != 0x80013700 ? new[] { Encode(message) }
                : message.BodySection is DataList list ? Enumerable.Range(0, list.Count).Select(i => list[i].Binary).ToArray()
                : new[] { ((Data)message.BodySection).Binary };
            lock (this.gate)
            {
                var targets = this.entities.Values.Where(e => e.Name.StartsWith(address + "/Subscriptions/", StringComparison.OrdinalIgnoreCase)
                    && !e.Name.EndsWith(DeadLetterSuffix, StringComparison.OrdinalIgnoreCase)).ToList();
                if (targets.Count == 0)
                {
                    targets.Add(this.GetEntity(address));
                }

                foreach (var bytes in bodies)
                {
                    this.sequence++;
                    targets.ForEach(e => e.Ready.Add(this.sequence, new Stored { Entity = e, Bytes = bytes, Sequence = this.sequence, Enqueued = DateTime.UtcNow }));
                }

                targets.ForEach(this.Pump);
            }
        }

        /// <summary>Sends waiting messages while receivers have credit; then answers a pending drain. Caller holds the gate.</summary>
        private void Pump(Entity entity)
        {
            foreach (var sink in entity.Sinks.ToList())
            {
                while (sink.Credit > 0 && entity.Ready.Count > 0 && this.Deliver(sink, entity.Ready.First().Value))
                {
                }

                if (sink.Link.IsDraining)
                {
                    sink.Credit = 0;
                    sink.Link.CompleteDrain();
                }
            }
        }

        private bool Deliver(Sink sink, Stored stored)
        {
            var message = Decode(stored.Bytes);
            var token = Guid.NewGuid();
            message.Header ??= new Header();
            message.Header.DeliveryCount = (uint)stored.Deliveries;
            message.MessageAnnotations ??= new MessageAnnotations();
            message.MessageAnnotations[LockTokenKey] = token;
            message.MessageAnnotations[(Symbol)"x-opt-locked-until"] = stored.LockedUntil = DateTime.UtcNow + this.LockDuration;
            message.MessageAnnotations[(Symbol)"x-opt-sequence-number"] = stored.Sequence;
            message.MessageAnnotations[(Symbol)"x-opt-enqueued-time"] = stored.Enqueued;
            try
            {
                sink.Link.SendMessage(message);
            }
            catch (AmqpException)
            {
                return false;
            }

            stored.Entity.Ready.Remove(stored.Sequence);
            stored.Deliveries++;
            sink.Credit--;
            if (!sink.Link.SettleOnSend)
            {
                stored.Holder = sink;
                this.locks[token] = stored;
            }

            return true;
        }

        /// <summary>Settles a locked message by status completed / abandoned / suspended (dead-letter). Caller holds the gate.</summary>
        private bool Settle(Guid token, string? status, string? reason, string? description)
        {
            if (!this.locks.Remove(token, out var stored))
            {
                return false;
            }

            stored.Holder = null;
            Console.WriteLine($"{stored.Entity.Name}: message {stored.Sequence} {status}{(reason is null ? string.Empty : $" ({reason}: {description})")}");
            if (status == "completed")
            {
                return true;
            }

            if (status == "suspended" || stored.Deliveries >= 10)
            {
                var message = Decode(stored.Bytes);
                message.ApplicationProperties ??= new ApplicationProperties();
                message.ApplicationProperties["DeadLetterReason"] = status == "suspended" ? reason : "MaxDeliveryCountExceeded";
                message.ApplicationProperties["DeadLetterErrorDescription"] = status == "suspended" ? description : "Message could not be consumed after 10 delivery attempts.";
                stored.Bytes = Encode(message);
                stored.Entity = this.GetEntity(stored.Entity.Name + DeadLetterSuffix);
            }

            stored.Entity.Ready.Add(stored.Sequence, stored);
            this.Pump(stored.Entity);
            return true;
        }

        /// <summary>A queue, subscription or dead-letter sub-queue.</summary>
        private sealed class Entity(string name)
        {
            public string Name { get; } = name;

            public SortedDictionary<long, Stored> Ready { get; } = new SortedDictionary<long, Stored>();

            public List<Sink> Sinks { get; } = new List<Sink>();
        }

        /// <summary>A message held by an entity.</summary>
        private sealed class Stored
        {
            public Entity Entity { get; set; } = null!;

            public byte[] Bytes { get; set; } = null!;

            public long Sequence { get; set; }

            public DateTime Enqueued { get; set; }

            public DateTime LockedUntil { get; set; }

            public int Deliveries { get; set; }

            public Sink? Holder { get; set; }
        }

        /// <summary>The broker end of a client's sender link.</summary>
        private sealed class Inbox(ServiceBusReplacement owner, string address) : LinkEndpoint
        {
            public override void OnMessage(MessageContext messageContext)
            {
                owner.Enqueue(address, messageContext.Message);
                messageContext.Complete();
            }

            public override void OnFlow(FlowContext flowContext)
            {
            }

            public override void OnDisposition(DispositionContext dispositionContext)
            {
            }
        }

        /// <summary>The broker end of a client's receiver link.</summary>
        private sealed class Sink : LinkEndpoint
        {
            private readonly ServiceBusReplacement owner;
            private readonly Entity entity;

            public Sink(ServiceBusReplacement owner, ListenerLink link, string address)
            {
                this.owner = owner;
                this.Link = link;
                lock (owner.gate)
                {
                    this.entity = owner.GetEntity(address);
                    this.entity.Sinks.Add(this);
                }
            }

            public ListenerLink Link { get; }

            public int Credit { get; set; }

            public override void OnFlow(FlowContext flowContext)
            {
                lock (this.owner.gate)
                {
                    // Mirrors ListenerLink: a flow that adds no credit leaves none.
                    this.Credit = flowContext.Messages > 0 ? this.Credit + flowContext.Messages : 0;
                    this.owner.Pump(this.entity);
                }
            }

            public override void OnDisposition(DispositionContext dispositionContext)
            {
                var state = dispositionContext.DeliveryState;
                var info = (state as Rejected)?.Error?.Info;
                bool found;
                lock (this.owner.gate)
                {
                    found = dispositionContext.Message.MessageAnnotations?[LockTokenKey] is Guid token && this.owner.Settle(token,
                        state is Accepted ? "completed" : state is Rejected ? "suspended" : "abandoned",
                        info?[(Symbol)"DeadLetterReason"] as string, info?[(Symbol)"DeadLetterErrorDescription"] as string);
                }

                // The client reads a Rejected answer as failure, so success is always answered Accepted.
                this.Link.DisposeMessage(dispositionContext.Message, found ? new Accepted() : new Rejected { Error = new Error(ErrorCode.NotFound) }, true);
            }

            public override void OnLinkClosed(ListenerLink link, Error error)
            {
                lock (this.owner.gate)
                {
                    this.entity.Sinks.Remove(this);
                    foreach (var token in this.owner.locks.Where(p => p.Value.Holder == this).Select(p => p.Key).ToList())
                    {
                        this.owner.Settle(token, "abandoned", null, null);
                    }
                }
            }
        }
    }
}
