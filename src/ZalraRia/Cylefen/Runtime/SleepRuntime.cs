using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Sleep;
using ZalraRia.Cyribex.Crucible;
using UnityEngine;

namespace ZalraRia.Cylefen.Runtime
{
    /// <summary>
    /// The authority owns the values: what is asleep, at what rate, and where the window stands, and
    /// whatever it hands back. A client reads what it received and never guesses.
    /// </summary>
    public static class SleepRuntime
    {
        private static readonly Version Protocol = new Version(1, 0);
        private static readonly RecountThrottle throttle = new RecountThrottle();
        private static readonly Heartbeat heartbeat = new Heartbeat();
        private static readonly WindowEdges edges = new WindowEdges();
        private static readonly PublishGate published = new PublishGate();
        private static readonly TimeSyncTimer timeSync = new TimeSyncTimer();
        private static readonly List<IDisposable> operations = new List<IDisposable>();
        private static long polledSession = -1L;
        private static long authorityGeneration = -1L;

        private static CyribexLog log;
        private static double tickTimer;
        private static double pollTimer;
        private static Task<OperationResult<SleepState>> poll;
        private static Task<OperationResult<SleepState>> hint;
        private static bool hintWanted;
        private static ClientOwner clientOwner;

        // The authority's generation, fixed at the instant it was claimed.
        private static ZNet authorityNetwork;
        private static EnvMan authorityEnvironment;
        private static long authorityWorld;
        private static string authoritySession;

        // The authority's total of deliberately elapsed time. It is written by ZNet.SaveWorld and when
        // the authority is discarded, and only when something was added since the last write.
        private static double boostTotal;
        private static StationBoostTotals stationTotals;
        private static bool legacyAuthority;
        private static bool boostDirty;

        public static SleepState Current { get; private set; }

        /// <summary>
        /// The last state the authority handed back to this client.
        /// </summary>
        public static SleepState? Received { get; private set; }

        private static bool Active => CylefenModules.Active(Integration.CylefenModule.Sleep);
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        private static void ResetAuthority()
        {
            // Before the discard, which is this session's last word.
            SaveBoostTotal();
            boostTotal = 0.0;
            stationTotals = new StationBoostTotals();

            Current = new SleepState();
            tickTimer = 0.0;
            throttle.Reset();
            heartbeat.Reset();
            edges.Reset();
            published.Reset();
            timeSync.Reset();
            authorityNetwork = null;
            authorityEnvironment = null;
            authorityGeneration = -1L;
            authorityWorld = 0L;
            authoritySession = null;
        }

        /// <summary>
        /// Whether this object still owns a live authority, and claims one when it does not.
        /// </summary>
        private static bool PrepareAuthority()
        {
            ZNet znet = ZNet.instance;
            EnvMan env = EnvMan.instance;
            SessionSnapshot session = Cyribex.Crucible.Plugin.Session;

            // The loaded world is judged against the generation it holds: every owner keeps running
            // between worlds, and authority only becomes claimable once the join prelude has loaded it.
            if (!Plugin.Ready || Plugin.Settings == null || znet == null || env == null ||
                !znet.IsServer() || !session.IsAuthority || !session.AuthorityReady || !Active ||
                session.WorldId == 0L || ZNet.m_world == null || znet.GetWorldUID() != session.WorldId || string.IsNullOrEmpty(session.SessionId))
            {
                ResetAuthority();
                return false;
            }

            // The claim holds only while every captured identity still matches; a new ZNet,
            // EnvMan, generation, world or session forces a fresh claim and reload of the saved
            // totals.
            if (ReferenceEquals(authorityNetwork, znet) && ReferenceEquals(authorityEnvironment, env) &&
                authorityGeneration == session.Generation && authorityWorld == session.WorldId && authoritySession == session.SessionId)
            {
                return true;
            }

            // A new authority begins from rest, then takes the world's saved totals.
            ResetAuthority();

            authorityNetwork = znet;
            authorityEnvironment = env;
            authorityGeneration = session.Generation;
            authorityWorld = session.WorldId;
            authoritySession = session.SessionId;
            // Station totals are loaded against the boost total just read, so both files are
            // judged together.
            boostTotal = LoadBoostTotal(session.WorldId);
            stationTotals = LoadStationTotals(session.WorldId, boostTotal);
            // A failed first recount must not leave a half-claimed authority behind, so everything
            // is reset before the exception is passed on.
            try { Recount(force: true); }
            catch { ResetAuthority(); throw; }
            return true;
        }

