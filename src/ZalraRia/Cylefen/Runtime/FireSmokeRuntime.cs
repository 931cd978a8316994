/*
 * Suppresses smoke from placed fires and from torches held in hand while the torches module and
 * its smokeless setting are on, and carries a networked request that toggles a per-fire keep flag.
 * Harmony patches hand game calls to FireComfortRuntime, which skips smoke spawns and disables
 * carried-torch smoke emission. It records each system's prior emission state in a shared
 * dictionary so RefreshHeldSmoke and Shutdown can put it back. TorchKeepCommands sends a client
 * request to the server, which checks the sender's character and forwards a peer command to the
 * fire's owner; the owner checks again, writes the ZDO keys and applies the schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cylefen.Config;
using ZalraRia.Cylefen.Integration;
using ZalraRia.Cylefen.Torches;
using ZalraRia.Cyribex.Crucible;
using HarmonyLib;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Cylefen.Runtime
{
    [HarmonyPatch(typeof(VisEquipment), "AttachItem")]
    internal static class HeldTorchSmokePatch
    {
        /// <summary>
        /// Runs after AttachItem, so __result is the item instance just created for that slot.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(int itemHash, bool enableEquipEffects, bool backAttach, GameObject __result)
        {
            FireComfortRuntime.AttachedItem(itemHash, enableEquipEffects, backAttach, __result);
        }
    }

    [HarmonyPatch(typeof(SmokeSpawner), "Spawn")]
    internal static class FireSmokePatch
    {
        /// <summary>
        /// Returning false skips the original Spawn, so a suppressed spawner emits nothing for this
        /// call.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(SmokeSpawner __instance, float time)
        {
            return !FireComfortRuntime.SuppressSpawn(__instance, time);
        }
    }

    public static class FireComfortRuntime
    {
        /// <summary>
        /// Read on every use, so changing the setting or module state affects the next spawn or
        /// refresh without re-registering anything.
        /// </summary>
        private static bool Smokeless { get { return Plugin.Settings != null && CylefenModules.Active(CylefenModule.Torches) && Plugin.Settings.Get(CylefenSettings.Torches.SmokelessFires); } }
        /// <summary>
        /// Maps each suppressed carried-smoke system to its emission.enabled value from before the
        /// first suppression. Later suppressions keep that first value, so restoring never returns
        /// a stored false that was caused by this code.
        /// </summary>
        private static readonly Dictionary<ParticleSystem, bool> originalEmission = new Dictionary<ParticleSystem, bool>();

        internal static bool Target(Fireplace fire)
        {
            // Placement ghosts are skipped, and only fires passing FireComfort.Placed with a valid
            // network view count.
            if (!fire || fire.gameObject.layer == Piece.s_ghostLayer || !FireComfort.Placed(Utils.GetPrefabName(fire.gameObject))) return false;
            ZNetView view = fire.GetComponent<ZNetView>();
            return view && view.IsValid();
        }

        private static bool Target(SmokeSpawner smoke)
        {
            Fireplace fire = smoke.GetComponentInParent<Fireplace>();
            // Smoke under a Fireplace is judged by that fire; smoke anywhere else counts only when
            // it sits under a held torch.
            return fire ? Target(fire) : HeldTorch(smoke);
        }

        private static bool HeldTorch(Component effect)
        {
            VisEquipment equipment = effect.GetComponentInParent<VisEquipment>();
            if (!equipment) return false;
            int hash = "Torch".GetStableHashCode();
            // A hand counts only if it holds the torch hash and the effect is inside that hand's
            // own instance, so smoke from other equipment on the same character does not match.
            return equipment.m_rightItem == hash && equipment.m_rightItemInstance && effect.transform.IsChildOf(equipment.m_rightItemInstance.transform)
                || equipment.m_leftItem == hash && equipment.m_leftItemInstance && effect.transform.IsChildOf(equipment.m_leftItemInstance.transform);
        }

        private static bool CarriedSmoke(ParticleSystem system)
        {
            // Only a system named Smoke whose direct parent is fx_Torch_Carried is touched; flame
            // and light systems stay as they are.
            return system && system.name == "Smoke" && system.transform.parent && system.transform.parent.name == "fx_Torch_Carried";
        }

        private static void SuppressParticles(GameObject root)
        {
            // Passing true includes inactive children, so smoke under a disabled effect object is
            // also recorded and disabled.
            foreach (ParticleSystem system in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!CarriedSmoke(system)) continue;
                ParticleSystem.EmissionModule emission = system.emission;
                if (!originalEmission.ContainsKey(system)) originalEmission.Add(system, emission.enabled);
                emission.enabled = false;
                // Clear(false) removes particles already alive on this system alone, so smoke
                // emitted before suppression vanishes at once.
                system.Clear(false);
            }
        }

        private static void RestoreParticles(ParticleSystem system)
        {
            if (system)
            {
                ParticleSystem.EmissionModule emission = system.emission;
                // Emission is only turned back on when it is currently off. The indexer needs
                // system to be a key; every caller passes keys taken from the dictionary.
                if (!emission.enabled) emission.enabled = originalEmission[system];
            }
            // The entry is removed even for a destroyed system, so dead keys do not pile up.
            originalEmission.Remove(system);
        }

        public static void RefreshHeldSmoke()
        {
            bool active = Smokeless;
            // ToArray takes a snapshot because RestoreParticles removes entries during the loop.
            foreach (ParticleSystem system in originalEmission.Keys.ToArray())
            {
                // Restores systems that were destroyed, that are no longer under a held torch (for
                // example after unequipping), or all of them once smokeless is off.
                if (!system || !active || !HeldTorch(system)) RestoreParticles(system);
            }
            if (!active) return;
            int hash = "Torch".GetStableHashCode();
            // Re-suppresses torches that players already hold, so turning the setting on takes
            // effect without re-equipping.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!player) continue;
                VisEquipment equipment = player.GetComponent<VisEquipment>();
                if (!equipment) continue;
                if (equipment.m_rightItem == hash && equipment.m_rightItemInstance) SuppressParticles(equipment.m_rightItemInstance);
                if (equipment.m_leftItem == hash && equipment.m_leftItemInstance) SuppressParticles(equipment.m_leftItemInstance);
            }
        }

        internal static void AttachedItem(int itemHash, bool enableEquipEffects, bool backAttach, GameObject instance)
        {
            // Only hand-held torch attachments with equip effects are suppressed; back-attached
            // torches are left alone, matching HeldTorch.
            if (instance && itemHash == "Torch".GetStableHashCode() && enableEquipEffects && !backAttach && Smokeless)
            {
                SuppressParticles(instance);
            }
        }

        public static void Shutdown()
        {
            foreach (ParticleSystem system in originalEmission.Keys.ToArray()) RestoreParticles(system);
        }

        public static bool SuppressSpawn(SmokeSpawner smoke, float time)
        {
            // True tells the patch to skip Spawn; false lets the game spawn normally.
            if (!smoke || !Smokeless || !Target(smoke)) return false;
            Player local = Player.m_localPlayer;
            // Spawning is skipped in every case past the guard. m_lastSpawnTime is set to time
            // when there is no local player, when the player is farther than 64 units, or when
            // TestBlocked is false; for a nearby blocked spawner it is left as it was.
            if (!local || Vector3.Distance(local.transform.position, smoke.transform.position) > 64f || !smoke.TestBlocked()) smoke.m_lastSpawnTime = time;
            return true;
        }
    }

    public static class TorchKeepCommands
    {
        private const string Operation = "meadworks.cylefen.torch_keep";
        private const string OwnerCommand = "meadworks.cylefen.torch_keep_owner";
        /// <summary>
        /// Registration handles kept so Shutdown can dispose them.
        /// </summary>
        private static IDisposable operation;
        private static IDisposable owner;
        /// <summary>
        /// The single in-flight request, with the player and session generation it was made under,
        /// so Tick can drop a reply from another session or player.
        /// </summary>
        private static System.Threading.Tasks.Task<OperationResult<string>> pending;
        private static Player pendingActor;
        private static long pendingSession;

        internal static void Initialize(ProductRegistration registration)
        {
            // Disposes earlier registrations first, so calling Initialize again does not register
            // the names twice.
            Shutdown();
            var version = new Version(1, 0);
            operation = CruciblePlugin.Services.Operations.Register(registration, new OperationDescriptor(Operation, version),
                new Codec(), Apply, null);
            owner = CruciblePlugin.Services.PeerCommands.Register(registration, new OperationDescriptor(OwnerCommand, version),
                new Codec(), ApplyOwner);
        }

        public static void RequestKeep(Fireplace fire, bool keep)
        {
            Player actor = Player.m_localPlayer;
            // Allows at most one request in flight and checks the same conditions as a normal
            // interaction: a live player, ward access and reach.
            if (pending != null || !actor || actor.IsDead() || !TorchScheduleRuntime.Switchable(fire) ||
                !PrivateArea.CheckAccess(fire.transform.position, 0f, true, false) ||
                Vector3.Distance(actor.transform.position, fire.transform.position) > actor.m_maxInteractDistance + fire.GetHoverOffset()) return;
            ZNetView view = fire.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || view.GetZDO() == null) return;
            // Claims an unowned fire, because Resolve refuses a target ZDO with no owner.
            if (!view.HasOwner()) view.ClaimOwnership();
            pendingActor = actor;
            pendingSession = CruciblePlugin.Session.Generation;
            pending = CruciblePlugin.RequestClient.InvokeAsync<Request, string>(Operation, new Request { Target = view.GetZDO().m_uid, Keep = keep }, System.Threading.CancellationToken.None);
        }

        private static OperationExecution<string> Apply(AuthorityContext context, Request request)
        {
            // Refusals are sent as a successful "refused" reply, which Tick shows as the refused
            // message.
            if (!TorchScheduleRuntime.Enabled || !ZNet.instance || !ZNet.instance.IsServer() || context.Session.Generation != CruciblePlugin.Session.Generation)
                return OperationExecution<string>.Success("refused");
            long peerId;
            ZDO character;
            ZNetPeer peer;
            // On the host the sender is the local player, identified by this machine's own UID.
            if (context.IsLocal)
            {
                Player actor = Player.m_localPlayer;
                peerId = ZNet.GetUID();
                ZNetView characterView = actor ? actor.GetComponent<ZNetView>() : null;
                character = actor && !actor.IsDead() && characterView && characterView.IsValid() ? characterView.GetZDO() : null;
            }
            else
            {
                // A remote sender id must parse as an invariant integer peer id whose connection
                // is ready.
                if (!long.TryParse(context.SenderId, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out peerId)) return OperationExecution<string>.Success("refused");
                peer = ZNet.instance.GetPeer(peerId);
                if (peer == null || !peer.IsReady() || peer.m_rpc == null || !peer.m_rpc.IsConnected()) return OperationExecution<string>.Success("refused");
                character = peer.m_characterID.IsNone() ? null : ZDOMan.instance?.GetZDO(peer.m_characterID);
            }
            // The character must be alive, carry a player id and be owned by the sending peer, so
            // a peer can act only through its own character.
            if (character == null || character.GetBool(ZDOVars.s_dead, false) || character.GetLong(ZDOVars.s_playerID, 0L) == 0L ||
                character.GetOwner() != peerId) return OperationExecution<string>.Success("refused");
            // Character, Actor and Peer are overwritten with values the server derived, so
            // whatever the client put in those fields is ignored.
            request.Character = character.m_uid;
            request.Actor = character.GetLong(ZDOVars.s_playerID, 0L);
            request.Peer = peerId;
            ZDO target;
            Fireplace localFire;
            // mustOwn is false because the server may not have the fire instance loaded.
            if (!Resolve(request, false, out target, out localFire)) return OperationExecution<string>.Success("refused");
            context.MarkDecisionMade();
            System.Threading.Tasks.Task<OperationResult<string>> remote =
                CruciblePlugin.PeerCommandClient.SendAsync<Request, string>(target.GetOwner().ToString(System.Globalization.CultureInfo.InvariantCulture),
                OwnerCommand, context.Identity.RequestId, request, System.Threading.CancellationToken.None);
            return Poll(remote);
        }

        private static OperationExecution<string> Poll(System.Threading.Tasks.Task<OperationResult<string>> task)
        {
            // Until the send task finishes, Pending returns a callback that polls the same task
            // again. A faulted or cancelled task, or a non-succeeded result, becomes
            // RecoveryRequired.
            if (!task.IsCompleted) return OperationExecution<string>.Pending(() => Poll(task));
            if (task.Status != System.Threading.Tasks.TaskStatus.RanToCompletion || task.Result.State != OperationState.Succeeded)
                return OperationExecution<string>.RecoveryRequired();
            return OperationExecution<string>.Success(task.Result.Reply);
        }

        private static OperationExecution<string> ApplyOwner(PeerCommandContext context, Request request)
        {
            // A remote command is rejected unless the server connection is verified and the
            // session generation still matches.
            if ((!context.IsLocal && !context.ServerConnectionVerified) || context.Session.Generation != CruciblePlugin.Session.Generation)
                return OperationExecution<string>.Rejected("AuthorityUnavailable");
            ZDO zdo;
            Fireplace fire;
            if (!Resolve(request, true, out zdo, out fire)) return OperationExecution<string>.Success("refused");
            context.MarkDecisionMade();
            zdo.Set("meadworks.cylefen.torch.keep", request.Keep);
            // Keep turns the fire on. Clearing keep resets the stored phase to 0, and Apply then
            // updates the fire from the new ZDO state.
            if (request.Keep) TorchScheduleRuntime.SetOn(fire, true);
            else zdo.Set("meadworks.cylefen.torch.phase", 0);
            TorchScheduleRuntime.Apply(fire);
            return OperationExecution<string>.Success(request.Keep ? "kept" : "scheduled");
        }

        /// <summary>
        /// Shared by server and owner. It checks the target fire prefab, the character's ownership
        /// and identity, and the distance. mustOwn adds live-instance and ward checks. Reach
        /// example: interact distance 5 plus hover offset 0.5 allows a distance up to 5.5.
        /// </summary>
        private static bool Resolve(Request request, bool mustOwn, out ZDO target, out Fireplace fire)
        {
            target = null; fire = null;
            if (!TorchScheduleRuntime.Enabled || request.Actor == 0 || request.Peer == 0 || request.Target == ZDOID.None ||
                !ZNetScene.instance || ZDOMan.instance == null) return false;
            target = ZDOMan.instance.GetZDO(request.Target);
            if (target == null || target.m_uid != request.Target || !target.HasOwner() || !TorchScheduleRuntime.Listed(target) ||
                target.GetLong(ZDOVars.s_creator, 0L) == 0L) return false;
            GameObject prefab = ZNetScene.instance.GetPrefab(target.GetPrefab());
            if (!prefab || !prefab.GetComponent<Fireplace>() || !prefab.GetComponent<Piece>()) return false;
            if (mustOwn)
            {
                GameObject instance = ZNetScene.instance.FindInstance(request.Target);
                fire = instance ? instance.GetComponent<Fireplace>() : null;
                // The owner checks the live instance again and tests ward permission for
                // request.Actor.
                if (!fire || !TorchScheduleRuntime.PlayerFire(fire, true) || fire.GetComponent<ZNetView>().GetZDO().m_uid != request.Target ||
                    !WardAccess(request.Actor, fire.transform.position)) return false;
            }
            ZDO player = ZDOMan.instance.GetZDO(request.Character);
            GameObject playerPrefab = player == null ? null : ZNetScene.instance.GetPrefab(player.GetPrefab());
            if (player == null || player.GetOwner() != request.Peer || player.GetLong(ZDOVars.s_playerID, 0L) != request.Actor ||
                player.GetBool(ZDOVars.s_dead, false) || !playerPrefab || !playerPrefab.GetComponent<Player>()) return false;
            Vector3 position = target.GetPosition();
            Vector3 actorPosition = player.GetPosition();
            float maxDistance = playerPrefab.GetComponent<Player>().m_maxInteractDistance + prefab.GetComponent<Fireplace>().GetHoverOffset();
            return Finite(position) && Finite(actorPosition) && maxDistance > 0f && Vector3.Distance(position, actorPosition) <= maxDistance;
        }

        /// <summary>
        /// Rejects NaN and infinite components so the distance test cannot pass on corrupt
        /// positions.
        /// </summary>
        private static bool Finite(Vector3 point) { return !float.IsNaN(point.x) && !float.IsNaN(point.y) && !float.IsNaN(point.z) && !float.IsInfinity(point.x) && !float.IsInfinity(point.y) && !float.IsInfinity(point.z); }

        /// <summary>
        /// A point covered by no enabled ward is allowed. Inside wards, access needs the creator or
        /// a permit in at least one covering ward; for example, being refused by one ward but
        /// permitted by a second covering ward returns true.
        /// </summary>
        private static bool WardAccess(long actor, Vector3 point)
        {
            bool covered = false;
            foreach (PrivateArea area in PrivateArea.m_allAreas)
            {
                if (!area || !area.IsEnabled() || !area.IsInside(point, 0f)) continue;
                covered = true;
                if (area.m_piece.GetCreator() == actor || area.IsPermitted(actor)) return true;
            }
            return !covered;
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // A finished request is shown only if the same player and session are still current,
            // but it is cleared in every case.
            if (pending != null && pending.IsCompleted)
            {
                if (player && pendingActor == player && pendingSession == CruciblePlugin.Session.Generation)
                {
                    // Only a succeeded "kept" or "scheduled" reply gets its own message; any
                    // failure or other reply shows the refused text.
                    string key = pending.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && pending.Result.State == OperationState.Succeeded
                        ? pending.Result.Reply == "kept" ? "torch_kept" : pending.Result.Reply == "scheduled" ? "torch_scheduled" : "torch_refused"
                        : "torch_refused";
                    player.Message(MessageHud.MessageType.Center, CylefenText.Text(key), 0, null, false);
                }
                pending = null; pendingActor = null;
            }
            if (!player || !TorchScheduleRuntime.Enabled || Plugin.Settings == null || !player.TakeInput() ||
                !CyribexInput.Pressed(Plugin.Settings.Shortcut(CylefenSettings.Torches.TorchSwitchKey))) return;
            GameObject hover = player.GetHoverObject();
            Fireplace fire = hover ? hover.GetComponentInParent<Fireplace>() : null;
            if (fire && TorchScheduleRuntime.Switchable(fire))
            {
                ZNetView view = fire.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Requests the opposite of the stored flag, which defaults to false, so the first
                // press asks to keep the torch.
                if (zdo != null) RequestKeep(fire, !zdo.GetBool("meadworks.cylefen.torch.keep", false));
            }
        }

        internal static void Shutdown() { if (operation != null) operation.Dispose(); if (owner != null) owner.Dispose(); operation = owner = null; pending = null; pendingActor = null; }

        private sealed class Request { internal ZDOID Target; internal ZDOID Character; internal long Actor; internal long Peer; internal bool Keep; }
        private sealed class Codec : IOperationCodec<Request, string>
        {
            /// <summary>
            /// Layout: Target long and id (12 bytes), Keep (1 byte at offset 12), Character (12),
            /// Actor (8), Peer (8), for 41 bytes in total.
            /// </summary>
            public byte[] EncodeRequest(Request value) { using (var stream = new System.IO.MemoryStream()) using (var writer = new System.IO.BinaryWriter(stream)) { writer.Write(value.Target.UserID); writer.Write(value.Target.ID); writer.Write(value.Keep); writer.Write(value.Character.UserID); writer.Write(value.Character.ID); writer.Write(value.Actor); writer.Write(value.Peer); return stream.ToArray(); } }
            /// <summary>
            /// Length must be exactly 41 and the Keep byte 0 or 1; an empty target is also refused.
            /// </summary>
            public Request DecodeRequest(byte[] bytes) { if (bytes == null || bytes.Length != 41 || bytes[12] > 1) throw new System.IO.InvalidDataException("Malformed torch request"); using (var stream = new System.IO.MemoryStream(bytes)) using (var reader = new System.IO.BinaryReader(stream)) { var request = new Request { Target = new ZDOID(reader.ReadInt64(), reader.ReadUInt32()), Keep = reader.ReadBoolean(), Character = new ZDOID(reader.ReadInt64(), reader.ReadUInt32()), Actor = reader.ReadInt64(), Peer = reader.ReadInt64() }; if (request.Target == ZDOID.None) throw new System.IO.InvalidDataException("Missing torch target"); return request; } }
            public byte[] EncodeReply(string value) { if (value != "kept" && value != "scheduled" && value != "refused") throw new System.IO.InvalidDataException("Invalid torch reply"); return System.Text.Encoding.ASCII.GetBytes(value); }
            /// <summary>
            /// The longest valid reply, scheduled, is 9 ASCII bytes. EncodeReply is reused here to
            /// reject any other value.
            /// </summary>
            public string DecodeReply(byte[] bytes) { if (bytes == null || bytes.Length > 9) throw new System.IO.InvalidDataException("Malformed torch reply"); string value = System.Text.Encoding.ASCII.GetString(bytes); EncodeReply(value); return value; }
        }
    }
}
