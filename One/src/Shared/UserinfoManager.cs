/*
 * Keeps a map from user OpenId to status text. It is either built from UserinfoDtos or updated one
 * user at a time from a UserStatusDto. Both RefreshUserStatus overloads create the map if it is
 * null and then insert or overwrite entries, so users not mentioned keep their earlier status.
 */
using Mitaro3Toolkit;
using System.Collections.Generic;

namespace One.Shared
{
    public class UserinfoManager : IUserinfoManager
    {
        public UserinfoManager()
        {
        }

        public List<UserinfoDto> UserinfoDtos { get; set; }

        public Dictionary<string, string> UserStatus { get; set; }

        public void RefreshUserStatus()
        {
            if (UserStatus == null)
            {
                UserStatus = new Dictionary<string, string>();
            }

            // An empty or null list still leaves an empty, non-null map.
            if (UserinfoDtos == null || UserinfoDtos.Count == 0)
            {
                return;
            }

            // If two entries share an OpenId, the later one in the list wins; a null OpenId makes
            // the dictionary throw ArgumentNullException.
            foreach (UserinfoDto ud in UserinfoDtos)
            {
                if (UserStatus.ContainsKey(ud.OpenId))
                {
                    UserStatus[ud.OpenId] = ud.Status;
                }
                else
                {
                    UserStatus.Add(ud.OpenId, ud.Status);
                }
            }
        }

        public void RefreshUserStatus(UserStatusDto userstatusDto)
        {
            if (UserStatus == null)
            {
                UserStatus = new Dictionary<string, string>();
            }

            if (userstatusDto == null)
            {
                return;
            }

            // Here the value comes from State: OpenId "u1" with State "away" sets UserStatus["u1"]
            // to "away".
            if (UserStatus.ContainsKey(userstatusDto.OpenId))
            {
                UserStatus[userstatusDto.OpenId] = userstatusDto.State;
            }
            else
            {
                UserStatus.Add(userstatusDto.OpenId, userstatusDto.State);
            }
        }
    }
}