        private static void ResetClient()
        {
            clientOwner?.Dispose();
            clientOwner = null;
            poll = null;
            hint = null;
            hintWanted = false;
            pollTimer = 0.0;
            polledSession = -1L;
            Received = null;
            legacyAuthority = false;
        }

        private static bool PrepareClient()
        {
            Player player = Player.m_localPlayer;
            ZNet znet = ZNet.instance;
            SessionSnapshot session = Cyribex.Crucible.Plugin.Session;
            if (!CyribexHeadless.AllowsUi || !Active || player == null || znet == null ||
                player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner() ||
                // Only a session whose world has loaded owns the client.
                !session.AuthorityReady || session.WorldId == 0L || ZNet.m_world == null ||
                znet.GetWorldUID() != session.WorldId || string.IsNullOrEmpty(session.SessionId))
            {
                ResetClient();
                return false;
            }

            // A still-current owner keeps its cancellation token and any requests already in
            // flight; a stale one is disposed, which cancels them.
            if (clientOwner != null && clientOwner.IsCurrent())
            {
                return true;
            }

            ResetClient();
            // The owner snapshots the session at creation, so a later change of generation, world
            // or session makes IsCurrent false.
            clientOwner = new ClientOwner(znet, player);
            return true;
        }

        public static void Initialize(ProductRegistration registration, CyribexLog logger)
        {
            log = logger;
            ProductRegistry services = Cyribex.Crucible.Plugin.Services;

            // The bed is Cylefen's signal.
            operations.Add(services.Operations.Register(registration,
                new OperationDescriptor("meadworks.cylefen.sleep.bed_changed", Protocol),
                new SleepCodec(true), OnBedChanged));
            operations.Add(services.Operations.Register(registration,
                new OperationDescriptor("meadworks.cylefen.sleep.state", Protocol),
                new SleepCodec(false), OnStateRequest));
        }

        public static void Shutdown()
        {
            foreach (IDisposable operation in operations) operation.Dispose();
            operations.Clear();
            ResetClient();
            ResetAuthority();
        }

        public static bool WindowOpen(EnvMan env)
        {
            CylefenConfig config = Plugin.Settings;
            if (env == null || config == null) return false;
            return SleepWindow.IsOpen(CylefenSeasons.SleepFraction(env),
                config.Get(CylefenSettings.Sleep.SleepStart), env.IsTimeSkipping(), config.SleepAnyTime);
        }

        private static BoostSettings Boost()
        {
            CylefenConfig config = Plugin.Settings;
            return new BoostSettings(config.Get(CylefenSettings.Sleep.PartialSleepBoost),
                config.Get(CylefenSettings.Sleep.BonusMultiplier),
                config.Get(CylefenSettings.Sleep.BonusIncrementScale));
        }

        // One scan of the live characters, through the categorising half of the sleep rate.
        private static SleepCounts CountBeds()
        {
            ZNet znet = ZNet.instance;
            List<ZDO> all = znet.GetAllCharacterZDOS();

            int inBed = 0;
            if (all != null)
            {
                foreach (ZDO zdo in all)
                {
                    if (zdo != null && zdo.IsValid() && zdo.GetBool(ZDOVars.s_inBed))
                    {
                        inBed++;
                    }
                }
            }

            SleepCounts raw = SleepRate.Count(all?.Count ?? 0, znet.GetNrOfPlayers(), inBed, Plugin.Settings.Testing);
            // Both counts are capped at 1024, and sleepers never exceed the capped player count,
            // so a huge character list cannot produce more sleepers than players.
            return new SleepCounts(Math.Min(raw.Players, SleepCommands.MaxPlayers), Math.Min(raw.Sleeping, Math.Min(raw.Players, SleepCommands.MaxPlayers)));
        }

