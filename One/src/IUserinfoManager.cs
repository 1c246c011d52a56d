/*
 * Holds user info DTOs and a string-to-string status map, and RefreshUserStatus runs with either
 * no argument or one UserStatusDto.
 */
using System.Collections.Generic;

namespace One
{
    public interface IUserinfoManager
    {
        List<UserinfoDto> UserinfoDtos { get; set; }
        Dictionary<string, string> UserStatus { get; set; }

        void RefreshUserStatus();

        void RefreshUserStatus(UserStatusDto userstatusDto);
    }
}
