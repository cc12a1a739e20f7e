/*
 * Relays Sukuna combat effects between game instances over one Unity Netcode named message, and
 * moves knocked-back enemies frame by frame. Each public SukunaNet call plays its effect locally
 * first. Broadcast then serializes an event byte and its fields. A host sends that payload to
 * every other client, while a client sends it to the server, which in OnMessage relays it to
 * everyone but the sender and then runs Apply itself. Apply reads the fields back in the same
 * order, repeats the effect and clamps values that came over the wire. Incoming messages are
 * handled only after Tick has bound the handler for the current session, and SukunaKnockback keeps
 * pending pushes in a static list that its own Tick drains.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SukunaMod
{
    public static class SukunaNet
    {
        /// <summary>
        /// Every event shares this one message name; the first payload byte (an Event value) tells
        /// Apply which fields follow.
        /// </summary>
        private const string MessageName = "SukunaMod.Fx";

        /// <summary>
        /// The manager the handler is currently bound to; comparing it with the live one lets Tick
        /// register exactly once per manager.
        /// </summary>
        private static CustomMessagingManager registeredOn;

        /// <summary>
        /// Cheap to call repeatedly, since it returns at once while still bound to the current
        /// manager. Clearing registeredOn when the network stops means a later session registers
        /// again, even if the same manager object comes back.
        /// </summary>
        public static void Tick()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                registeredOn = null;
                return;
            }

            if (registeredOn == nm.CustomMessagingManager)
            {
                return;
            }

            nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, OnMessage);
            registeredOn = nm.CustomMessagingManager;
        }

        /// <summary>
        /// Wire tag written as the first byte of every payload. The values must stay stable,
        /// because Apply casts the raw byte and does nothing for a value not listed here.
        /// </summary>
        private enum Event : byte
        {
            Slash = 1,
            EnemyHit = 2,
            Knockback = 3,
            FugaState = 4,
            FugaFire = 5,
            Heal = 6
        }

        /// <summary>
        /// Plays the slash and its sound locally, then sends the same arguments so every other
        /// instance does the same. The write order here must match the reads in Apply's Slash case
        /// field for field.
        /// </summary>
        public static void Slash(SlashKind kind, Vector3 origin, Vector3 direction, Vector3 up, float reach, int seed, bool hitSurface, Vector3 surfacePoint, Vector3 surfaceNormal)
        {
            SukunaFx.Slash(kind, origin, direction, up, reach, seed, hitSurface, surfacePoint, surfaceNormal);
            SukunaAudio.Play(kind, origin);
            Broadcast(writer =>
            {
                writer.WriteValueSafe((byte)Event.Slash);
                writer.WriteValueSafe((byte)kind);
                writer.WriteValueSafe(origin);
                writer.WriteValueSafe(direction);
                writer.WriteValueSafe(up);
                writer.WriteValueSafe(reach);
                writer.WriteValueSafe(seed);
                writer.WriteValueSafe(hitSurface);
                writer.WriteValueSafe(surfacePoint);
                writer.WriteValueSafe(surfaceNormal);
            });
        }

        /// <summary>
        /// Applies the hit locally and broadcasts the enemy by its NetworkObjectId, which receivers
        /// resolve with FindEnemy. The attacker travels as a one-byte index into allPlayerScripts.
        /// The field order must match Apply's EnemyHit case.
        /// </summary>
        public static void EnemyHit(SlashKind kind, EnemyAI enemy, Vector3 point, Vector3 direction, int seed, PlayerControllerB attacker, bool marked, bool consumedMark, float stun, int hpBefore, int unkillableTaken, int unkillableMax)
        {
            byte attackerId = (byte)attacker.playerClientId;
            ApplyEnemyHit(kind, enemy, point, direction, seed, attacker, marked, consumedMark, stun, hpBefore, unkillableTaken, unkillableMax);

            ulong id = enemy.NetworkObjectId;
            Broadcast(writer =>
            {
                writer.WriteValueSafe((byte)Event.EnemyHit);
                writer.WriteValueSafe((byte)kind);
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(point);
                writer.WriteValueSafe(direction);
                writer.WriteValueSafe(seed);
                writer.WriteValueSafe(attackerId);
                writer.WriteValueSafe(marked);
                writer.WriteValueSafe(consumedMark);
                writer.WriteValueSafe(stun);
                writer.WriteValueSafe(hpBefore);
                writer.WriteValueSafe(unkillableTaken);
                writer.WriteValueSafe(unkillableMax);
            });
        }

        /// <summary>
        /// A hit with no visible cuts. The zero direction makes ApplyEnemyHit skip every EnemyCut,
        /// and stun 0 skips Stagger, so only the OnHit bookkeeping runs.
        /// </summary>
        public static void EnemyHit(EnemyAI enemy, PlayerControllerB attacker, int hpBefore, int unkillableTaken, int unkillableMax)
        {
            EnemyHit(SlashKind.Fukuma, enemy, Vector3.zero, Vector3.zero, 0, attacker, false, false, 0f, hpBefore, unkillableTaken, unkillableMax);
        }

        /// <summary>
        /// Shared by the sender and by receivers, so both run the same steps. Cuts appear only when
        /// direction is nonzero. Stun is capped at 5 seconds, so a value of 12 staggers for 5. A
        /// negative hpBefore skips OnHit.
        /// </summary>
        private static void ApplyEnemyHit(SlashKind kind, EnemyAI enemy, Vector3 point, Vector3 direction, int seed, PlayerControllerB attacker, bool marked, bool consumedMark, float stun, int hpBefore, int unkillableTaken, int unkillableMax)
        {
            if (direction != Vector3.zero)
            {
                SukunaFx.EnemyCut(enemy.transform, kind, point, direction, seed);
                // A consumed mark adds three Cleave cuts along world up, rotated 60, 120 and 180
                // degrees about the hit direction (seeds seed+1 to seed+3). It also adds three
                // Dismantle cuts whose directions come from UnityEngine.Random rather than the
                // seed (seeds seed+11 to seed+13).
                if (consumedMark)
                {
                    for (int i = 1; i <= 3; i++)
                    {
                        SukunaFx.EnemyCut(enemy.transform, SlashKind.Cleave, point, Quaternion.AngleAxis(60f * i, direction) * Vector3.up, seed + i);
                    }
                    for (int j = 1; j <= 3; j++)
                    {
                        SukunaFx.EnemyCut(enemy.transform, SlashKind.Dismantle, point, UnityEngine.Random.onUnitSphere, seed + 10 + j);
                    }
                }
            }
            // Setting the mark and then clearing it means a hit that both marks and consumes
            // leaves the enemy unmarked.
            if (marked)
            {
                SukunaCombat.SetMark(enemy, marked: true);
            }
            if (consumedMark)
            {
                SukunaCombat.SetMark(enemy, marked: false);
            }
            if (stun > 0f)
            {
                SukunaCombat.Stagger(enemy, Mathf.Min(stun, 5f), attacker);
            }
            if (hpBefore >= 0)
            {
                SukunaCombat.OnHit(enemy, hpBefore, unkillableTaken, unkillableMax);
            }
        }

        /// <summary>
        /// Stun-only message: an hpBefore of -1 makes ApplyEnemyHit skip OnHit, and the zero
        /// direction skips the cut effects.
        /// </summary>
        public static void EnemyStun(EnemyAI enemy, PlayerControllerB attacker, float seconds)
        {
            EnemyHit(SlashKind.Fukuma, enemy, Vector3.zero, Vector3.zero, 0, attacker, false, false, seconds, -1, 0, 0);
        }

        /// <summary>
        /// Only the instance that owns the enemy queues the push; every caller still forwards it.
        /// Receivers apply the same owner test, so the push is queued only where the enemy is
        /// owned.
        /// </summary>
        public static void Knockback(EnemyAI enemy, Vector3 velocity)
        {
			if (enemy.IsOwner)
			{
				SukunaKnockback.Add(enemy, velocity);
			}
			ulong id = enemy.NetworkObjectId;
			Broadcast(writer =>
			{
				writer.WriteValueSafe((byte)Event.Knockback);
				writer.WriteValueSafe(id);
				writer.WriteValueSafe(velocity);
			});
		}

        /// <summary>
        /// Sends the Fuga charge state without applying anything locally. Receivers pass it to
        /// ApplyRemoteState with the charge clamped to 0–1.
        /// </summary>
        public static void FugaState(PlayerControllerB player, SukunaFuga.State state, float charge)
        {
            byte id = (byte)player.playerClientId;
            Broadcast(writer =>
            {
                writer.WriteValueSafe((byte)Event.FugaState);
                writer.WriteValueSafe(id);
                writer.WriteValueSafe((byte)state);
                writer.WriteValueSafe(charge);
            });
        }

        /// <summary>
        /// The sender launches with dealsDamage true, and receivers launch the same shot with
        /// dealsDamage false, so only the firing instance's copy deals damage.
        /// </summary>
        public static void FugaFire(PlayerControllerB player, Vector3 origin, Vector3 target, Vector3 normal, bool hitSurface, float charge, bool indoors)
        {
            SukunaFuga.Launch(player, dealsDamage: true, origin, target, normal, hitSurface, charge, indoors);
            byte id = (byte)player.playerClientId;
            Broadcast(writer =>
            {
                writer.WriteValueSafe((byte)Event.FugaFire);
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(origin);
                writer.WriteValueSafe(target);
                writer.WriteValueSafe(normal);
                writer.WriteValueSafe(hitSurface);
                writer.WriteValueSafe(charge);
                writer.WriteValueSafe(indoors);
            });
        }

        /// <summary>
        /// Heals locally, then broadcasts. The amount is written as a single byte, so only its low
        /// eight bits (0 to 255) reach receivers.
        /// </summary>
        public static void Heal(PlayerControllerB healer, PlayerControllerB target, int amount)
        {
            SukunaRct.ApplyHeal(healer, target, amount);
            byte id = (byte)target.playerClientId;
            byte healerId = (byte)healer.playerClientId;
            Broadcast(writer =>
            {
                writer.WriteValueSafe((byte)Event.Heal);
                writer.WriteValueSafe(id);
                writer.WriteValueSafe((byte)amount);
                writer.WriteValueSafe(healerId);
            });
        }

        /// <summary>
        /// Returns quietly when no network session is running, so offline calls still keep the
        /// local effect their caller already played.
        /// </summary>
        private static void Broadcast(Action<FastBufferWriter> write)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                return;
            }

            try
            {
                byte[] payload;
                // The writer gets 128 bytes. The largest event, Slash, needs 71: two one-byte
                // tags, five 12-byte vectors, reach, seed and one bool. Copying to an array lets
                // the same bytes be resent through fresh writers after this one is disposed.
                using (FastBufferWriter writer = new FastBufferWriter(128, Allocator.Temp))
                {
                    write(writer);
                    payload = writer.ToArray();
                }

                // The host has already applied the effect, so it sends to every remote client. A
                // client can only reach the server, which relays on its behalf in OnMessage.
                if (nm.IsServer)
                {
                    SendToClients(nm, payload, nm.LocalClientId);
                }
                else
                {
                    Send(nm, NetworkManager.ServerClientId, payload);
                }
            }
            catch (Exception ex)
            {
                // Send failures are logged and dropped; the local effect has already played.
                Plugin.Log.LogWarning("Couldn't send effect: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs on every instance that receives the message. The bytes are copied out so they can
        /// be relayed and parsed separately from the incoming reader.
        /// </summary>
        private static void OnMessage(ulong senderClientId, FastBufferReader reader)
        {
            try
            {
                int remaining = reader.Length - reader.Position;
                if (remaining <= 0)
                {
                    return;
                }

                byte[] payload = new byte[remaining];
                reader.ReadBytesSafe(ref payload, remaining);

                NetworkManager nm = NetworkManager.Singleton;
                // On the server, the payload goes to every client except the sender, which already
                // played the effect, before the server applies it too.
                if (nm != null && nm.IsServer)
                {
                    SendToClients(nm, payload, senderClientId);
                }

                Apply(payload);
            }
            catch (Exception ex)
            {
                // Read errors from a short or malformed payload end here as a warning.
                Plugin.Log.LogWarning("Bad effect message: " + ex.Message);
            }
        }

        /// <summary>
        /// Mirrors the writer lambdas: each case must read the same types in the same order they
        /// were written. Wire values are bounded before use: reach at 150, knockback speed at 60
        /// and charge to 0–1.
        /// </summary>
        private static void Apply(byte[] payload)
        {
            using FastBufferReader reader = new FastBufferReader(payload, Allocator.Temp);
            reader.ReadValueSafe(out byte ev);
            switch ((Event)ev)
            {
                case Event.Slash:
                    {
                        reader.ReadValueSafe(out byte kind);
                        reader.ReadValueSafe(out Vector3 origin);
                        reader.ReadValueSafe(out Vector3 direction);
                        reader.ReadValueSafe(out Vector3 up);
                        reader.ReadValueSafe(out float reach);
                        reader.ReadValueSafe(out int seed);
                        reader.ReadValueSafe(out bool hitSurface);
                        reader.ReadValueSafe(out Vector3 surfacePoint);
                        reader.ReadValueSafe(out Vector3 surfaceNormal);
                        SukunaFx.Slash((SlashKind)kind, origin, direction, up, Mathf.Min(reach, 150f), seed, hitSurface, surfacePoint, surfaceNormal);
                        SukunaAudio.Play((SlashKind)kind, origin);
                        break;
                    }
                case Event.EnemyHit:
                    {
                        reader.ReadValueSafe(out byte kind);
                        reader.ReadValueSafe(out ulong id);
                        reader.ReadValueSafe(out Vector3 point);
                        reader.ReadValueSafe(out Vector3 direction);
                        reader.ReadValueSafe(out int seed);
                        reader.ReadValueSafe(out byte attacker);
                        reader.ReadValueSafe(out bool marked);
                        reader.ReadValueSafe(out bool consumedMark);
                        reader.ReadValueSafe(out float stun);
                        reader.ReadValueSafe(out int hpBefore);
                        reader.ReadValueSafe(out int unkillableTaken);
                        reader.ReadValueSafe(out int unkillableMax);
                        // The enemy may be gone or unspawned on this instance, in which case the
                        // hit is dropped. FindPlayer may return null for the attacker, and that
                        // null is passed on as it is.
                        EnemyAI enemy = FindEnemy(id);
                        if (enemy != null)
                        {
                            ApplyEnemyHit((SlashKind)kind, enemy, point, direction, seed, FindPlayer(attacker), marked, consumedMark, stun, hpBefore, unkillableTaken, unkillableMax);
                        }
                        break;
                    }
                case Event.Knockback:
                    {
                        reader.ReadValueSafe(out ulong id);
                        reader.ReadValueSafe(out Vector3 velocity);
                        EnemyAI enemy = FindEnemy(id);
                        // Only the owning instance queues the push, matching the sender's own
                        // check. ClampMagnitude keeps the direction but caps the length, so a
                        // velocity of length 100 becomes 60.
                        if (enemy != null && enemy.IsOwner)
                        {
                            SukunaKnockback.Add(enemy, Vector3.ClampMagnitude(velocity, 60f));
                        }
                        break;
                    }
                case Event.FugaState:
                    {
                        reader.ReadValueSafe(out byte id);
                        reader.ReadValueSafe(out byte state);
                        reader.ReadValueSafe(out float charge);
                        PlayerControllerB player = FindPlayer(id);
                        if (player != null)
                        {
                            SukunaFuga.ApplyRemoteState(player, (SukunaFuga.State)state, Mathf.Clamp01(charge));
                        }
                        break;
                    }
                case Event.FugaFire:
                    {
                        reader.ReadValueSafe(out byte id);
                        reader.ReadValueSafe(out Vector3 origin);
                        reader.ReadValueSafe(out Vector3 target);
                        reader.ReadValueSafe(out Vector3 normal);
                        reader.ReadValueSafe(out bool hitSurface);
                        reader.ReadValueSafe(out float charge);
                        reader.ReadValueSafe(out bool indoors);
                        PlayerControllerB player = FindPlayer(id);
                        if (player != null)
                        {
                            SukunaFuga.Launch(player, dealsDamage: false, origin, target, normal, hitSurface, Mathf.Clamp01(charge), indoors);
                        }
                        break;
                    }
                case Event.Heal:
                    {
                        reader.ReadValueSafe(out byte id);
                        reader.ReadValueSafe(out byte amount);
                        reader.ReadValueSafe(out byte healer);
                        PlayerControllerB target = FindPlayer(id);
                        if (target != null)
                        {
                            // healerPlayer is null when its id is out of range; only the target
                            // has to exist.
                            PlayerControllerB healerPlayer = FindPlayer(healer);
                            SukunaRct.ApplyHeal(healerPlayer, target, amount);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Player ids are indexes into allPlayerScripts. Returns null before a round exists or when
        /// the index is out of range.
        /// </summary>
        private static PlayerControllerB FindPlayer(byte id)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null)
            {
                return null;
            }

            PlayerControllerB[] players = sor.allPlayerScripts;
            if (players == null || id >= players.Length)
            {
                return null;
            }

            return players[id];
        }

        /// <summary>
        /// Resolves the id through the spawn manager's table. Returns null for an unknown id or a
        /// destroyed object, and the GetComponent result is null when the object has no EnemyAI.
        /// </summary>
        private static EnemyAI FindEnemy(ulong networkObjectId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.SpawnManager == null)
            {
                return null;
            }

            if (nm.SpawnManager.SpawnedObjects.TryGetValue(networkObjectId, out NetworkObject networkObject) && networkObject != null)
            {
                return networkObject.GetComponent<EnemyAI>();
            }

            return null;
        }

        /// <summary>
        /// Builds the recipient list without except and without the local instance, so the host
        /// never sends to itself. With nobody left, nothing is sent.
        /// </summary>
        private static void SendToClients(NetworkManager nm, byte[] payload, ulong except)
        {
            List<ulong> ids = new List<ulong>();
            foreach (ulong id in nm.ConnectedClientsIds)
            {
                if (id != except && id != nm.LocalClientId)
                {
                    ids.Add(id);
                }
            }

            if (ids.Count == 0)
            {
                return;
            }

            using FastBufferWriter writer = new FastBufferWriter(payload.Length, Allocator.Temp);
            writer.WriteBytesSafe(payload);
            nm.CustomMessagingManager.SendNamedMessage(MessageName, ids, writer, NetworkDelivery.Reliable);
        }

        /// <summary>
        /// Single-target send, which clients use to hand a payload to the server.
        /// </summary>
        private static void Send(NetworkManager nm, ulong target, byte[] payload)
        {
            using FastBufferWriter writer = new FastBufferWriter(payload.Length, Allocator.Temp);
            writer.WriteBytesSafe(payload);
            nm.CustomMessagingManager.SendNamedMessage(MessageName, target, writer, NetworkDelivery.Reliable);
        }
    }

    /// <summary>
    /// Moves enemies with decaying pushes over several frames. Add only queues a push, and nothing
    /// moves until Tick runs.
    /// </summary>
    public static class SukunaKnockback
    {
        private static readonly List<Push> pushes = new List<Push>();

        private class Push
        {
            public EnemyAI Enemy;

            public Vector3 Velocity;

            /// <summary>
            /// Seconds the push keeps acting, starting at 0.6 and counted down in Tick.
            /// </summary>
            public float TimeLeft;
        }

        public static void Add(EnemyAI enemy, Vector3 velocity)
        {
            pushes.Add(new Push
            {
                Enemy = enemy,
                Velocity = velocity,
                TimeLeft = 0.6f
            });
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt doesn't skip entries. Each frame moves the enemy by
        /// the current velocity, then decays it by e^(-5·dt). Over 0.6 s the speed falls to about
        /// e^-3, roughly 5%. A push of 10 units/s therefore covers about 10×(1−e^-3)/5 ≈ 1.9 units
        /// in total.
        /// </summary>
        public static void Tick()
        {
            float dt = Time.deltaTime;

            for (int i = pushes.Count - 1; i >= 0; i--)
            {
                Push record = pushes[i];
                record.TimeLeft -= dt;
                // A push ends early if its enemy is destroyed or dead. Time is taken off before
                // this check, so the frame on which it runs out moves nothing.
                if (record.Enemy == null || record.Enemy.isEnemyDead || record.TimeLeft <= 0f)
                {
                    pushes.RemoveAt(i);
                    continue;
                }

                Vector3 step = record.Velocity * dt;
                record.Velocity *= Mathf.Exp(-5f * dt);

                var agent = record.Enemy.agent;
                // An enabled agent on the NavMesh is moved through Move so it stays on the mesh;
                // otherwise the transform is shifted directly.
                if (agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    agent.Move(step);
                }
                else
                {
                    record.Enemy.transform.position += step;
                }
            }
        }
    }
}
