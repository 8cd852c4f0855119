using System.Linq;
using UnityEngine;
using Log = VikingQoL.Core.Log;

namespace VikingQoL.Modules.Storage.Shared;

internal static partial class ChestViewers
{
    /// <summary>Driven from SharedChest's frame loop: viewer pings, upkeep, re-asks.</summary>
    internal static void Tick()
    {
        var now = Time.unscaledTime;
        TickViewing(now);
        TickPendingOpen(now);

        if (now >= _nextPrune)
        {
            _nextPrune = now + 1f;
            foreach (var chest in Remote.Keys.ToList())
            {
                if (chest == null || !chest.m_nview.IsValid() || !chest.IsOwner())
                {
                    Remote.Remove(chest);
                    continue;
                }
                var before = Remote[chest].Count;
                Prune(chest);
                if (Remote[chest].Count != before) Publish(chest);
            }
        }

        // Refresh ZDO timestamps regularly, so the count stays right even when no
        // one opens or closes anything, and so nothing reads as busy after a crash.
        if (now >= _nextHeartbeat)
        {
            _nextHeartbeat = now + HeartbeatInterval;
            foreach (var chest in Occupied.ToList())
            {
                if (chest == null || !chest.m_nview.IsValid() || !chest.IsOwner())
                    Occupied.Remove(chest);
                else Publish(chest);
            }
        }
    }

    private static Container _viewing;
    private static float _lastPing;
    private static byte[] _vehicleItems;

    private static void TickViewing(float now)
    {
        var current = InventoryGui.instance ? InventoryGui.instance.m_currentContainer : null;
        var viewing = current != null && current.m_nview.IsValid()
                      && !current.IsOwner() && ChestRules.IsShared(current);

        if (_viewing != null && _viewing != current)
        {
            SendViewer(_viewing, false);
            _viewing = null;
            _vehicleItems = null;
        }
        if (!viewing) return;

        // CheckForChanges re-reads the inventory whenever its ZDO changes.
        current.m_inUse = false; // keep the base from deciding for us
        if (!SkipVehicleReload(current)) current.CheckForChanges();
        if (_viewing != current || now - _lastPing >= PingInterval)
        {
            SendViewer(current, true);
            _viewing = current;
            _lastPing = now;
        }
    }

    /// <summary>
    /// A cart stores the boat's velocity within the same ZDO revision as its items.
    /// The items are what the game compares; the velocity part shifts by itself,
    /// and on a moving boat that registered as a steady stream of "changes" which
    /// reloaded the window underneath every click and sent newly added items
    /// flying out of an open drop animation.
    /// </summary>
    private static bool SkipVehicleReload(Container chest)
    {
        var zdo = chest.m_nview.GetZDO();
        if (zdo.DataRevision == chest.m_lastRevision || !ChestRules.IsVehicle(chest)) return false;

        var items = zdo.GetByteArray(ZDOVars.s_items, null);
        if (items != null && _vehicleItems != null && items.SequenceEqual(_vehicleItems))
        {
            chest.m_lastRevision = zdo.DataRevision;
            return true;
        }
        _vehicleItems = items;
        return false;
    }

    private static void SendViewer(Container chest, bool open)
    {
        if (chest == null || !chest.m_nview.IsValid()) return;
        var name = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "?";
        chest.m_nview.InvokeRPC(RpcViewer, open, name);
    }

    // --- Open requests that may need to be asked again ---

    private static Container _pendingOpen;
    private static float _pendingOpenAt;
    private static int _pendingOpenTries;
    private const float OpenRetryAfter = 1.2f;
    private const int OpenMaxRetries = 2;

    private static void TickPendingOpen(float now)
    {
        if (_pendingOpen == null) return;
        if (!_pendingOpen.m_nview.IsValid()
            || InventoryGui.instance?.m_currentContainer == _pendingOpen)
        {
            _pendingOpen = null;
            return;
        }
        if (now - _pendingOpenAt < OpenRetryAfter) return;

        if (_pendingOpenTries >= OpenMaxRetries)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "The chest didn't respond, try again.");
            _pendingOpen = null;
            return;
        }
        _pendingOpenTries++;
        _pendingOpenAt = now;
        Log.Debug($"Chest open not answered, asking again (owner {_pendingOpen.m_nview.GetZDO().GetOwner()}).");
        _pendingOpen.m_nview.InvokeRPC("RPC_RequestOpen",
            Game.instance.GetPlayerProfile().GetPlayerID());
    }
}