        private static void Recount(bool force)
        {
            if (!IsServer || EnvMan.instance == null || !Active)
            {
                Current = new SleepState();
                return;
            }

            bool open = WindowOpen(EnvMan.instance);
            SleepCounts counts = CountBeds();
            // The extra rate is capped at 30, whatever the boost settings produce.
            double rate = Math.Min(SleepCommands.MaxExtraRate, SleepRate.ExtraRate(counts, Boost(), open));
            bool skip = rate > 0.0;

            Current = new SleepState(open, counts.Players, counts.Sleeping, rate, skip, Game.instance != null && Game.instance.m_sleeping, 0.0);

            // Current is always replaced, but the log line only fires when the publish gate lets
            // this state through or force is set.
            if (published.ShouldPublish(Current, force)) log?.Verbose("Sleep state " + Current);
        }

        // The authority tick: an edge re-evaluates at once.
        private static void TickAuthority(double dt)
        {
            if (!PrepareAuthority()) return;

            // Work runs at most about once per second of accumulated dt; a single large dt still
            // triggers just one pass and the timer restarts at zero.
            tickTimer += dt;
            if (tickTimer < 1.0) return;
            tickTimer = 0.0;

            if (!Active || EnvMan.instance == null)
            {
                Current = new SleepState();
                // Feeding a closed, non-skipping window keeps the edge tracker in step, so
                // re-enabling reports a fresh opening.
                edges.Update(false, false);
                return;
            }

            bool open = WindowOpen(EnvMan.instance);
            Recount(force: heartbeat.Tick(open));

            switch (edges.Update(open, EnvMan.instance.IsTimeSkipping()))
            {
                case WindowEdge.Opened:
                    // An edge is the one moment a gating change has to publish: the authority owns the window.
                    Recount(force: true);
                    break;
                case WindowEdge.ClosedWake:
                case WindowEdge.ClosedDuringSkip:
                    // Clearing the gate after a close or skip lets the next state publish even if
                    // it equals the last one published.
                    published.Reset();
                    break;
            }
        }

        private static OperationExecution<SleepState> OnBedChanged(AuthorityContext context, SleepPing request)
        {
            if (!PrepareAuthority()) return OperationExecution<SleepState>.Rejected("SleepOff");

            // Local callers share one throttle key; remote callers are throttled per sender. A
            // throttled ping still gets the current state back, only without a recount.
            if (throttle.Admit(context.IsLocal ? "local" : context.SenderId, true, Time.realtimeSinceStartup))
            {
                Recount(force: false);
            }
            return OperationExecution<SleepState>.Success(Reply(request.StationTotals));
        }

        private static OperationExecution<SleepState> OnStateRequest(AuthorityContext context, SleepPing request)
        {
            if (!PrepareAuthority()) return OperationExecution<SleepState>.Rejected("SleepOff");
            return OperationExecution<SleepState>.Success(Reply(request.StationTotals));
        }

        private static SleepState Reply(bool stations)
        {
            // Station totals are included only when the request asks for them, so legacy pings get
            // the plain boost total.
            if (!stations) return Current.WithBoostTotal(boostTotal);
            return Current.WithStationTotals(boostTotal, stationTotals);
        }

        private static string BoostFile(long world)
        {
            if (world == 0L) return null;
            return Path.Combine(Paths.ConfigPath, "Meadworks", "cylefen", StationTimers.FileName(world));
        }

        private static double LoadBoostTotal(long world)
        {
            boostDirty = false;
            string path = BoostFile(world);
            try
            {
                if (path != null && File.Exists(path) && StationTimers.TryParseTotal(File.ReadAllText(path), out double total))
                {
                    return total;
                }
            }
            catch (Exception e)
            {
                log?.Warning("Could not read the sleep boost total: " + e.GetType().Name + ": " + e.Message);
            }
            return 0.0;
        }

        private static StationBoostTotals LoadStationTotals(long world, double total)
        {
            // With world zero BoostFile is null and this path becomes just the suffix, which
            // normally does not exist, so the load falls back to empty totals.
            string path = BoostFile(world) + ".stations";
            StationBoostTotals totals = default;
            try
            {
                if (File.Exists(path) && StationBoostTotals.TryLoad(File.ReadAllText(path), total, ref totals))
                {
                    return totals;
                }
            }
            catch (Exception e)
            {
                log?.Warning("Could not read station sleep totals: " + e.GetType().Name);
            }
            return new StationBoostTotals();
        }

