using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace DpsMeter.Tracking
{
    /// <summary>
    /// Resolves network ids (NetworkUser.netId) and master instance ids back to what they represent on
    /// this machine. null when the peer has not connected yet or has left.
    /// </summary>
    public static class PlayerLookup
    {
        public static CharacterBody FindBody(int masterInstanceId)
        {
            foreach (var pcmc in PlayerCharacterMasterController.instances)
            {
                var master = pcmc != null ? pcmc.master : null;
                if (master != null && master.GetInstanceID() == masterInstanceId)
                {
                    // null between a master existing and its body being spawned (picking,
                    // respawn timer); the fallback keeps attribution alive through that window.
                    var spawned = master.GetBody();
                    // Gives the chosen survivor prefab, not a live body; callers must not treat it
                    // as in the scene.
                    return spawned != null ? spawned : Survivor(pcmc.networkUser);
                }
            }
            return null;
        }

        public static NetworkUser FindNetworkUser(uint netId)
        {
            // 0 is treated as no id, so it never resolves to a user.
            if (netId == 0) return null;
            var users = NetworkUser.readOnlyInstancesList;
            if (users == null) return null;
            for (int i = 0; i < users.Count; i++)
            {
                var u = users[i];
                if (u != null && u.netId.Value == netId) return u;
            }
            return null;
        }

        public static CharacterBody FindBodyByNetId(uint netId)
        {
            var user = FindNetworkUser(netId);
            var master = user != null ? user.master : null;
            var body = master != null ? master.GetBody() : null;
            return body != null ? body : Survivor(user);
        }

        public static CharacterBody Survivor(uint netId) => Survivor(FindNetworkUser(netId));

        private static CharacterBody Survivor(NetworkUser nu)
        {
            // -1 is the no-preference value; it is checked before the catalog lookup.
            if (nu == null || (int)nu.bodyIndexPreference == -1) return null;
            return BodyCatalog.GetBodyPrefabBodyComponent(nu.bodyIndexPreference);
        }
    }
}
