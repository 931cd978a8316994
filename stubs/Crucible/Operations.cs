// Stand-in for Crucible's request/reply operations and peer commands; in this single-process host every handler runs locally.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class OperationDescriptor
    {
        public OperationDescriptor(string name, Version version) { Name = name; Version = version; }
        public string Name { get; }
        public Version Version { get; }
    }

    /// <summary>The wire form of an operation's request and reply.</summary>
    public interface IOperationCodec<TRequest, TReply>
    {
        byte[] EncodeRequest(TRequest request);
        TRequest DecodeRequest(byte[] bytes);
        byte[] EncodeReply(TReply reply);
        TReply DecodeReply(byte[] bytes);
    }

    public enum OperationState { Succeeded, Rejected, Failed }

    public sealed class OperationResult<T>
    {
        internal OperationResult(OperationState state, string code, T reply) { State = state; Code = code; Reply = reply; }
        public OperationState State { get; }
        public string Code { get; }
        public T Reply { get; }
        public override string ToString() => State + (Code == null ? "" : " " + Code);
    }

    /// <summary>What a handler decided: a reply, a refusal, a later answer, or a call for recovery.</summary>
    public sealed class OperationExecution<T>
    {
        enum Kind { Success, Rejected, Pending, Recovery }
        readonly Kind kind;
        readonly T reply;
        readonly string code;
        readonly Func<OperationExecution<T>> poll;

        OperationExecution(Kind kind, T reply, string code, Func<OperationExecution<T>> poll)
        {
            this.kind = kind; this.reply = reply; this.code = code; this.poll = poll;
        }

        public static OperationExecution<T> Success(T reply) => new(Kind.Success, reply, null, null);
        public static OperationExecution<T> Rejected(string code) => new(Kind.Rejected, default, code, null);
        public static OperationExecution<T> Pending(Func<OperationExecution<T>> poll) =>
            new(Kind.Pending, default, null, poll ?? throw new ArgumentNullException(nameof(poll)));
        public static OperationExecution<T> RecoveryRequired() => new(Kind.Recovery, default, null, null);

        internal async Task<OperationResult<T>> Settle(Func<OperationExecution<T>> recovery, CancellationToken cancellation)
        {
            var current = this;
            while (current.kind == Kind.Pending)
            {
                await Task.Yield();
                cancellation.ThrowIfCancellationRequested();
                current = current.poll();
            }
            if (current.kind == Kind.Recovery)
            {
                if (recovery == null) return new OperationResult<T>(OperationState.Failed, "RecoveryRequired", default);
                return await recovery().Settle(null, cancellation);
            }
            return current.kind == Kind.Success
                ? new OperationResult<T>(OperationState.Succeeded, null, current.reply)
                : new OperationResult<T>(OperationState.Rejected, current.code, default);
        }
    }

    public sealed class OperationIdentity
    {
        internal OperationIdentity(string requestId) => RequestId = requestId;
        public string RequestId { get; }
    }

    public sealed class AuthorityContext
    {
        internal AuthorityContext(OperationIdentity identity, string senderId, bool isLocal)
        {
            Identity = identity; SenderId = senderId; IsLocal = isLocal; Session = Plugin.Session;
        }
        public OperationIdentity Identity { get; }
        public string SenderId { get; }
        public bool IsLocal { get; }
        public SessionSnapshot Session { get; }
        public bool DecisionMade { get; private set; }
        public void MarkDecisionMade() => DecisionMade = true;
    }

    public sealed class PeerCommandContext
    {
        internal PeerCommandContext(OperationIdentity identity, bool isLocal, bool serverConnectionVerified)
        {
            Identity = identity; IsLocal = isLocal; ServerConnectionVerified = serverConnectionVerified; Session = Plugin.Session;
        }
        public OperationIdentity Identity { get; }
        public bool IsLocal { get; }
        public bool ServerConnectionVerified { get; }
        public SessionSnapshot Session { get; }
        public bool DecisionMade { get; private set; }
        public void MarkDecisionMade() => DecisionMade = true;
    }

    /// <summary>One registered handler; requests and replies pass through its codec as they would on the wire.</summary>
    sealed class Handler<TContext>
    {
        internal ProductRegistration Owner;
        internal Func<TContext, object, CancellationToken, Task<object>> Run;
    }

    public abstract class HandlerRegistry<TContext>
    {
        internal readonly Dictionary<string, Handler<TContext>> Handlers = new(StringComparer.Ordinal);

        private protected IDisposable Add<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<TContext, TRequest, OperationExecution<TReply>> handler,
            Func<TContext, TRequest, OperationExecution<TReply>> recovery)
        {
            if (registration == null || !registration.IsActive) throw new InvalidOperationException("An active product registration is required.");
            if (descriptor == null || codec == null || handler == null) throw new ArgumentNullException(descriptor == null ? nameof(descriptor) : codec == null ? nameof(codec) : nameof(handler));
            if (Handlers.ContainsKey(descriptor.Name)) throw new InvalidOperationException(descriptor.Name + " is already registered.");
            var entry = new Handler<TContext> { Owner = registration };
            entry.Run = async (context, request, cancellation) =>
            {
                var typed = (TRequest)request;
                TRequest received;
                try { received = codec.DecodeRequest(codec.EncodeRequest(typed)); }
                catch (Exception) { return new OperationResult<TReply>(OperationState.Failed, "BadRequest", default); }
                OperationResult<TReply> result;
                try
                {
                    result = await handler(context, received).Settle(
                        recovery == null ? null : () => recovery(context, received), cancellation);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { return new OperationResult<TReply>(OperationState.Failed, "HandlerFailed", default); }
                if (result.State != OperationState.Succeeded) return result;
                try { return new OperationResult<TReply>(OperationState.Succeeded, null, codec.DecodeReply(codec.EncodeReply(result.Reply))); }
                catch (Exception) { return new OperationResult<TReply>(OperationState.Failed, "BadReply", default); }
            };
            Handlers[descriptor.Name] = entry;
            return new Registration(() => { if (Handlers.TryGetValue(descriptor.Name, out var h) && h == entry) Handlers.Remove(descriptor.Name); });
        }

        internal async Task<OperationResult<TReply>> Invoke<TRequest, TReply>(string name, TRequest request,
            Func<OperationIdentity, TContext> context, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!Plugin.IsReady) return new OperationResult<TReply>(OperationState.Failed, "CrucibleUnavailable", default);
            if (!Handlers.TryGetValue(name ?? "", out var entry) || !entry.Owner.IsActive)
                return new OperationResult<TReply>(OperationState.Failed, "UnknownOperation", default);
            object result;
            try { result = await entry.Run(context(new OperationIdentity(Guid.NewGuid().ToString("N"))), request, cancellation); }
            catch (InvalidCastException) { return new OperationResult<TReply>(OperationState.Failed, "ContractMismatch", default); }
            return result as OperationResult<TReply> ?? new OperationResult<TReply>(OperationState.Failed, "ContractMismatch", default);
        }

        sealed class Registration : IDisposable
        {
            Action dispose;
            internal Registration(Action dispose) => this.dispose = dispose;
            public void Dispose() { dispose?.Invoke(); dispose = null; }
        }
    }

    public sealed class OperationRegistry : HandlerRegistry<AuthorityContext>
    {
        public IDisposable Register<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<AuthorityContext, TRequest, OperationExecution<TReply>> handler,
            Func<AuthorityContext, TRequest, OperationExecution<TReply>> recovery = null)
            => Add(registration, descriptor, codec, handler, recovery);
    }

    public sealed class PeerCommandRegistry : HandlerRegistry<PeerCommandContext>
    {
        public IDisposable Register<TRequest, TReply>(ProductRegistration registration, OperationDescriptor descriptor,
            IOperationCodec<TRequest, TReply> codec, Func<PeerCommandContext, TRequest, OperationExecution<TReply>> handler)
            => Add(registration, descriptor, codec, handler, null);
    }

    /// <summary>Sends a request to the authority, which in this process is the local handler.</summary>
    public sealed class RequestClient
    {
        public Task<OperationResult<TReply>> InvokeAsync<TRequest, TReply>(string operation, TRequest request, CancellationToken cancellation)
            => Plugin.Services.Operations.Invoke<TRequest, TReply>(operation, request,
                identity => new AuthorityContext(identity, "local", true), cancellation);
    }

    /// <summary>Sends a command to one peer; every peer of this process is local.</summary>
    public sealed class PeerCommandClient
    {
        public Task<OperationResult<TReply>> SendAsync<TRequest, TReply>(string peerId, string command, string requestId,
            TRequest request, CancellationToken cancellation)
            => Plugin.Services.PeerCommands.Invoke<TRequest, TReply>(command, request,
                identity => new PeerCommandContext(new OperationIdentity(requestId ?? identity.RequestId), true, true), cancellation);
    }
}