        internal static void SaveBoostTotal()
        {
            if (!boostDirty || authorityNetwork == null) return;
            // The dirty flag is cleared before writing, so a failed write is only logged and is
            // not retried until more boost is added.
            boostDirty = false;

            string path = BoostFile(authorityWorld);
            if (path == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, StationTimers.FormatTotal(boostTotal));
                // Both files are written from the same boostTotal so they stay consistent with
                // each other.
                File.WriteAllText(path + ".stations", stationTotals.Save(boostTotal));
            }
            catch (Exception e)
            {
                log?.Warning("Could not save the sleep boost total: " + e.GetType().Name + ": " + e.Message);
            }
        }

        internal static bool StationsOn(CylefenSetting<bool> setting)
        {
            return Plugin.Ready && Plugin.Settings != null && Active && Plugin.Settings.Get(setting);
        }

        internal static double OceanRate
        {
            get
            {
                if (!Plugin.Ready || Plugin.Settings == null || !Active) return 0.0;
                return StationRate;
            }
        }

        /// <summary>
        /// Authority is local only while the claimed ZNet is the live instance; otherwise values
        /// come from the last reply received.
        /// </summary>
        private static bool AuthorityHere => authorityNetwork != null && ReferenceEquals(authorityNetwork, ZNet.instance);

        internal static double StationRate
        {
            get
            {
                if (AuthorityHere) return Current.ExtraRate;
                if (clientOwner == null || !Received.HasValue) return 0.0;
                return Received.Value.ExtraRate;
            }
        }

        internal static bool TryBoostTotal(out double total)
        {
            if (AuthorityHere)
            {
                total = boostTotal;
                return true;
            }
            if (clientOwner != null && Received.HasValue)
            {
                total = Received.Value.BoostTotal;
                return true;
            }
            total = 0.0;
            return false;
        }

        internal static bool TryStationBoostTotal(CylefenSetting<bool> setting, out double total)
        {
            if (!Plugin.Ready || Plugin.Settings == null || !Active)
            {
                total = 0.0;
                return false;
            }

            StationBoostTotals? totals = null;
            if (AuthorityHere) totals = stationTotals;
            else if (clientOwner != null && Received.HasValue) totals = Received.Value.StationTotals;

            if (!totals.HasValue)
            {
                total = 0.0;
                return false;
            }

            // Any setting other than the mead or crop ones reads the pickable total.
            total = ReferenceEquals(setting, CylefenSettings.Stations.ProtectMeadTimers) ? totals.Value.Mead
                : ReferenceEquals(setting, CylefenSettings.Stations.ProtectCropTimers) ? totals.Value.Crops
                : totals.Value.Pickables;
            return true;
        }

        private static double MorningCap()
        {
            EnvMan env = EnvMan.instance;
            if (!IsServer || env == null) return double.PositiveInfinity;
            if (CylefenSeasons.NightActive) return CylefenSeasons.NextMorning(env);

            double now = ZNet.instance.GetTimeSeconds();
            // Stepping back 0.15 of a day length keeps the reference on the night's own day. With
            // a 1800 s day, a time 200 s into day 5 is read as day 4, so the cap is day 5's
            // morning, not day 6's.
            int day = env.GetDay(now - env.m_dayLengthSec * 0.15f);
            return env.GetMorningStartSec(day + 1);
        }

