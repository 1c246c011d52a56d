// Stands in for Plugin.Permissions (CrossPermissions) and Plugin.Permissions.Abstractions
// (Permission, PermissionStatus); the app calls CrossPermissions.Current.CheckPermissionStatusAsync(
// Permission.Camera | Photos | Storage), compares with PermissionStatus.Granted, and calls
// RequestPermissionsAsync(Permission[]).
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();
    }

    /// <summary>
    /// The permissions the app holds on this machine. A permission not in Statuses is granted.
    /// </summary>
    public class PermissionsImplementation
    {
        private readonly object _lock = new object();

        /// <summary>
        /// The status of each permission that is not granted.
        /// </summary>
        public Dictionary<Permission, PermissionStatus> Statuses { get; } = new Dictionary<Permission, PermissionStatus>();

        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(StatusOf(permission));
        }

        /// <summary>
        /// Asks the user for each permission not yet granted; the user grants it.
        /// </summary>
        public Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var results = new Dictionary<Permission, PermissionStatus>();
            lock (_lock)
            {
                foreach (var permission in permissions)
                {
                    if (StatusOf(permission) != PermissionStatus.Granted)
                    {
                        Statuses[permission] = PermissionStatus.Granted;
                    }
                    results[permission] = StatusOf(permission);
                }
            }
            return Task.FromResult(results);
        }

        private PermissionStatus StatusOf(Permission permission)
        {
            lock (_lock)
            {
                return Statuses.TryGetValue(permission, out var status) ? status : PermissionStatus.Granted;
            }
        }
    }
}

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Camera,
        Photos,
        Storage
    }

    public enum PermissionStatus
    {
        Denied,
        Granted,
        Unknown
    }
}
