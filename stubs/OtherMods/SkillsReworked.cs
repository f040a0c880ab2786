// Stand-in for the mod Skills Reworked (BepInEx GUID M2Valheim.SkillsReworked): its plugin, whose XP bar SeneaL UI can show in place of others, and its API's level skill.
using BepInEx;

namespace OtherMods
{
    [BepInPlugin("M2Valheim.SkillsReworked", "Skills Reworked", "1.0.0")]
    public class SkillsReworked : BaseUnityPlugin
    {
    }
}

namespace SkillsReworked.Api
{
    /// <summary>The mod's API: the skill whose level is the player's level.</summary>
    public static class SkillsReworkedApi
    {
        public static Skills.SkillType LevelSkillType { get; set; } = Skills.SkillType.All;
    }
}
