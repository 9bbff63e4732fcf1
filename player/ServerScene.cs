// The host's part: the dedicated server's parts of the match scene Map_2 (the teams' spawn markers, the goal arbiter with the
// match chat on its networked object, and the comms check).
using Mirror;
using UnityEngine;

namespace Player
{
    public static partial class Scenes
    {
        /// <summary>Called by BuildMap2.</summary>
        public static void BuildServerParts()
        {
            var spawns = Make("SpawnPoints");
            // Two teams of up to five (5v5), and four one-player sides for Free For All.
            for (int team = 0; team < 4; team++)
                for (int slot = 0; slot < (team < 2 ? 5 : 1); slot++)
                {
                    var point = Make($"Spawn T{team}:{slot}", spawns.transform);
                    point.transform.position = new Vector3(team * 6f - 9f, 0f, slot * 2f);
                    var marker = point.AddComponent<TeamSpawnPoint>();
                    marker.teamId = team;
                    marker.slot = slot;
                }

            var arbiter = Make("MatchGoalArbiter", null, typeof(NetworkIdentity));
            arbiter.AddComponent<MatchGoalArbiter>();
            arbiter.AddComponent<MatchChat>();
            arbiter.AddComponent<MatchCommsDebug>();
        }
    }
}
