// Stand-in for the mod DadsSkills (BepInEx GUID com.dadisbored.dadsskills): its plugin and the checkpoint a skill keeps on death.
using BepInEx;
using UnityEngine;

namespace DadsSkills
{
    [BepInPlugin("com.dadisbored.dadsskills", "DadsSkills", "1.0.0")]
    public class DadsSkillsPlugin : BaseUnityPlugin
    {
    }

    public static class SkillDeathCheckpointPatch
    {
        /// <summary>How far apart the checkpoints are, in levels.</summary>
        public const float Step = 10f;

        /// <summary>The level a skill at this level cannot drop below on death: the last checkpoint it passed.</summary>
        public static float GetProtectedFloor(float level) => Mathf.Floor(level / Step) * Step;
    }
}
