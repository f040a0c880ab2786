// Stand-in for the game's platform layer (namespace Splatform: users, profiles, relations, cloud storage): plain state.
using System;
using UnityEngine;

namespace Splatform
{
    public enum Platform
    {
        None,
        Steam
    }

    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public Platform m_platform;
        public string m_userID;

        public PlatformUserID(Platform platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && (m_userID ?? "") == (other.m_userID ?? "");

        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);

        public override int GetHashCode() => m_platform.GetHashCode() ^ (m_userID ?? "").GetHashCode();

        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);

        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);

        /// <summary>"Platform_id", or empty for no user.</summary>
        public override string ToString() => string.IsNullOrEmpty(m_userID) ? "" : m_platform + "_" + m_userID;
    }

    public enum GetUserProfileFailReason
    {
        Unknown,
        NotFound,
        NoConnection
    }

    public enum CloudStorageFileGrouping
    {
        Single,
        Multiple
    }

    public interface IUserProfile
    {
        PlatformUserID PlatformUserID { get; }

        string Name { get; }

        Texture2D ProfilePicture { get; }

        event Action ProfilePictureUpdated;

        void RequestProfilePictureAsync(uint resolution);
    }

    public interface IRelationsProvider
    {
        void GetUserProfileAsync(PlatformUserID user, Action<IUserProfile> onDone, Action<PlatformUserID, GetUserProfileFailReason> onFailed);
    }

    public interface IDistributionPlatform
    {
        Platform Platform { get; }

        IUserProfile LocalUser { get; }

        IRelationsProvider RelationsProvider { get; }
    }

    /// <summary>Stand-in: a user profile that holds what it is given.</summary>
    public class UserProfile : IUserProfile
    {
        public UserProfile(PlatformUserID id, string name)
        {
            PlatformUserID = id;
            Name = name;
        }

        public PlatformUserID PlatformUserID { get; }

        public string Name { get; set; }

        public Texture2D ProfilePicture { get; private set; }

        public event Action ProfilePictureUpdated;

        /// <summary>Stand-in: how many times a picture was asked for.</summary>
        public int PictureRequests;

        public void RequestProfilePictureAsync(uint resolution) => PictureRequests++;

        /// <summary>Stand-in: the picture arrives.</summary>
        public void SetProfilePicture(Texture2D picture)
        {
            ProfilePicture = picture;
            ProfilePictureUpdated?.Invoke();
        }
    }

    /// <summary>Stand-in: the platform this game runs on; its local user is this machine's ZNet id, and it knows no relations unless given some.</summary>
    public class DistributionPlatform : IDistributionPlatform
    {
        public Platform Platform { get; set; } = Platform.None;

        public IUserProfile LocalUser => new UserProfile(new PlatformUserID(Platform, ZNet.GetUID().ToString()), "");

        public IRelationsProvider RelationsProvider { get; set; }
    }

    public static class PlatformManager
    {
        public static IDistributionPlatform DistributionPlatform { get; set; } = new Splatform.DistributionPlatform();
    }
}
