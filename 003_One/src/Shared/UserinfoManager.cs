/*
 * Keeps UserStatus, a map from OpenId to status text. It is filled in bulk from UserinfoDtos or
 * one entry at a time from a UserStatusDto. Both refresh methods create the map when it is null,
 * and SqliteDtoFactory reads it to fill status fields.
 */
using Mitaro3Toolkit;
using System.Collections.Generic;
using Xamarin.Forms;

namespace One.Shared
{
    public class UserinfoManager : IUserinfoManager
    {
        #region properties 

        public List<UserinfoDto> UserinfoDtos { get; set; }

        public Dictionary<string, string> UserStatus { get; set; }

        #endregion

        #region public methods 

        /// <summary>
        /// Copies each user's Status into the map under its OpenId and overwrites existing values;
        /// entries for users who are not in the list are kept.
        /// </summary>
        public void RefreshUserStatus()
        {
            if (UserStatus == null)
            {
                UserStatus = new Dictionary<string, string>();
            }
            // With a null or empty list the map is left as it was, but it is still non-null
            // afterwards.
            if (UserinfoDtos == null || UserinfoDtos.Count == 0)
                return;

            foreach (var userinfoDto in UserinfoDtos)
            {
                // If the same OpenId appears twice in the list, the later entry's Status wins.
                if (UserStatus.ContainsKey(userinfoDto.OpenId))
                {
                    UserStatus[userinfoDto.OpenId] = userinfoDto.Status;
                }
                else
                {
                    UserStatus.Add(userinfoDto.OpenId, userinfoDto.Status);
                }
            }
        }

        public void RefreshUserStatus(UserStatusDto userstatusDto)
        {
            if (UserStatus == null)
            {
                UserStatus = new Dictionary<string, string>();
            }

            // A null dto returns only after the map has been created, so callers can always read
            // UserStatus afterwards.
            if (userstatusDto == null)
                return;

            if (UserStatus.ContainsKey(userstatusDto.OpenId))
            {
                UserStatus[userstatusDto.OpenId] = userstatusDto.State;
            }
            else
            {
                UserStatus.Add(userstatusDto.OpenId, userstatusDto.State);
            }
        }

        #endregion
    }
}
