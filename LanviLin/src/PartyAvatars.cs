using System.Collections.Generic;
using UnityEngine;

namespace LanviLin
{
    /// <summary>
    /// A member's own picture, asked of the platform.
    /// </summary>
    internal static class PartyAvatars
    {
        private const uint Resolution = 128;

        private static readonly Dictionary<string, Texture2D> Pictures = new Dictionary<string, Texture2D>();
        private static readonly HashSet<string> Asked = new HashSet<string>();

        /// <summary>The picture a member has on their platform, or null until they answer.</summary>
        public static Texture2D Of(ZNet.CrossNetworkUserInfo user)
        {
            string key = user.m_id.ToString();
            if (string.IsNullOrEmpty(key))
                return null;

            Texture2D picture;
            if (Pictures.TryGetValue(key, out picture))
                return picture;

            if (Asked.Add(key))
                Ask(user.m_id, key);
            return null;
        }

        private static void Ask(Splatform.PlatformUserID id, string key)
        {
            Splatform.IRelationsProvider relations =
                Splatform.PlatformManager.DistributionPlatform?.RelationsProvider;
            if (relations == null || id.m_platform != Splatform.PlatformManager.DistributionPlatform.Platform)
                return; // another platform's picture cannot be read from here

            relations.GetUserProfileAsync(id,
                profile => // called once the platform knows who they are
                {
                    // The picture comes later, when the profile has been downloaded –
                    // and a member can change theirs while someone is playing.
                    profile.ProfilePictureUpdated += () => Store(key, profile);
                    profile.RequestProfilePictureAsync(Resolution);
                    Store(key, profile);
                },
                (Splatform.PlatformUserID _, Splatform.GetUserProfileFailReason _) => { });
        }

        private static void Store(string key, Splatform.IUserProfile profile)
        {
            if (profile.ProfilePicture != null)
                Pictures[key] = profile.ProfilePicture;
        }
    }
}
