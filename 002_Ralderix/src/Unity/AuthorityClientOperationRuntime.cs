/*
 * Tracks terrain edits submitted through the authority client transport and reports each one's
 * outcome. `TrySubmit` records a pending operation with a 15 s deadline for the server's result.
 * `Tick` drains results, re-arms the deadline to 8 s, and completes an operation once every
 * relevant zone has installed the result's target revision. For tears it also waits for the
 * resulting chunk. Tear operations are finished through `CarverPatches.CompleteAuthorityTear`, and
 * other kinds through a HUD message. All state is static and tied to the single current transport
 * in `s_client`. A transport change or `Reset` completes everything outstanding as unknown.
 */
using System.Collections.Generic;
using UnityEngine;
using Ralderix.Core;
using Ralderix.Patches;

namespace Ralderix.Unity
{
	internal static class AuthorityClientOperationRuntime
	{
		/// <summary>
		/// Measured from submission until the server's result arrives.
		/// </summary>
		private const long ResultTimeoutMilliseconds = 15000L;
		/// <summary>
		/// Measured from the result's arrival until local zones and any torn chunk catch up. For
		/// example, a result at t=3000 ms moves the deadline to 11000 ms.
		/// </summary>
		private const long ConsequenceTimeoutMilliseconds = 8000L;

		private sealed class PendingOperation
		{
			internal ulong RequestId;
			internal AuthorityOperationKind Kind;
			internal string Label;
			internal Vector3 Position;
			internal bool PlayDestructionEffect;
			internal long Deadline;
			internal OperationResultMessage Result;
			internal bool ResultTimeoutReported;
			internal bool SynchronizationTimeoutReported;
		}

		/// <summary>
		/// Keyed by the transport's request id. `Add` throws if the transport ever returns an id
		/// that is still pending.
		/// </summary>
		private static readonly Dictionary<ulong, PendingOperation> s_pending = new Dictionary<ulong, PendingOperation>();
		private static AuthorityClientTransport s_client;

		internal static bool TrySubmit(AuthorityClientTransport client, TerrainOperationIntent intent,
			string label, Vector3 position, bool playDestructionEffect, out ulong requestId, out string failure)
		{
			requestId = 0UL;
			failure = null;
			if (client == null) { failure = label + ": terrain authority is unavailable"; return false; }
			// Only argument and invalid-operation exceptions become failure text. Other exceptions
			// propagate, and nothing is recorded.
			try { requestId = client.Submit(intent); }
			catch (System.Exception exception) when (exception is System.ArgumentException || exception is System.InvalidOperationException) { failure = label + ": " + exception.Message; return false; }
			// Operations pending on a previous transport complete with an unknown result, as in Tick.
			if (s_client != client) Reset(s_client);
			s_client = client;
			s_pending.Add(requestId, new PendingOperation {
				RequestId = requestId, Kind = intent.Kind, Label = label, Position = position,
				PlayDestructionEffect = playDestructionEffect,
				Deadline = AuthorityTransportRuntime.NowMilliseconds() + ResultTimeoutMilliseconds });
			return true;
		}

		internal static void Tick(AuthorityClientTransport client, long nowMilliseconds)
		{
			// A changed transport completes every operation of the old one. When the new transport
			// is null, the method stops after clearing.
			if (s_client != client) { Reset(s_client); s_client = client; }
			if (client == null) return;
			foreach (var result in client.DrainOperationResults())
			{
				// Results for ids no longer pending, such as operations already timed out, are
				// dropped.
				if (!s_pending.TryGetValue(result.RequestId, out var pending)) continue;
				pending.Result = result;
				pending.Deadline = nowMilliseconds + ConsequenceTimeoutMilliseconds;
			}
			if (s_pending.Count == 0) return;
			var complete = new List<ulong>();
			foreach (var pair in s_pending)
			{
				var pending = pair.Value;
				if (pending.Result == null)
				{
					// A Tear still completes (with no chunk) so the carver flow gets an answer.
					// Either way the operation is removed, so a late result is ignored.
					if (nowMilliseconds >= pending.Deadline && !pending.ResultTimeoutReported)
					{
						pending.ResultTimeoutReported = true;
						var timeoutMessage = pending.Label + ": timed out waiting for the authority server; the edit may still complete";
						if (pending.Kind == AuthorityOperationKind.Tear) Complete(pending, null, timeoutMessage);
						else ShowMessage(timeoutMessage);
						complete.Add(pair.Key);
					}
					continue;
				}
				// The result has arrived, but local zones have not yet installed its revisions.
				// The operation waits until the 8 s deadline.
				if (!ReadyAtResultRevisions(client, pending.Result)) {
					if (nowMilliseconds >= pending.Deadline && !pending.SynchronizationTimeoutReported) {
						pending.SynchronizationTimeoutReported = true;
						var syncMessage = pending.Label + ": committed; authoritative terrain will synchronize in the background";
						if (pending.Kind == AuthorityOperationKind.Tear) Complete(pending, null, syncMessage);
						else ShowMessage(syncMessage);
						complete.Add(pair.Key);
					}
					continue;
				}
				if (pending.Kind == AuthorityOperationKind.Tear
					&& TryGetConsequence(pending.Result, out var identity))
				{
					var chunk = TryResolveChunk(identity);
					// The operation keeps waiting for the chunk until the deadline. After that it
					// completes with a null chunk and a loading message.
					if (chunk == null && nowMilliseconds < pending.Deadline) continue;
					Complete(pending, chunk,
						chunk == null ? "tear: terrain committed; the resting chunk is still loading" : ResultMessage(pending));
					complete.Add(pair.Key);
					continue;
				}
				Complete(pending, null, ResultMessage(pending));
				complete.Add(pair.Key);
			}
			// Removal happens after enumeration, because removing from the dictionary during the
			// `foreach` would throw.
			foreach (var requestId in complete) s_pending.Remove(requestId);
		}

