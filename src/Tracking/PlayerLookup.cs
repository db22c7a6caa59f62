/*
 * Finds a player's CharacterBody or NetworkUser from a master instance id or a network id. When
 * the master has no live body, the body lookups fall back to the CharacterBody component that
 * BodyCatalog gives for the user's preferred body index. A body can therefore be returned even
 * while the master currently has none.
 */
using System.Collections.ObjectModel;
using RoR2;

namespace DpsMeter.Tracking
{
    public static class PlayerLookup
    {
        public static CharacterBody FindBody(int masterInstanceId)
        {
            foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = pcmc != null ? pcmc.master : null;
                if (master == null || master.GetInstanceID() != masterInstanceId) continue;
                CharacterBody body = master.GetBody();
                // Stops at the first master with a matching id; the fallback can still return
                // null.
                return body != null ? body : Survivor(pcmc.networkUser);
            }
            return null;
        }

        public static RoR2.NetworkUser FindNetworkUser(uint netId)
        {
            // Zero is treated as no id and returns null without scanning.
            if (netId == 0) return null;
            ReadOnlyCollection<NetworkUser> users = NetworkUser.readOnlyInstancesList;
            if (users == null) return null;
            for (int i = 0; i < users.Count; i++)
            {
                NetworkUser nu = users[i];
                if (nu != null && nu.netId.Value == netId) return nu;
            }
            return null;
        }

        public static CharacterBody FindBodyByNetId(uint netId)
        {
            NetworkUser nu = FindNetworkUser(netId);
            CharacterMaster master = nu != null ? nu.master : null;
            CharacterBody body = master != null ? master.GetBody() : null;
            return body != null ? body : Survivor(nu);
        }

        public static CharacterBody Survivor(uint netId) => Survivor(FindNetworkUser(netId));

        private static CharacterBody Survivor(RoR2.NetworkUser nu)
        {
            // BodyIndex.None means no preference and gives null.
            if (nu == null || nu.bodyIndexPreference == BodyIndex.None) return null;
            return BodyCatalog.GetBodyPrefabBodyComponent(nu.bodyIndexPreference);
        }
    }
}
