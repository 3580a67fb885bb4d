/*
 * Hooks player spawning, slime init and Steam message receipt. Before players spawn, each gets its
 * extras added, and FinishSpawn runs on the session afterwards. A slime whose ability list is
 * longer than the vanilla count gets its cooldown array extended. Incoming messages are copied
 * into a managed buffer; those Rt.IsOurPacket recognises are consumed. Rt.SendPacket sends
 * reliably to each non-null connected peer.
 */
using System;
using System.Runtime.InteropServices;
using HarmonyLib;
using Steamworks.Data;

namespace MultiAbilitySlots
{
    [HarmonyPatch(typeof(GameSessionHandler), "SpawnPlayers")]
    internal static class SpawnPlayersPatch
    {
        private static void Prefix()
        {
            PlayerHandler handler = PlayerHandler.Get();
            if (handler != null) Rt.AddExtrasToPlayers(handler.PlayerList());
        }

        private static void Postfix(GameSessionHandler __instance)
        {
            Rt.FinishSpawn(__instance);
        }
    }

    [HarmonyPatch(typeof(SlimeController), "Init")]
    internal static class SlimeInitPatch
    {
        private static void Postfix(SlimeController __instance)
        {
            // Keep the cooldown array aligned with every ability list the game can build.
            var abilities = Rt.GetField<System.Collections.Generic.List<AbilityMonoBehaviour>>(__instance, "abilities");
            if (abilities != null && abilities.Count > Rt.VanillaAbilities) Rt.EnsureCooldownArray(__instance);
        }
    }

    [HarmonyPatch(typeof(SteamSocket), "OnMessage")]
    internal static class NetworkReceivePatch
    {
        private static bool Prefix(NetIdentity identity, IntPtr data, int size)
        {
            // Messages under 5 bytes, or with no data pointer, go straight to vanilla without
            // being copied.
            if (size < 5 || data == IntPtr.Zero) return true;
            byte[] buffer = new byte[size];
            Marshal.Copy(data, buffer, 0, size);
            if (!Rt.IsOurPacket(buffer)) return true;  // forward vanilla messages unchanged
            Rt.ReceivePacket(buffer, identity);
            // Returning false keeps our packets away from the vanilla handler.
            return false;
        }
    }

    internal static partial class Rt
    {
        // Sends one of our packets to every connected online peer; with no manager or no peers
        // nothing is sent.
        internal static void SendPacket(byte[] data)
        {
            SteamManager manager = SteamManager.instance;
            if (manager == null || manager.connectedPlayers == null) return;
            foreach (SteamConnection peer in manager.connectedPlayers)
                if (peer != null) peer.connection.SendMessage(data, SendType.Reliable);
        }
    }
}