		internal static void Reset(AuthorityClientTransport client)
		{
			// Resetting for a transport that is not current is ignored. Passing null resets
			// unconditionally.
			if (client != null && s_client != client) return;
			foreach (var pending in s_pending.Values)
				Complete(pending, null, pending.Label + ": authority connection ended before completion; the result is unknown");
			s_pending.Clear();
			s_client = null;
		}

		/// <summary>
		/// Only zones whose status implies a revision (committed, no change, or consequence failed)
		/// are checked. A zone the client does not track counts as ready. A tracked zone must be in
		/// the Ready phase, at or beyond the target revision, and installed in `VoxelZone`.
		/// </summary>
		private static bool ReadyAtResultRevisions(AuthorityClientTransport client, OperationResultMessage result)
		{
			foreach (var zone in result.Zones)
			{
				if (zone.Status != ZoneOperationStatus.Committed &&
					zone.Status != ZoneOperationStatus.NoChange &&
					zone.Status != ZoneOperationStatus.ConsequenceFailed) continue;
				if (client.TryGetZone(zone.Zone, out var state) &&
					(state.Phase != AuthorityClientZonePhase.Ready ||
					state.Revision < zone.TargetRevision ||
					!VoxelZone.IsAuthorityRevisionInstalled(zone.Zone, state.SubscriptionId, zone.TargetRevision))) return false;
			}
			return true;
		}

		/// <summary>
		/// Returns the first zone's non-empty consequence carrier id.
		/// </summary>
		private static bool TryGetConsequence(OperationResultMessage result, out AuthorityCarrierId consequence)
		{
			foreach (var zone in result.Zones)
			{
				if (zone.Consequence.IsNone) continue;
				consequence = zone.Consequence;
				return true;
			}
			consequence = default(AuthorityCarrierId);
			return false;
		}

		/// <summary>
		/// Returns a chunk only when its ZDO is loaded, instantiated, has a `TornChunk`, and that
		/// chunk's payload is ready. Otherwise it returns null, so Tick keeps waiting.
		/// </summary>
		private static TornChunk TryResolveChunk(AuthorityCarrierId identity)
		{
			if (identity.IsNone || ZDOMan.instance == null || ZNetScene.instance == null) return null;
			var zdo = ZDOMan.instance.GetZDO(new ZDOID(identity.UserId, identity.Id));
			var view = zdo == null ? null : ZNetScene.instance.FindInstance(zdo);
			var chunk = view != null ? view.GetComponent<TornChunk>() : null;
			return chunk != null && chunk.IsPayloadReady ? chunk : null;
		}

		private static void Complete(PendingOperation pending, TornChunk chunk, string message)
		{
			// The destruction effect plays only when some zone actually changed. A null result, as
			// after a result timeout, never plays it.
			if (pending.PlayDestructionEffect && HasCommittedChange(pending.Result))
				IslandCleanup.SpawnDestructionEffect(pending.Position);
			if (pending.Kind == AuthorityOperationKind.Tear)
			{
				CarverPatches.CompleteAuthorityTear(pending.RequestId, chunk, message);
				return;
			}
			if (!string.IsNullOrEmpty(message) && Player.m_localPlayer != null)
				ShowMessage(message);
		}

		private static void ShowMessage(string message)
		{
			if (!string.IsNullOrEmpty(message) && Player.m_localPlayer != null)
				Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, message);
		}

		/// <summary>
		/// Returns null for a committed result with real changes and no failed consequence, so
		/// non-tear operations then show no message.
		/// </summary>
		private static string ResultMessage(PendingOperation pending)
		{
			var result = pending.Result;
			if (result.Status == OperationOverallStatus.Committed)
			{
				if (!HasCommittedChange(result)) return pending.Kind == AuthorityOperationKind.Tear ? "tear: nothing solid inside the sphere" : pending.Label + ": no terrain changed";
				foreach (var zone in result.Zones)
					if (zone.Status == ZoneOperationStatus.ConsequenceFailed) return pending.Label + ": terrain committed, but a consequence failed";
				return null;
			}
			if (result.Status == OperationOverallStatus.Partial) return pending.Label + ": completed partially; one or more zones refused";
			if (result.Status == OperationOverallStatus.AlreadyProcessed) return pending.Label + ": the server already processed this request";
			return pending.Label + ": refused by the terrain authority";
		}

		/// <summary>
		/// `ConsequenceFailed` counts as a change because that zone's terrain still committed.
		/// </summary>
		private static bool HasCommittedChange(OperationResultMessage result)
		{
			if (result == null) return false;
			foreach (var zone in result.Zones)
				if (zone.Status == ZoneOperationStatus.Committed || zone.Status == ZoneOperationStatus.ConsequenceFailed)
					return true;
			return false;
		}
	}
}
