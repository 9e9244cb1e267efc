// Stand-in for Photon Realtime's connection and room settings (AppSettings, PhotonAppSettings, AuthenticationValues, EnterRoomParams, RoomOptions).
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Realtime
{
    public class AppSettings
    {
        public string FixedRegion;

        public AppSettings CopyTo(AppSettings d)
        {
            // Only FixedRegion is copied, while Photon's CopyTo copies every setting.
            d.FixedRegion = FixedRegion;
            return d;
        }
    }

    public class PhotonAppSettings : ScriptableObject
    {
        private static PhotonAppSettings _instance;

        public AppSettings AppSettings = new AppSettings();

        public static PhotonAppSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    // A fresh object with default values, while Photon loads the PhotonAppSettings
                    // asset from Resources.
                    _instance = new PhotonAppSettings();
                }

                return _instance;
            }
        }
    }

    public class AuthenticationValues
    {
        private readonly List<KeyValuePair<string, string>> _parameters = new List<KeyValuePair<string, string>>();

        public string UserId { get; set; }
        public CustomAuthenticationType AuthType { get; set; } = CustomAuthenticationType.None;

        internal IReadOnlyList<KeyValuePair<string, string>> Parameters => _parameters;

        public virtual void AddAuthParameter(string key, string value)
        {
            _parameters.Add(new KeyValuePair<string, string>(key, value));
        }
    }

    public class EnterRoomParams
    {
        public string RoomName;
        public RoomOptions RoomOptions;
    }

    public class RoomOptions
    {
        public bool PublishUserId { get; set; }
    }
}