        internal static void AfterNetTime(ZNet znet, float dt)
        {
            // Boosting needs a claimed authority and at least one player; dt comes from the game's
            // own net-time update this runs after.
            if (!ReferenceEquals(znet, ZNet.instance) || !PrepareAuthority() || znet.GetNrOfPlayers() <= 0) return;

            // The boost only runs inside the sleep window: once morning has passed, the rate from
            // the last recount no longer applies, and the morning cap has moved to the next day.
            if (!WindowOpen(EnvMan.instance))
            {
                timeSync.Reset();
                return;
            }

            double rate = Current.ExtraRate;
            if (rate <= 0.0)
            {
                timeSync.Reset();
                return;
            }

            // The step stops at the next morning and fades over the configured seconds, so a skip
            // never runs past dawn.
            BoostStep step = SleepBoost.Step(znet.GetTimeSeconds(), dt, rate, MorningCap(),
                Plugin.Settings.Get(CylefenSettings.Sleep.BoostFadeSeconds));
            if (!step.Advanced)
            {
                timeSync.Reset();
                return;
            }

            znet.SetNetTime(step.NewTime);
            // Only the time actually applied is added, and the dirty flag lets the next world save
            // persist it.
            boostTotal = StationTimers.AddBoost(boostTotal, step.Applied);
            stationTotals = stationTotals.Add(step.Applied,
                StationsOn(CylefenSettings.Stations.ProtectMeadTimers),
                StationsOn(CylefenSettings.Stations.ProtectCropTimers),
                StationsOn(CylefenSettings.Stations.ProtectPickableTimers));
            boostDirty = true;

            // Peers get the new net time only when the sync timer fires, not on every boosted
            // frame.
            if (znet.m_peers == null || znet.m_peers.Count == 0 || !timeSync.Tick(dt)) return;

            double time = znet.GetTimeSeconds();
            foreach (ZNetPeer peer in znet.m_peers)
            {
                if (peer != null && peer.IsReady() && peer.m_rpc != null)
                {
                    peer.m_rpc.Invoke("NetTime", time);
                }
            }
        }

        internal static bool BeforeUpdateSleeping(Game game)
        {
            if (game == null) return false;

            bool authority = PrepareAuthority();
            EnvMan env = EnvMan.instance;
            // The all-in-bed test uses the authority's counts only when this process holds
            // authority.
            switch (SleepSkip.Decide(Active, authority, game.m_sleeping,
                env != null && env.IsTimeSkipping(), env != null && WindowOpen(env),
                authority && new SleepCounts(Current.Players, Current.Sleeping).AllInBed))
            {
                case SkipAction.Vanilla:
                    return true;
                case SkipAction.StartSkip:
                    game.m_sleeping = true;
                    ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "SleepStart");
                    try
                    {
                        env.SkipToMorning();
                    }
                    catch (Exception e)
                    {
                        log?.Warning("Skip to morning failed: " + e.GetType().Name + ": " + e.Message);
                    }
                    // Returning false skips the game's own UpdateSleeping so the two do not both
                    // drive the skip.
                    return false;
                case SkipAction.StopSkip:
                    game.m_sleeping = false;
                    ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "SleepStop");
                    return false;
                default:
                    return false;
            }
        }

        internal static bool BeforeCanSleep(EnvMan env, ref bool result)
        {
            if (!Active) return true;

            bool open = WindowOpen(env);
            Player player = Player.m_localPlayer;
            // Without a local player or network there is no wakeup time, and now falls back to
            // zero.
            double? wakeup = player != null && ZNet.instance != null ? player.m_wakeupTime : (double?)null;
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            result = SleepWindow.CanSleep(open, now, wakeup, env.m_sleepCooldownSeconds);
            return false;
        }

        internal static void BedChanged(Player player)
        {
            if (player == null || player != Player.m_localPlayer || !Active) return;

            if (IsServer)
            {
                if (PrepareAuthority()) Recount(force: false);
                return;
            }
            // Clients only flag the change; Tick sends one request when no earlier one is still
            // pending.
            hintWanted = true;
        }

        public static void Tick(double dt)
        {
            if (!Plugin.Ready || Plugin.Settings == null)
            {
                ResetClient();
                ResetAuthority();
                return;
            }

            TickAuthority(dt);
            if (!PrepareClient()) return;

            SendHint();
            Poll(dt);
        }

        private static void SendHint()
        {
            if (hint != null)
            {
                // Only one hint request is in flight at a time; a newer bed change waits for it to
                // finish.
                if (!hint.IsCompleted) return;
                Task<OperationResult<SleepState>> done = hint;
                hint = null;
                if (done.Status == TaskStatus.RanToCompletion) Accept(done.Result);
            }

            if (!hintWanted) return;
            hintWanted = false;
            hint = Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<SleepPing, SleepState>("meadworks.cylefen.sleep.bed_changed",
                legacyAuthority ? SleepPing.Legacy : SleepPing.Instance, clientOwner.Cancellation.Token);
        }

        private static void Poll(double dt)
        {
            if (poll != null)
            {
                if (!poll.IsCompleted) return;
                Task<OperationResult<SleepState>> done = poll;
                poll = null;
                if (done.Status == TaskStatus.RanToCompletion) Accept(done.Result);
            }

            long generation = Cyribex.Crucible.Plugin.Session.Generation;
            // A new session polls at once, regardless of timer or window.
            bool newSession = polledSession != generation;
            pollTimer += dt;
            bool open = (Received?.WindowOpen ?? false) || EnvMan.instance != null && WindowOpen(EnvMan.instance);
            // Outside an open window, polling stops until the session changes, so no requests run
            // by day.
            if (!newSession && (pollTimer < 1.0 || !open)) return;

            pollTimer = 0.0;
            polledSession = generation;
            poll = Cyribex.Crucible.Plugin.RequestClient.InvokeAsync<SleepPing, SleepState>("meadworks.cylefen.sleep.state",
                legacyAuthority ? SleepPing.Legacy : SleepPing.Instance, clientOwner.Cancellation.Token);
        }

        private static void Accept(OperationResult<SleepState> result)
        {
            // An authority that cannot handle the current request falls back to the legacy one.
            if (result.State == OperationState.Failed && result.Code == "HandlerFailed" && !legacyAuthority)
            {
                legacyAuthority = true;
                polledSession = -1L;
            }

            // Replies that arrive after the owner changed are dropped, so an old session's state
            // is never shown.
            if (result.State != OperationState.Succeeded || clientOwner == null || !clientOwner.IsCurrent() || !Active || Plugin.Settings == null) return;

            SleepState? previous = Received;
            Received = result.Reply;
            // The sleeper is woken only on the step from an open window to a closed one, and only
            // when neither reply shows a full skip, which would wake them anyway.
            if (previous.HasValue && previous.Value.WindowOpen && !result.Reply.WindowOpen && !result.Reply.FullSkip &&
                !previous.Value.FullSkip && Plugin.Settings.Get(CylefenSettings.Sleep.WakeAtWindowEnd))
            {
                WakeLocalPlayer();
            }
        }

        private static void WakeLocalPlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !player.InBed()) return;

            player.SetSleeping(false);
            player.AttachStop();
            // Setting the wakeup time starts the game's sleep cooldown from now.
            if (ZNet.instance != null) player.m_wakeupTime = ZNet.instance.GetTimeSeconds();
            log?.Verbose("Woke the local player at the end of the sleep window.");
        }

        private sealed class ClientOwner : IDisposable
        {
            private readonly ZNet network;
            private readonly Player actor;
            private readonly long generation;
            private readonly long world;
            private readonly string session;
            internal readonly CancellationTokenSource Cancellation = new CancellationTokenSource();

            internal ClientOwner(ZNet network, Player actor)
            {
                this.network = network;
                this.actor = actor;
                SessionSnapshot snapshot = Cyribex.Crucible.Plugin.Session;
                generation = snapshot.Generation;
                world = snapshot.WorldId;
                session = snapshot.SessionId;
            }

            internal bool IsCurrent()
            {
                SessionSnapshot snapshot = Cyribex.Crucible.Plugin.Session;
                return !Cancellation.IsCancellationRequested && network != null && actor != null &&
                    ReferenceEquals(network, ZNet.instance) && ZNet.m_world != null && network.GetWorldUID() == world &&
                    ReferenceEquals(actor, Player.m_localPlayer) && actor.m_nview != null && actor.m_nview.IsValid() &&
                    actor.m_nview.IsOwner() && snapshot.AuthorityReady && snapshot.Generation == generation &&
                    snapshot.WorldId == world && snapshot.SessionId == session;
            }

            public void Dispose()
            {
                // Cancelling first stops pending requests from completing against a torn-down
                // owner before the source is disposed.
                Cancellation.Cancel();
                Cancellation.Dispose();
            }
        }
    }
}
